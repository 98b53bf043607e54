/*
 * The built-in catalogue (rule set GB50854-2013) used when a drawing binds no other: concrete
 * volumes, formwork areas and door/window counts of the members the 3D commands build, two
 * deduction rules (openings of more than 0.3 m² cut from their host; faces where members touch
 * leave the formwork) and the directions that say which kind deducts which.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>内置清单库（GB50854-2013 常用项）。</summary>
    internal static class QtoCatalogBuiltIn
    {
        /// <summary>
        /// Builds a new catalogue object with new lists on every call, so a caller that edits the
        /// returned lists does not change what later calls return.
        /// </summary>
        public static QtoCatalogFile Create()
        {
            // The parts refer to each other only by string. An item's Deduction and a direction's
            // Rule both name a rule Code ("opening" or "contact"). A direction's Host names an
            // item group, and its Deduct list names the kinds to subtract, such as door, window,
            // beam or slab. Scope limits a contact direction to the "formwork" group. Items
            // measured "gross" carry a null deduction, while "net" ones name a rule. For example,
            // the column formwork item is net with "contact", and the column direction deducts
            // beam, wall and slab faces from it.
            return new QtoCatalogFile
            {
                Schema = "cadqto.catalog/1",
                RuleSetId = QtoCatalog.BuiltInRuleSetId,
                Items = new List<QtoCatalogItem>
                {
                    Item("010502001", "矩形柱", "m3", "volume", null, "column", "gross", null),
                    Item("010503002", "矩形梁", "m3", "volume", null, "beam", "gross", null),
                    Item("010504001", "直形墙", "m3", "volume", null, "wall", "net", "opening"),
                    Item("010505003", "平板", "m3", "volume", null, "slab", "net", "opening"),
                    Item("010401003", "实心砖墙", "m3", "volume", null, "wall", "net", "opening"),
                    Item("010501001", "垫层", "m3", "volume", null, "cushion", "gross", null),
                    Item("011702002", "矩形柱模板", "m2", "area", "side", "formwork", "net", "contact"),
                    Item("011702006", "矩形梁模板", "m2", "area", "side+bottom", "formwork", "net", "contact"),
                    Item("011702011", "直形墙模板", "m2", "area", "side", "formwork", "net", "contact"),
                    Item("011702016", "平板模板", "m2", "area", "bottom", "formwork", "net", "contact"),
                    Item("010801001", "木质门", "樘", "count", null, "door", "gross", null),
                    Item("010807001", "金属窗", "樘", "count", null, "window", "gross", null),
                },
                Rules = new List<QtoDeductionRule>
                {
                    new QtoDeductionRule { Code = "opening", Volume = "intersect", Measure = "maxFace", MinArea = 0.3, Note = "洞口：扣所占体积/洞口面积，单个 ≤0.3 m² 不扣" },
                    new QtoDeductionRule { Code = "contact", Measure = "contact", Note = "构件相接：模板扣接触面" },
                },
                Directions = new List<QtoDirectionRule>
                {
                    new QtoDirectionRule { Host = "wall", Rule = "opening", Deduct = new List<string> { "opening", "door", "window", "hole" } },
                    new QtoDirectionRule { Host = "slab", Rule = "opening", Deduct = new List<string> { "slab_opening", "opening", "hole" } },
                    new QtoDirectionRule { Host = "column", Rule = "contact", Deduct = new List<string> { "beam", "wall", "slab" }, Scope = new List<string> { "formwork" } },
                    new QtoDirectionRule { Host = "beam", Rule = "contact", Deduct = new List<string> { "slab" }, Scope = new List<string> { "formwork" } },
                    new QtoDirectionRule { Host = "wall", Rule = "contact", Deduct = new List<string> { "beam", "slab" }, Scope = new List<string> { "formwork" } },
                },
            };
        }

        /// <summary>
        /// The eight arguments are all strings in a fixed order: code, name, unit, measure,
        /// direction, group, netness, deduction. Because they share a type, swapping two of them
        /// still compiles. Every item gets GeometryKind "solid". In this catalogue only the area
        /// items pass a direction ("side", "bottom" or "side+bottom"), and the others pass null.
        /// </summary>
        private static QtoCatalogItem Item(string code, string name, string unit, string measure, string direction,
            string group, string netness, string deduction) => new QtoCatalogItem
        {
            Code = code, Name = name, Unit = unit, Measure = measure, Direction = direction,
            Group = group, Netness = netness, Deduction = deduction, GeometryKind = "solid",
        };
    }
}
