/*
 * Holds the user's chosen display units for length, area, volume and mass and converts base-unit
 * values (m, m², m³, kg) into them. One shared instance, Current, is loaded lazily from a JSON
 * file under the application data folder; Load falls back to defaults on any error, and Validate
 * resets unit codes that are not in the option lists. Conversion multiplies by a factor table
 * keyed by unit code, while separate maps turn codes into display labels and friendly names and
 * back.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels
{
    /// <summary>
    /// 工程量单位设置：长度/面积/体积/质量 各自在固定可选档里取一项；
    /// 数值以基础单位（m/m²/m³/kg）给出，显示时换算。
    /// 持久化到 %APPDATA%\CadQto\unit_settings.json。
    /// </summary>
    public sealed class UnitSettings
    {
        /// <summary>
        /// Json.NET serializes and reads these public fields; values outside the option arrays are
        /// replaced on Load.
        /// </summary>
        public string LengthUnit = "m";
        public string AreaUnit   = "m2";
        public string VolumeUnit = "m3";
        public string MassUnit   = "kg";

        /// <summary>
        /// The option arrays define the allowed codes; Validate matches against them exactly and
        /// case-sensitively, while the factor and label maps ignore case.
        /// </summary>
        public static readonly string[] LengthOptions = { "mm", "cm", "dm", "m", "km" };
        public static readonly string[] AreaOptions   = { "mm2", "cm2", "dm2", "m2", "km2", "公顷", "亩" };
        public static readonly string[] VolumeOptions = { "mm3", "cm3", "dm3", "m3", "km3" };
        public static readonly string[] MassOptions   = { "kg", "t" };

        /// <summary>一个基础单位(m/m²/m³/kg)换算到可选档的倍数；唯一的单位换算真源。</summary>
        private static readonly Dictionary<string, double> LengthFactor =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            { ["mm"] = 1e3, ["cm"] = 1e2, ["dm"] = 1e1, ["m"] = 1, ["km"] = 1e-3 };
        /// <summary>
        /// A factor is display units per base unit: 1000 m² with AreaUnit "亩" gives 1000 × 1.5e-3 =
        /// 1.5, and with "公顷" gives 0.1.
        /// </summary>
        private static readonly Dictionary<string, double> AreaFactor =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            { ["mm2"] = 1e6, ["cm2"] = 1e4, ["dm2"] = 1e2, ["m2"] = 1, ["km2"] = 1e-6, ["公顷"] = 1e-4, ["亩"] = 1.5e-3 };
        private static readonly Dictionary<string, double> VolumeFactor =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            { ["mm3"] = 1e9, ["cm3"] = 1e6, ["dm3"] = 1e3, ["m3"] = 1, ["km3"] = 1e-9 };
        private static readonly Dictionary<string, double> MassFactor =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            { ["kg"] = 1, ["t"] = 1e-3 };

        /// <summary>
        /// Maps each code to its printed form, replacing the ASCII digit suffix with a superscript,
        /// e.g. "m2" → "m²".
        /// </summary>
        private static readonly Dictionary<string, string> DisplayLabelMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["mm"]="mm",["cm"]="cm",["dm"]="dm",["m"]="m",["km"]="km",
                ["mm2"]="mm²",["cm2"]="cm²",["dm2"]="dm²",["m2"]="m²",["km2"]="km²",["公顷"]="公顷",["亩"]="亩",
                ["mm3"]="mm³",["cm3"]="cm³",["dm3"]="dm³",["m3"]="m³",["km3"]="km³",
                ["kg"]="kg",["t"]="t",
            };

        /// <summary>
        /// Its keys match the option arrays, so a picker can show friendly names and map the choice
        /// back with KeyFromFriendlyName.
        /// </summary>
        public static readonly Dictionary<string, string> FriendlyNameMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["mm"]="毫米(mm)",["cm"]="厘米(cm)",["dm"]="分米(dm)",["m"]="米(m)",["km"]="千米(km)",
                ["mm2"]="平方毫米(mm2)",["cm2"]="平方厘米(cm2)",["dm2"]="平方分米(dm2)",["m2"]="平方米(m2)",["km2"]="平方千米(km2)",["公顷"]="公顷",["亩"]="亩",
                ["mm3"]="立方毫米(mm3)",["cm3"]="立方厘米(cm3)",["dm3"]="立方分米(dm3)",["m3"]="立方米(m3)",["km3"]="立方千米(km3)",
                ["kg"]="千克(kg)",["t"]="吨(t)",
            };

        /// <summary>
        /// Must stay below FriendlyNameMap: static field initializers run in textual order, and
        /// moving it above would make BuildFriendlyNameToKey iterate a null map.
        /// </summary>
        private static readonly Dictionary<string, string> FriendlyNameToKey = BuildFriendlyNameToKey();

        private static Dictionary<string, string> BuildFriendlyNameToKey()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in FriendlyNameMap)
                map[kv.Value] = kv.Key;
            return map;
        }

        /// <summary>内部 key 转显示名（如 "mm" → "毫米(mm)"）；未知 key 原样返回。</summary>
        public static string FriendlyName(string key)
            => FriendlyNameMap.TryGetValue(key, out var v) ? v : key;

        /// <summary>显示名转内部 key（如 "毫米(mm)" → "mm"）；未知显示名原样返回。</summary>
        public static string KeyFromFriendlyName(string friendlyName)
            => FriendlyNameToKey.TryGetValue(friendlyName, out var k) ? k : friendlyName;


        /// <summary>
        /// Loaded from disk on first access and then shared; a later Load returns a new instance
        /// without replacing Current, so changes meant to be seen elsewhere belong on Current
        /// before Save.
        /// </summary>
        public static UnitSettings Current => _current ?? (_current = Load());
        private static UnitSettings? _current;

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "unit_settings.json");

        public static UnitSettings Load()
        {
            try
            {
                string p = FilePath;
                // A missing file, unreadable JSON, a null result or any exception all end in a
                // default instance.
                if (File.Exists(p))
                {
                    var s = JsonConvert.DeserializeObject<UnitSettings>(File.ReadAllText(p));
                    // Validate only replaces codes it does not find; a saved "MM" fails the exact
                    // match and becomes "m".
                    if (s != null) { Validate(s); return s; }
                }
            }
            catch { }
            return new UnitSettings();
        }

        public void Save()
        {
            try
            {
                string p = FilePath;
                // CreateDirectory is needed on the first save, when the folder does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch { /* 写盘失败不致命 */ }
        }

        private static void Validate(UnitSettings s)
        {
            if (Array.IndexOf(LengthOptions, s.LengthUnit) < 0) s.LengthUnit = "m";
            if (Array.IndexOf(AreaOptions, s.AreaUnit) < 0) s.AreaUnit = "m2";
            if (Array.IndexOf(VolumeOptions, s.VolumeUnit) < 0) s.VolumeUnit = "m3";
            if (Array.IndexOf(MassOptions, s.MassUnit) < 0) s.MassUnit = "kg";
        }


        /// <summary>1=长度,2=面积,3=体积,4=质量，其它原样返回（数值均基础单位 m/m²/m³/kg）。</summary>
        public double SiToDisplay(double siValue, int dim)
        {
            // Multiplies by the factor for the current unit: 2.5 m with LengthUnit "mm" gives
            // 2500. A unit code missing from its table leaves the value unconverted, just as
            // DisplayLabel then shows the raw code.
            switch (dim)
            {
                case 1: return LengthFactor.TryGetValue(LengthUnit, out var lf) ? siValue * lf : siValue;
                case 2: return AreaFactor.TryGetValue(AreaUnit, out var af) ? siValue * af : siValue;
                case 3: return VolumeFactor.TryGetValue(VolumeUnit, out var vf) ? siValue * vf : siValue;
                case 4: return MassToDisplay(siValue);
                default: return siValue;
            }
        }

        /// <summary>当前某维度的显示单位原文（未知单位码原样返回）。</summary>
        public string DisplayLabel(int dim)
        {
            // Any dim other than 1 to 4 gets an empty label, since SiToDisplay returns such values
            // unconverted.
            string code = dim == 1 ? LengthUnit : dim == 2 ? AreaUnit : dim == 3 ? VolumeUnit : dim == 4 ? MassUnit : "";
            return DisplayLabelMap.TryGetValue(code, out var lbl) ? lbl : code;
        }

        /// <summary>按当前"质量单位"把一个基础 kg 值换算成显示值。</summary>
        public double MassToDisplay(double kgValue)
        {
            // Same lookup as dimension 4 of SiToDisplay: 2500 kg with MassUnit "t" gives 2.5.
            if (!MassFactor.TryGetValue(MassUnit, out var f)) return kgValue;
            return kgValue * f;
        }

        /// <summary>当前质量单位的显示原文。</summary>
        public string MassLabel()
        {
            // Returns the mapped label, or the raw code when it is not in the map, the same result
            // as DisplayLabel(4).
            return DisplayLabelMap.TryGetValue(MassUnit, out var l) ? l : MassUnit;
        }
    }
}
