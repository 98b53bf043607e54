/*
 * Drawing units from the INSUNITS value: how many metres one drawing unit is, and a one-line
 * description for the takeoff log. Unitless (0) and unknown values are taken as millimetres, the
 * unit construction drawings are made in, and the description says that it was assumed.
 */
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>图纸单位换算：INSUNITS → 米/单位。</summary>
public static class TakeoffUnits
{
    /// <summary>未设置或不认识的单位按毫米计。</summary>
    public const double DefaultMetersPerUnit = 0.001;

    /// <summary>INSUNITS 的整数值 → 1 个图纸单位是多少米；0（无单位）和未知值按毫米。</summary>
    public static double MetersPerUnit(int insunits)
        => TryMetersPerUnit(insunits, out var m, out _) ? m : DefaultMetersPerUnit;

    /// <summary>例：「图纸单位：毫米（INSUNITS=4），1 单位 = 0.001 m」。</summary>
    public static string Describe(int insunits)
    {
        if (TryMetersPerUnit(insunits, out var m, out var name))
            return $"图纸单位：{name}（INSUNITS={insunits}），1 单位 = {m.ToString("0.############", CultureInfo.InvariantCulture)} m";
        return $"图纸单位未设置（INSUNITS={insunits}），按毫米计：1 单位 = 0.001 m";
    }

    private static bool TryMetersPerUnit(int insunits, out double metersPerUnit, out string name)
    {
        switch (insunits)
        {
            case 1: metersPerUnit = 0.0254; name = "英寸"; return true;
            case 2: metersPerUnit = 0.3048; name = "英尺"; return true;
            case 3: metersPerUnit = 1609.344; name = "英里"; return true;
            case 4: metersPerUnit = 0.001; name = "毫米"; return true;
            case 5: metersPerUnit = 0.01; name = "厘米"; return true;
            case 6: metersPerUnit = 1.0; name = "米"; return true;
            case 7: metersPerUnit = 1000.0; name = "千米"; return true;
            case 8: metersPerUnit = 0.0254e-6; name = "微英寸"; return true;
            case 9: metersPerUnit = 0.0254e-3; name = "密耳"; return true;
            case 10: metersPerUnit = 0.9144; name = "码"; return true;
            case 11: metersPerUnit = 1e-10; name = "埃"; return true;
            case 12: metersPerUnit = 1e-9; name = "纳米"; return true;
            case 13: metersPerUnit = 1e-6; name = "微米"; return true;
            case 14: metersPerUnit = 0.1; name = "分米"; return true;
            case 15: metersPerUnit = 10.0; name = "十米"; return true;
            case 16: metersPerUnit = 100.0; name = "百米"; return true;
            case 17: metersPerUnit = 1e9; name = "百万千米"; return true;
            case 18: metersPerUnit = 1.495978707e11; name = "天文单位"; return true;
            case 19: metersPerUnit = 9.4607304725808e15; name = "光年"; return true;
            case 20: metersPerUnit = 3.0856775814913673e16; name = "秒差距"; return true;
            case 21: metersPerUnit = 1200.0 / 3937.0; name = "美国测量英尺"; return true;
            default: metersPerUnit = DefaultMetersPerUnit; name = null; return false;
        }
    }
}
