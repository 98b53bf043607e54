/*
 * Reads and writes the quantity data kept on drawing entities as XData, and maps unit spellings
 * onto the kind of measure they imply. NormalizeUnit is the common entry point: every unit is
 * reduced to "m", "m2", "m3" or passed through, and TypeForUnit, MeasureForUnit and ValueFor
 * branch on that result. QuantityRecord holds one quantity and QuantityEnvelope the list form of
 * the "QuantitySource" JSON. ReadRecords prefers that JSON and otherwise builds one record from
 * the older QuantityType/QuantityUnit/QuantityBasis groups. The writers rebuild the entity's whole
 * XData, replacing only the named application's group and keeping every other group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public sealed class QuantityRecord
    {
        /// <summary>
        /// A zero value is left out of the JSON. After reading, a missing value comes back as 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public double Value { get; set; }

        public string ItemCode { get; set; }

        public string ItemName { get; set; }

        /// <summary>
        /// These defaults describe a whole volume in cubic metres. JSON that omits a field keeps
        /// the default, so an empty object reads as such a record.
        /// </summary>
        public string Type { get; set; } = "Volume";

        public string Unit { get; set; } = "m3";

        public string Measure { get; set; } = "volume";

        public string Source { get; set; } = "component";

        public string Role { get; set; } = "whole";

        public string Basis { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Shallow copy; all members are strings or a double, so changing the copy does not change
        /// the original.
        /// </summary>
        public QuantityRecord Clone()
        {
            return (QuantityRecord)MemberwiseClone();
        }

        /// <summary>
        /// Example: Type "Area", Unit "m2", Value 12.3456, ItemCode "A1" and the rest blank gives
        /// "面积 · m2 · 12.346 · A1". Blank parts are dropped, and "0.###" keeps at most three
        /// decimals.
        /// </summary>
        public string Describe()
        {
            var value = Value.ToString("0.###", CultureInfo.InvariantCulture);
            var first = string.Join(" · ", new[] { QuantityTag.TitleOf(Type), Unit, value }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            var second = string.Join(" · ", new[] { ItemCode, ItemName, Measure, Basis }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            if (!string.IsNullOrWhiteSpace(second))
            {
                return first + " · " + second;
            }

            return first;
        }
    }

    public sealed class QuantityEnvelope
    {
        /// <summary>
        /// The JSON shape is an object with an "items" array, matching the camel-case naming
        /// policy.
        /// </summary>
        public List<QuantityRecord> Items { get; set; } = new List<QuantityRecord>();
    }

    /// <summary>已建模图元围绕语义化工程量的 XRecord / XData 读写封装。</summary>
    public static class QuantityTag
    {
        public const string BasisAppId = "QuantityBasis";
        public const string RecordAppId = "QuantitySource";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Any unit other than metres, square metres or cubic metres, including pieces, is treated
        /// as a count. A blank unit normalizes to "m3" and so yields "volume".
        /// </summary>
        public static string MeasureForUnit(string unit)
        {
            switch (NormalizeUnit(unit))
            {
                case "m":
                    return "length";
                case "m2":
                    return "plan";
                case "m3":
                    return "volume";
                default:
                    return "count";
            }
        }

        /// <summary>
        /// A null quantities object gives 0 for every unit.
        /// </summary>
        public static double ValueFor(string unit, Model3DQuantities quantities)
        {
            if (quantities == null)
            {
                return 0;
            }

            return ValueFor(unit, quantities.Length, quantities.Area, quantities.Volume, quantities.Count);
        }

        /// <summary>
        /// Picks one of the four values by normalized unit; unrecognized units take the count.
        /// </summary>
        public static double ValueFor(string unit, double length, double area, double volume, double count)
        {
            switch (NormalizeUnit(unit))
            {
                case "m":
                    return length;
                case "m2":
                    return area;
                case "m3":
                    return volume;
                default:
                    return count;
            }
        }

        /// <summary>
        /// Shares its branching with MeasureForUnit and ValueFor, so the three stay consistent for
        /// any unit string.
        /// </summary>
        public static string TypeForUnit(string unit)
        {
            switch (NormalizeUnit(unit))
            {
                case "m":
                    return "Length";
                case "m2":
                    return "Area";
                case "m3":
                    return "Volume";
                default:
                    return "Count";
            }
        }

        /// <summary>
        /// The replacement order matters: "平方米" and "立方米" must be rewritten before the bare "方"
        /// rule, or "平方米" would turn into "平m3米". Example: " M² " becomes "m²" and then "m2". Blank
        /// or null becomes "m3". An unknown unit such as "个" is returned lower-cased and trimmed.
        /// </summary>
        public static string NormalizeUnit(string unit)
        {
            var normalized = (unit ?? string.Empty).Trim().ToLowerInvariant()
                .Replace("²", "2")
                .Replace("³", "3")
                .Replace("平方米", "m2")
                .Replace("立方米", "m3")
                .Replace("平米", "m2")
                .Replace("方", "m3");

            switch (normalized)
            {
                case "":
                    return "m3";
                case "延长米":
                case "延米":
                case "m":
                case "米":
                    return "m";
                case "m^2":
                case "m2":
                    return "m2";
                case "m^3":
                case "m3":
                    return "m3";
                default:
                    return normalized;
            }
        }

        /// <summary>
        /// Writes the QuantityType and QuantityUnit groups and the basis group, in that order. Each
        /// write rebuilds the entity's XData, so the entity must be open for write. A blank basis
        /// takes the default for the type.
        /// </summary>
        public static void Attach(Transaction transaction, Entity entity, string unit, string basis = null)
        {
            if (entity == null)
            {
                return;
            }

            var normalizedUnit = NormalizeUnit(unit);
            var type = TypeForUnit(normalizedUnit);

            SetAppText(transaction, entity, "QuantityType", type);
            SetAppText(transaction, entity, "QuantityUnit", normalizedUnit);
            WriteBasis(transaction, entity, string.IsNullOrWhiteSpace(basis) ? DefaultBasis(type) : basis);
        }

        /// <summary>
        /// A null record is ignored; otherwise this behaves as AttachMany with one record.
        /// </summary>
        public static void Attach(Transaction transaction, Entity entity, QuantityRecord record)
        {
            if (record == null)
            {
                return;
            }

            AttachMany(transaction, entity, new[] { record });
        }

        /// <summary>
        /// Null records are dropped, and an empty list writes nothing.
        /// </summary>
        public static void AttachMany(Transaction transaction, Entity entity, IEnumerable<QuantityRecord> records)
        {
            if (entity == null || records == null)
            {
                return;
            }

            var list = records.Where(r => r != null).ToList();
            if (list.Count == 0)
            {
                return;
            }

            // The records are normalized in place, so the caller sees the filled-in type, measure,
            // role and basis afterwards.
            foreach (var record in list)
            {
                record.Unit = NormalizeUnit(record.Unit);
                record.Type = string.IsNullOrWhiteSpace(record.Type) ? TypeForUnit(record.Unit) : record.Type;
                record.Measure = string.IsNullOrWhiteSpace(record.Measure) ? MeasureForUnit(record.Unit) : record.Measure;
                record.Role = string.IsNullOrWhiteSpace(record.Role) ? "whole" : record.Role;
                record.Basis = string.IsNullOrWhiteSpace(record.Basis) ? DefaultBasis(record.Type) : record.Basis;
            }

            // Only the first record decides the type, unit and basis groups written to the entity.
            var primary = list[0];
            SetAppText(transaction, entity, "QuantityType", primary.Type);
            SetAppText(transaction, entity, "QuantityUnit", primary.Unit);
            WriteBasis(transaction, entity, primary.Basis);
            SetAppText(transaction, entity, RecordAppId, JsonSerializer.Serialize(new QuantityEnvelope { Items = list }, JsonOptions));
        }

        /// <summary>
        /// Never returns null, and returns an empty list for a null entity or an entity with no
        /// quantity data. Each call builds new record objects, so changing them does not touch the
        /// stored data.
        /// </summary>
        public static List<QuantityRecord> ReadRecords(Entity entity)
        {
            var items = new List<QuantityRecord>();
            if (entity == null)
            {
                return items;
            }

            var payload = ReadAppText(entity, RecordAppId);
            if (!string.IsNullOrWhiteSpace(payload))
            {
                try
                {
                    // The envelope form is tried first; a JsonException, or an object without an
                    // "items" key, falls back to reading the payload as one bare record.
                    var wrapper = JsonSerializer.Deserialize<QuantityEnvelope>(payload, JsonOptions);
                    if (wrapper?.Items != null && wrapper.Items.Count > 0)
                    {
                        items.AddRange(wrapper.Items.Where(item => item != null));
                    }
                    else if (wrapper != null)
                    {
                        using (var document = JsonDocument.Parse(payload))
                        {
                            if (document.RootElement.ValueKind == JsonValueKind.Object
                                && !document.RootElement.EnumerateObject().Any(p => string.Equals(p.Name, "items", StringComparison.OrdinalIgnoreCase)))
                            {
                                throw new JsonException();
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    try
                    {
                        var one = JsonSerializer.Deserialize<QuantityRecord>(payload, JsonOptions);
                        if (one != null)
                        {
                            items.Add(one);
                        }
                    }
                    catch (JsonException)
                    {
                        // 坏数据不干扰挂载
                    }
                }

                foreach (var item in items)
                {
                    // Units are normalized on read, and a blank type is derived from the unit, so
                    // callers get the same spellings Attach would have written.
                    item.Unit = NormalizeUnit(item.Unit);
                    if (string.IsNullOrWhiteSpace(item.Type))
                    {
                        item.Type = TypeForUnit(item.Unit);
                    }
                }

                // When the JSON payload yields no records, the older QuantityType/QuantityUnit
                // groups are tried next.
                if (items.Count > 0)
                {
                    return items;
                }
            }

            // 向后兼容 Q1
            var type = ReadType(entity);
            var unit = ReadUnit(entity);
            // Either group alone is enough to produce a record. A missing unit normalizes to "m3".
            if (string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(unit))
            {
                return items;
            }

            items.Add(new QuantityRecord
            {
                Type = string.IsNullOrWhiteSpace(type) ? TypeForUnit(unit) : type,
                Unit = NormalizeUnit(unit),
                Measure = MeasureForUnit(unit),
                Source = "manual",
                Basis = ReadBasis(entity),
                Role = "whole"
            });
            return items;
        }

        /// <summary>向后兼容历史调用：只返回第 1 条记录。</summary>
        public static QuantityRecord ReadRecord(Entity entity)
        {
            // Returns null when ReadRecords finds nothing.
            return ReadRecords(entity).FirstOrDefault();
        }

        public static string ReadType(Entity entity)
        {
            return ReadAppText(entity, "QuantityType");
        }

        public static string ReadUnit(Entity entity)
        {
            return ReadAppText(entity, "QuantityUnit");
        }

        /// <summary>
        /// Joins all string values of the basis group, and returns null when the group is absent,
        /// holds no strings, or cannot be read.
        /// </summary>
        public static string ReadBasis(Entity entity)
        {
            if (entity == null)
            {
                return null;
            }

            ResultBuffer resultBuffer = null;
            try
            {
                resultBuffer = entity.GetXDataForApplication(BasisAppId);
                if (resultBuffer == null)
                {
                    return null;
                }

                var parts = new List<string>();
                foreach (var value in resultBuffer)
                {
                    if (value.TypeCode == 1000 && value.Value is string text)
                    {
                        parts.Add(text);
                    }
                }

                return parts.Count == 0 ? null : string.Concat(parts);
            }
            catch
            {
                return null;
            }
            finally
            {
                resultBuffer?.Dispose();
            }
        }

        /// <summary>
        /// Replaces the stored value with a live re-measurement before formatting it. When the
        /// measurement fails, it appends the legacy-value marker.
        /// </summary>
        public static string Describe(Entity entity)
        {
            var record = ReadRecord(entity);
            if (record == null)
            {
                return string.Empty;
            }

            var live = QuantityLive.Evaluate(entity, record);
            record.Value = live.Value;

            return record.Describe() + (live.Measured ? string.Empty : "（遗留值）");
        }

        /// <summary>
        /// The "…Sum" variants share titles with their plain forms. An unknown type, including
        /// null, is returned unchanged.
        /// </summary>
        public static string TitleOf(string type)
        {
            switch ((type ?? string.Empty).Trim())
            {
                case "Length":
                case "LengthSum":
                    return "长度";
                case "Area":
                case "AreaSum":
                    return "面积";
                case "Volume":
                case "VolumeSum":
                    return "体积";
                case "Count":
                case "CountSum":
                    return "计数";
                default:
                    return type;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; anything but the three measured types falls to the
        /// count basis.
        /// </summary>
        public static string DefaultBasis(string type)
        {
            switch (type)
            {
                case "Length":
                    return "长度 = 沿轴线实测";
                case "Area":
                    return "面积 = 按清单口径展开/投影";
                case "Volume":
                    return "体积 = 截面面积 × 高度或长度";
                default:
                    return "按件计数";
            }
        }

        /// <summary>
        /// Case-insensitive after trimming; only these three kinds are measured by area, and every
        /// other kind, including null, by volume.
        /// </summary>
        public static string UnitForCivilKind(string kind)
        {
            var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "apron" || normalized == "step" || normalized == "canopy")
            {
                return "m2";
            }

            return "m3";
        }

        /// <summary>
        /// Rebuilds the entity's whole XData: every group is copied except the target
        /// application's, then the target group is appended. A 1001 code starts a group, so the
        /// flag also drops the target's own name marker.
        /// </summary>
        private static void SetAppText(Transaction transaction, Entity entity, string appId, string value)
        {
            if (entity == null || string.IsNullOrWhiteSpace(appId))
            {
                return;
            }

            Model3DXData.EnsureRegApp(transaction, entity.Database, appId);

            var values = new List<TypedValue>();
            var existing = entity.XData;
            if (existing != null)
            {
                var inTarget = false;
                foreach (var part in existing)
                {
                    if (part.TypeCode == 1001)
                    {
                        inTarget = string.Equals(part.Value as string, appId, StringComparison.OrdinalIgnoreCase);
                    }

                    if (!inTarget)
                    {
                        values.Add(part);
                    }
                }

                // Disposes the buffer obtained from entity.XData once its values are copied.
                existing.Dispose();
            }

            values.Add(new TypedValue(1001, appId));
            // The text is wrapped in 1002 brace markers and split into 1000 strings. ReadAppText
            // joins those strings back in order, ignoring the braces.
            values.Add(new TypedValue(1002, "{"));
            foreach (var chunk in ChunkByBytes(value ?? string.Empty, 250))
            {
                values.Add(new TypedValue(1000, chunk));
            }
            values.Add(new TypedValue(1002, "}"));

            using (var resultBuffer = new ResultBuffer(values.ToArray()))
            {
                entity.XData = resultBuffer;
            }
        }

        /// <summary>
        /// Returns null for a null entity, an absent group, a group with no strings, or any read
        /// error, so callers cannot tell these cases apart.
        /// </summary>
        private static string ReadAppText(Entity entity, string appId)
        {
            if (entity == null)
            {
                return null;
            }

            ResultBuffer resultBuffer = null;
            try
            {
                resultBuffer = entity.GetXDataForApplication(appId);
                if (resultBuffer == null)
                {
                    return null;
                }

                var builder = new System.Text.StringBuilder();
                foreach (var value in resultBuffer)
                {
                    if (value.TypeCode == 1000 && value.Value is string text)
                    {
                        builder.Append(text);
                    }
                }

                return builder.Length == 0 ? null : builder.ToString();
            }
            catch
            {
                return null;
            }
            finally
            {
                resultBuffer?.Dispose();
            }
        }

        /// <summary>
        /// Bytes per character are estimated as in UTF-8 (1, 2 or 3). Example with 250 bytes: 300
        /// ASCII characters give chunks of 250 and 50, and 100 three-byte characters give 83 (249
        /// bytes) and 17. A single character is never split, because a chunk is only cut when the
        /// builder is not empty.
        /// </summary>
        private static IEnumerable<string> ChunkByBytes(string text, int maxBytes)
        {
            if (string.IsNullOrEmpty(text))
            {
                yield break;
            }

            var builder = new System.Text.StringBuilder();
            var current = 0;
            foreach (var ch in text)
            {
                var size = ch < 128 ? 1 : ch < 2048 ? 2 : 3;
                if (current + size > maxBytes && builder.Length > 0)
                {
                    yield return builder.ToString();
                    builder.Clear();
                    current = 0;
                }

                builder.Append(ch);
                current += size;
            }

            if (builder.Length > 0)
            {
                yield return builder.ToString();
            }
        }

        /// <summary>
        /// Same strip-and-append rebuild as SetAppText, but with a single unbraced string and no
        /// chunking. Any failure, including a null entity, is swallowed, so the basis can be
        /// silently left unwritten.
        /// </summary>
        private static void WriteBasis(Transaction transaction, Entity entity, string basis)
        {
            try
            {
                Model3DXData.EnsureRegApp(transaction, entity.Database, BasisAppId);
                var values = new List<TypedValue>();
                var existing = entity.XData;
                if (existing != null)
                {
                    var inTarget = false;
                    foreach (var part in existing)
                    {
                        if (part.TypeCode == 1001)
                        {
                            inTarget = string.Equals(part.Value as string, BasisAppId, StringComparison.OrdinalIgnoreCase);
                        }

                        if (!inTarget)
                        {
                            values.Add(part);
                        }
                    }

                    existing.Dispose();
                }

                values.Add(new TypedValue(1001, BasisAppId));
                values.Add(new TypedValue(1000, basis ?? string.Empty));

                using (var resultBuffer = new ResultBuffer(values.ToArray()))
                {
                    entity.XData = resultBuffer;
                }
            }
            catch
            {
                // 静默失败，不影响建模
            }
        }
    }
}
