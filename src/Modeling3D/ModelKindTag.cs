/*
 * Keeps a small kind record in its own XData segment under a fixed application name, from which
 * KindBehaviorMap derives behaviour. The record is written as version, kind and flags, as 1070,
 * 1000 and 1070 values. Reading takes the first string as the kind, the first integer as the
 * version and the second integer as the flags, and defaults fill any gaps. Model3DXData.Attach
 * writes it with the template flag set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public sealed class ModelKindTag
    {
        public const string AppId = "CADQTO_MODEL";
        public const int CurrentVersion = 1;
        public const string CustomKind = "custom";

        /// <summary>bit0 = 模板生成。</summary>
        public const int FlagFromTemplate = 0x1;

        public int Version { get; set; } = CurrentVersion;
        public string Kind { get; set; } = CustomKind;
        public int Flags { get; set; }

        /// <summary>
        /// Recomputed from Kind on every read, so changing Kind changes the behaviour.
        /// </summary>
        public KindBehavior Behavior => KindBehaviorMap.Of(Kind);
        public bool FromTemplate => (Flags & FlagFromTemplate) != 0;

        /// <summary>
        /// Every field is a value type or a string, so the shallow copy is independent of the
        /// original.
        /// </summary>
        public ModelKindTag Clone() => (ModelKindTag)MemberwiseClone();

        /// <summary>
        /// For example, Kind "beam" gives "beam（梁族（两端可缩到柱侧））".
        /// </summary>
        public string Describe()
            => (string.IsNullOrWhiteSpace(Kind) ? CustomKind : Kind) + "（" + KindBehaviorMap.TitleOf(Behavior) + "）";
    }

    public static class ModelKindTagStore
    {
        /// <summary>
        /// Any value in the segment counts, even one TryRead would replace with defaults.
        /// </summary>
        public static bool Has(Entity entity) => XDataSegment.Read(entity, ModelKindTag.AppId).Count > 0;

        public static bool TryRead(Entity entity, out ModelKindTag tag)
        {
            tag = null;
            var values = XDataSegment.Read(entity, ModelKindTag.AppId);
            if (values.Count == 0) return false;
            var parsed = new ModelKindTag { Kind = string.Empty };
            int loadStrings = 0, loadInts = 0;
            foreach (TypedValue v in values)
            {
                if (v.Value == null) continue;
                switch (v.TypeCode)
                {
                    case 1000:
                        if (!(v.Value is string s)) break;
                        // Only the first string becomes the kind; later strings are ignored.
                        if (loadStrings++ == 0) parsed.Kind = s;
                        break;
                    case 1070:
                    case 1071:
                        // Both 16-bit (1070) and 32-bit (1071) integers are accepted, by position:
                        // the first is the version, the second the flags, and any others are
                        // ignored.
                        int n = Convert.ToInt32(v.Value, CultureInfo.InvariantCulture);
                        switch (loadInts++)
                        {
                            case 0: parsed.Version = n; break;
                            case 1: parsed.Flags = n; break;
                        }
                        break;
                }
            }
            // A missing, zero or negative version is read as the current version.
            if (parsed.Version <= 0) parsed.Version = ModelKindTag.CurrentVersion;
            if (string.IsNullOrWhiteSpace(parsed.Kind)) parsed.Kind = ModelKindTag.CustomKind;
            tag = parsed;
            return true;
        }

        public static void Write(Transaction transaction, Entity entity, ModelKindTag tag)
        {
            if (tag == null) return;
            // A blank kind is stored as custom, and the kind is cut to 120 characters by Clip.
            string kind = string.IsNullOrWhiteSpace(tag.Kind) ? ModelKindTag.CustomKind : tag.Kind.Trim();
            XDataSegment.Replace(transaction, entity, ModelKindTag.AppId, new[]
            {
                new TypedValue(1070, tag.Version <= 0 ? ModelKindTag.CurrentVersion : tag.Version),
                new TypedValue(1000, Clip(kind)),
                new TypedValue(1070, tag.Flags),
            });
        }

        /// <summary>
        /// Replaces the whole segment, so flags set earlier are overwritten by the template flag
        /// alone.
        /// </summary>
        public static void WriteFromModel(Transaction transaction, Entity entity, string kind)
        {
            Write(transaction, entity, new ModelKindTag
            {
                Kind = string.IsNullOrWhiteSpace(kind) ? ModelKindTag.CustomKind : kind,
                Flags = ModelKindTag.FlagFromTemplate,
            });
        }

        public static bool Remove(Transaction transaction, Entity entity) => XDataSegment.Remove(transaction, entity, ModelKindTag.AppId);

        private static string Clip(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Length <= 120 ? text : text.Substring(0, 120);
        }
    }
}
