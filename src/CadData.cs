/*
 * Reads the component payload that the listed plug-in applications store as extended data on a
 * drawing entity, and turns it into an ElementPayload of source, kind, code and a flat field
 * dictionary. ReadPayload(Entity) tries each identifier in PayloadApps order and returns the first
 * hit. The per-application overload collects the entity's ASCII strings, takes kind and code from
 * fixed positions, and joins the rest into JSON for Flatten. SourceOf, LabelOf and KindLabelOf
 * turn identifiers, keys and kinds into Chinese display text, and return the input when it is
 * unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>一个构件的材料特征载荷：数据来源 + 构件种类 + 构件编码 + 字段字典。</summary>
    public sealed class ElementPayload
    {
        /// <summary>
        /// Holds the application identifier that was read, not the plug-in name stored in the data;
        /// SourceOf turns it into a display name.
        /// </summary>
        public string Source { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// Keys are the dotted paths built by Flatten and are compared ordinally, so "Width" and
        /// "width" stay separate.
        /// </summary>
        public Dictionary<string, string> Fields { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// CAD 注册数据读取与解释。读的是图元的扩展数据，应用标识符是自持的字符串常量。
    ///
    /// 注册数据以 XData 形式存放（应用标识符 → 组码 1001 名称、1000 字符串值）。
    ///
    /// 契约：第 0 项为来源插件，第 1 项为构件种类 kind，第 2 项为构件编码 code，
    /// 其余为取值 JSON。
    /// </summary>
    public static class CadData
    {
        /// <summary>工作清单可读的各插件数据应用标识。</summary>
        public static readonly string[] PayloadApps =
        {
            "CADQTO_CIVIL", "CADQTO_STEEL", "CADQTO_SURFACE", "CADQTO_MEP",
            "CADQTO_FITOUT", "CADQTO_MUNICIPAL", "CADQTO_RAIL", "CADQTO_POWER"
        };

        /// <summary>数据来源的显示名（构件库的分组依据）。</summary>
        public static string SourceOf(string appId) => appId switch
        {
            "CADQTO_CIVIL" => "土建",
            "CADQTO_STEEL" => "钢结构",
            "CADQTO_SURFACE" => "曲面",
            "CADQTO_MEP" => "安装",
            "CADQTO_FITOUT" => "装饰",
            "CADQTO_MUNICIPAL" => "市政",
            "CADQTO_RAIL" => "铁路",
            "CADQTO_POWER" => "电力",
            _ => appId ?? string.Empty,
        };

        /// <summary>把载荷里的英文键换成中文标签，避免清单里出现半截英文。</summary>
        public static string LabelOf(string field) => field switch
        {
            "kind" => "构件种类",
            "code" => "构件编码",
            "name" => "名称",
            "thickness" => "厚度",
            "height" => "高度",
            "width" => "宽度",
            "length" => "长度",
            "diameter" => "直径",
            "material" => "材质",
            "strength_grade" => "强度等级",
            "top_elevation" => "顶标高",
            "base_elevation" => "底标高",
            "start_point" => "起点",
            "end_point" => "终点",
            "rotation" => "旋转角",
            "layer" => "图层",
            _ => field,
        };

        /// <summary>读载荷里的构件种类 kind 的中文名，未知种类原样返回。</summary>
        public static string KindLabelOf(string kind) => (kind ?? string.Empty).ToLowerInvariant() switch
        {
            "wall" => "墙",
            "column" => "柱",
            "beam" => "梁",
            "slab" => "板",
            "foundation" => "基础",
            "foundation_pit" => "基坑",
            "footing" => "独立基础",
            "pile" => "桩",
            "stair" => "楼梯",
            "door" => "门",
            "window" => "窗",
            "opening" => "洞口",
            "pipe" => "管道",
            "duct" => "风管",
            "cable_tray" => "桥架",
            "valve" => "阀门",
            "trench" => "沟槽",
            "surface" => "曲面",
            "" => "构件",
            _ => kind!,
        };

        /// <summary>从图元的插件扩展数据里读材料特征载荷；没有返回 null。</summary>
        public static ElementPayload? ReadPayload(Entity entity)
        {
            if (entity is null) return null;
            // The order of PayloadApps sets priority: an entity with both civil and steel data
            // yields the civil payload, and the steel data is never read.
            foreach (var app in PayloadApps)
            {
                var payload = ReadPayload(entity, app);
                if (payload != null) return payload;
            }

            return null;
        }

        /// <summary>从图元的插件扩展数据里读指定应用的材料特征载荷；没有返回 null。</summary>
        public static ElementPayload? ReadPayload(Entity entity, string appId)
        {
            string? kind = null;
            string? code = null;
            string? json = null;
            try
            {
                using var buffer = entity.GetXDataForApplication(appId);
                if (buffer == null) return null;
                var strings = new List<string>();
                foreach (TypedValue pair in buffer)
                {
                    // 前 3 项是 来源应用名、构件种类 kind、构件编码 code；其余是取值 JSON
                    if (pair.TypeCode == (int)DxfCode.ExtendedDataAsciiString && pair.Value is string text)
                    {
                        // Only code-1000 strings are kept, so the code-1001 application entry is
                        // skipped and strings[0] is the source string, which is not used.
                        strings.Add(text);
                    }
                }

                // Fewer than three strings means kind or code is missing, so there is no payload.
                // Exactly three strings gives empty JSON and empty Fields.
                if (strings.Count < 3) return null;
                kind = strings[1];
                code = strings[2];
                // The strings are joined in order with no separator, so JSON split across several
                // strings, even mid-token, is rebuilt.
                json = string.Concat(strings.Skip(3));
            }
            catch (System.Exception)
            {
                // Any failure while reading the extended data is reported as no payload instead of
                // being thrown.
                return null;
            }

            var payload = new ElementPayload { Source = appId, Kind = kind ?? string.Empty, Code = code ?? string.Empty };
            if (!string.IsNullOrWhiteSpace(json)) Flatten(json!, payload.Fields);
            return payload;
        }

        // 把载荷 JSON 压平成「字段名 → 取值文本」。
        // 顶层字段直接成行；数组只显示条数，嵌套深度不超过 2 层，再深的结构略去，
        // 避免取值行的键被堆成读不清的长串。
        private static void Flatten(string json, Dictionary<string, string> fields)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                FlattenElement(document.RootElement, string.Empty, fields, 0);
            }
            catch (System.Exception)
            {
                // JSON 已经损坏：保留载荷行，字段列留空。
            }
        }

        /// <summary>
        /// Root properties recurse at depth 1 and their children at depth 2, where only arrays are
        /// still recorded. For {"w":3,"a":{"b":1,"c":{"d":2,"e":[1,2]}}} this gives w=3, a.b=1 and
        /// a.c.e=2 项, and a.c.d is dropped.
        /// </summary>
        private static void FlattenElement(JsonElement element, string prefix, Dictionary<string, string> fields, int depth)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        var child = string.IsNullOrEmpty(prefix) ? property.Name : prefix + "." + property.Name;
                        if (property.Value.ValueKind == JsonValueKind.Array)
                        {
                            // Arrays are only counted, at any depth, so their elements never
                            // become keys.
                            fields[child] = $"{property.Value.GetArrayLength()} 项";
                        }
                        else if (depth < 2)
                        {
                            FlattenElement(property.Value, child, fields, depth + 1);
                        }
                    }

                    break;
                case JsonValueKind.Array:
                    // Reached only when the root itself is an array; its count is stored under the
                    // empty key, as a scalar root's value is.
                    fields[prefix] = $"{element.GetArrayLength()} 项";
                    break;
                case JsonValueKind.String:
                    fields[prefix] = element.GetString() ?? string.Empty;
                    break;
                case JsonValueKind.Null:
                    fields[prefix] = string.Empty;
                    break;
                default:
                    // Numbers keep their JSON text, so 2.50 stays "2.50" instead of being
                    // reparsed.
                    fields[prefix] = element.ToString();
                    break;
            }
        }
    }
}
