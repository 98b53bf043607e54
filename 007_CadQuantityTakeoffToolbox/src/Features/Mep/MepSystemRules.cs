/*
 * Sorts a pipe-like component into one of a fixed list of MEP systems by searching its text fields
 * for keywords, and separately flags structural kinds that must stay out of pipe topology. The
 * text-based Detect joins the given strings with spaces and returns the first definition, in array
 * order, that has a keyword contained in that text. The component overload tries layer,
 * specification and family state together, then falls back to family name, category and extra text
 * in turn. Definitions is a static array shared by every caller.
 */
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>
    /// 按图层、规格和族信息里的关键字判定管线属于哪个系统
    /// </summary>
    public static class MepSystemRules
    {
        /// <summary>
        /// Exact kind strings treated as structural; IsStructure also accepts four section kinds
        /// through its switch.
        /// </summary>
        private static readonly HashSet<string> _structureKinds = new HashSet<string>
        {
            "structure_slab",
            "structure_wall",
            "structure_column",
            "structure_beam",
            "structure_pile",
            "structure_pier"
        };

        /// <summary>
        /// Order matters because Detect returns the first entry with any matching keyword. For
        /// example, a specification of "DN25" with no other text classifies as 生活给水, because that
        /// keyword sits in the first entry.
        /// </summary>
        public static readonly MepSystemDefinition[] Definitions = new MepSystemDefinition[8]
        {
            new MepSystemDefinition
            {
                Name = "生活给水",
                Keywords = new string[11]
                {
                    "生活给水", "生活加压", "给水", "JS", "cold water", "domestic cold", "domestic water", "GP", "DN20", "DN25",
                    "DN32"
                }
            },
            new MepSystemDefinition
            {
                Name = "冷凝水",
                Keywords = new string[3] { "冷凝水", "冷凝水管", "冷凝排水" }
            },
            new MepSystemDefinition
            {
                Name = "冷冻水供水",
                Keywords = new string[6] { "冷冻水供水", "冷冻供水", "冷冻供", "冷水供水", "冷冻供", "冷冻水" }
            },
            new MepSystemDefinition
            {
                Name = "热冷冻水回水",
                Keywords = new string[5] { "热冷冻水回水", "热冷冻回水", "冷水回", "冷冻回", "热冷冻" }
            },
            new MepSystemDefinition
            {
                Name = "热水供水",
                Keywords = new string[5] { "热水供水", "热水供", "生活热", "R", "DHW供" }
            },
            new MepSystemDefinition
            {
                Name = "热水回水",
                Keywords = new string[5] { "热水回水", "热水回", "DHW回", "R回", "回水" }
            },
            new MepSystemDefinition
            {
                Name = "压缩空气",
                Keywords = new string[3] { "压缩空气", "压缩气", "CA" }
            },
            new MepSystemDefinition
            {
                Name = "优化",
                Keywords = new string[3] { "优化", "优化线缆", "超市普照" }
            }
        };

        /// <summary>
        /// Non-blank arguments are joined with single spaces, so a keyword that contains a space,
        /// such as "cold water", can match across the end of one field and the start of the next.
        /// </summary>
        public static MepSystemDefinition Detect(string layer, string specification = null, string familyState = null)
        {
            string value = Join(layer, specification, familyState);
            // All three arguments being null or whitespace gives an empty joined string and no
            // system.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            MepSystemDefinition[] definitions = Definitions;
            foreach (MepSystemDefinition mepSystemDefinition in definitions)
            {
                // String.Contains here is ordinal and case-sensitive, so "Cold Water" does not
                // match the keyword "cold water".
                if (mepSystemDefinition.Keywords.Any((string k) => value.Contains(k)))
                {
                    return mepSystemDefinition;
                }
            }
            // Null means no system was found; the topology builder turns this into the name "未识别".
            return null;
        }

        /// <summary>从构件上判一条线属于哪个系统：先看图层和规格，再看族名和类别，最后看附加文字</summary>
        public static MepSystemDefinition Detect(Model3DComponent component, string extraText = null)
        {
            if (component == null)
            {
                return null;
            }
            // Each fallback runs only when the previous call returned null; only the first call
            // joins several fields, and the later ones test a single field each.
            return Detect(component.Layer, component.Specification, component.FamilyState)
                   ?? Detect(component.FamilyName, null, null)
                   ?? Detect(component.Category, null, null)
                   ?? Detect(extraText, null, null);
        }

        /// <summary>
        /// 构件是主体结构件：楼板、墙、柱梁、桩、承台……它们不是管线，不挂拓扑
        /// </summary>
        public static bool IsStructure(Model3DComponent c)
        {
            // A null component or null kind skips this check and reaches the switch, where null
            // matches no case and gives false.
            if (c?.Kind != null && _structureKinds.Contains(c.Kind))
            {
                return true;
            }
            switch (c?.Kind)
            {
                case "section_frame":
                case "section_column":
                case "section_dome_compound":
                case "section_group":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Drops null and whitespace-only parts, so ("A", null, "B") becomes "A B".
        /// </summary>
        private static string Join(string a, string b, string c)
        {
            return string.Join(
                " ",
                (new[] { a, b, c })
                .Where((string s) => !string.IsNullOrWhiteSpace(s)));
        }
    }

    /// <summary>
    /// Name is copied into edge and fitting System values by the builder; Keywords are matched as
    /// plain substrings.
    /// </summary>
    public sealed class MepSystemDefinition
    {
        public string Name { get; set; }

        public string[] Keywords { get; set; }
    }
}
