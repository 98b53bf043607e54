/*
 * Matches equipment blocks to the pipe they belong to and keeps their DN in step with it. FindHost
 * works from a point: it projects that point onto the axis segment of each pipe-like component and
 * keeps the nearest one within half the diameter plus a fixed allowance. Refresh works from stored
 * data instead: it looks up each device's host by HostCode among the pipe-like items. It then asks
 * ResolveSpec for a DN and uses MergeSpec to write that DN into the device's spec text. Devices
 * carrying a spec_override are never rewritten, only reported when they disagree with the host.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>一次「找最近管道/宿主」的结果。</summary>
public sealed class MepBlockBindingResult
{
    /// <summary>最近的宿主管道（无则 null）。</summary>
    public Model3DComponent Host { get; set; }
    /// <summary>距离（毫米）。</summary>
    public double DistanceMillimeter { get; set; }
    /// <summary>落在管道长度上的 0-1 比例。</summary>
    public double AlongRatio { get; set; }
    /// <summary>管径半径 + 容差，落在此距离内才算一次「命中」（毫米）。</summary>
    public double ToleranceMillimeter { get; set; }
}

/// <summary>管线↔设备块「动态绑定」：最近管道吸附 + 取代阀门 DN + 规格联动说明。</summary>
public static class MepBlockBinding
{
    /// <summary>允许的「点到管道中心线」距离冗余（毫米），避免管径过小把命中吞掉。</summary>
    public const double PointToleranceMillimeter = 50.0;
    /// <summary>
    /// Case-insensitive, allows spaces between DN and the digits, and captures the digits. Match
    /// takes only the first occurrence, so "DN50×DN25" yields DN50 in DnOf and DnNumber.
    /// </summary>
    private static readonly Regex DnPattern = new Regex(@"DN\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>给定设备点（图形坐标），找最近的管道（管道段 = 起点..终点的线段，命中按「线段的点到段」判定）。
    /// 没在容差内命中则返回 Host=null。<paramref name="pipes"/> 仅看 Diameter>0 且有两点的元素（即管道米数）。</summary>
    public static MepBlockBindingResult FindHost(double x, double y, double z, IEnumerable<Model3DComponent> pipes, string excludeCode = null)
    {
        var result = new MepBlockBindingResult();
        if (pipes == null) return result;

        // Starting at MaxValue lets the first in-tolerance pipe win. The later "distance >= best"
        // test keeps the earlier pipe on a tie.
        double best = double.MaxValue;

        foreach (var p in pipes)
        {
            if (p == null) continue;
            if (!string.IsNullOrEmpty(excludeCode) && string.Equals(p.Code, excludeCode, System.StringComparison.OrdinalIgnoreCase)) continue;
            if (!IsPipeLike(p)) continue;

            // unitMm acts as millimetres per drawing unit: distance * unitMm gives millimetres,
            // and 50 / unitMm turns the millimetre allowance into drawing units. The 1e-9 floor
            // avoids dividing by zero when Scale is 0 or negative.
            double unitMm = System.Math.Max(1e-9, p.Scale * 1000.0);
            // Element reads a missing Z as 0, so two-element points are treated as lying at z = 0.
            double sx = p.StartPoint[0], sy = p.StartPoint[1], sz = Element(p.StartPoint, 2);
            double ex = p.EndPoint[0], ey = p.EndPoint[1], ez = Element(p.EndPoint, 2);
            double dx = ex - sx, dy = ey - sy, dz = ez - sz;
            double vlen2 = dx * dx + dy * dy + dz * dz;
            // A zero-length segment would divide by zero in the projection below, so it is
            // skipped.
            if (vlen2 < 1e-9) continue;

            // 点到线段的投影比例（0..1）
            double t = ((x - sx) * dx + (y - sy) * dy + (z - sz) * dz) / vlen2;
            // Clamping makes a point beyond either end measure to that end. Example: segment
            // (0,0,0)→(10,0,0) and point (12,3,0) give t = 1.2 → 1, nearest point (10,0,0),
            // distance √13 ≈ 3.61.
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            double cx = sx + dx * t, cy = sy + dy * t, cz = sz + dz * t;
            double distance = System.Math.Sqrt(
                (x - cx) * (x - cx) + (y - cy) * (y - cy) + (z - cz) * (z - cz));

            // Diameter is added in drawing units, the same units as the coordinates. Example:
            // Diameter 0.1 and unitMm 1000 give allowed = 0.05 + 0.05 = 0.1, reported as
            // ToleranceMillimeter 100.
            double allowed = (p.Diameter / 2.0) + PointToleranceMillimeter / unitMm;
            if (distance > allowed) continue;
            if (distance >= best) continue;

            best = distance;
            result.Host = p;
            // Only the stored copies are rounded; best keeps the exact distance for later
            // comparisons.
            result.DistanceMillimeter = System.Math.Round(distance * unitMm, 1);
            result.AlongRatio = System.Math.Round(t, 4);
            result.ToleranceMillimeter = System.Math.Round(allowed * unitMm, 1);
        }

        return result;
    }

    /// <summary>取代/联动阀门 DN：覆盖（Props.spec_override）→ 宿主 DN（host.Specification 含 DN）
    /// → 块上 DN（device.Specification 含 DN）→ 都没有返回 ""。<paramref name="source"/> 写明命中哪一档。</summary>
    public static string ResolveSpec(Model3DComponent device, Model3DComponent host, out string source)
    {
        // Stays "none" when device is null or no tier yields a value.
        source = "none";
        if (device == null) return string.Empty;

        string manualSpec = null;
        // A blank override is ignored. A non-blank one is returned trimmed but otherwise as typed,
        // not reduced to the DN form.
        if (device.Props != null && device.Props.TryGetValue("spec_override", out var overrideSpec))
            manualSpec = overrideSpec;

        if (!string.IsNullOrWhiteSpace(manualSpec))
        {
            source = "override";
            return manualSpec.Trim();
        }

        // A null host gives DnOf(null) = null, so resolution falls through to the block's own DN.
        string hostDn = DnOf(host?.Specification);
        if (!string.IsNullOrWhiteSpace(hostDn))
        {
            source = "host";
            return hostDn;
        }

        string blockDn = DnOf(device.Specification);
        if (!string.IsNullOrWhiteSpace(blockDn))
        {
            source = "block";
            return blockDn;
        }

        return string.Empty;
    }

    /// <summary>管线↔设备块 联动：按 HostCode 找回设备的宿主管道，规格/DN 随宿主再走取代口径；
    /// 锁定了规格的设备只在与宿主 DN 不一致时提示。返回每条变化说明。</summary>
    public static List<string> Refresh(IEnumerable<Model3DItem> items)
    {
        var changes = new List<string>();
        // Null items and items without a Component are dropped once here. Pipes and devices are
        // then taken from this same list.
        var model = (items ?? Enumerable.Empty<Model3DItem>()).Where(item => item?.Component != null).ToList();
        var pipes = model
            .Select(item => item.Component)
            .Where(IsPipeLike)
            .ToList();

        foreach (var item in model)
        {
            var component = item.Component;
            if (IsPipeLike(component)) continue;

            // A device is skipped when it has no HostCode or when no pipe carries that code.
            var host = FindHostByCode(component.HostCode, pipes);
            if (host == null) continue;

            var device = component;
            string spec = ResolveSpec(device, host, out var source);
            // An empty spec stays empty. Otherwise the resolved DN replaces the first DN in the
            // current spec, or is appended to it.
            string merged = string.IsNullOrWhiteSpace(spec) ? spec : MergeSpec(device.Specification, spec);
            bool hasManualSpec = device.Props != null
                && device.Props.TryGetValue("spec_override", out var manual)
                && !string.IsNullOrWhiteSpace(manual);

            // A locked device is only reported, never changed. The report needs both a host DN and
            // the override to be present and to differ, ignoring case.
            if (hasManualSpec)
            {
                var hostDn = DnOf(host.Specification);
                if (!string.IsNullOrWhiteSpace(hostDn) && !string.IsNullOrWhiteSpace(spec) &&
                    !string.Equals(hostDn, spec, System.StringComparison.OrdinalIgnoreCase))
                {
                    changes.Add($"{device.Code}({device.Kind})：锁定规格 {spec} 与宿主 {host.Code} 的 {hostDn} 不一致");
                }
            }
            else if (!string.IsNullOrWhiteSpace(spec) &&
                     !string.Equals(device.Specification, merged, System.StringComparison.OrdinalIgnoreCase))
            {
                // The message is built before the assignment so it can still quote the old spec.
                // Example: "PN16 DN25" on a DN50 host becomes "PN16 DN50".
                changes.Add($"{device.Code}({device.Kind})：规格按宿主 {host.Code} 解析为 {merged}（原 {device.Specification}）");
                device.Specification = merged;
            }
        }

        return changes;
    }

    // ---------- 小工具 ----------

    public static Model3DComponent FindHostByCode(string code, IEnumerable<Model3DComponent> pipes)
    {
        // Codes compare case-insensitively. When several pipes share a code, the first one in
        // sequence is used.
        if (string.IsNullOrWhiteSpace(code) || pipes == null) return null;
        return pipes.FirstOrDefault(pipe => string.Equals(pipe?.Code, code, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>判定元素是「管道」：有直径 + 有两点 + 非零轴线长度。</summary>
    public static bool IsPipeLike(Model3DComponent component)
    {
        return component != null
            && component.Diameter > 0
            && component.StartPoint != null && component.StartPoint.Length >= 2
            && component.EndPoint != null && component.EndPoint.Length >= 2
            && component.AxisLength > 1e-9;
    }

    /// <summary>在 spec 字符串里匹 DN+数字，命中时返回「DN数字」（如 "DN 50" → "DN50"），否则 null（不带默认值语义）。</summary>
    public static string DnOf(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        Match match = DnPattern.Match(text);
        return match.Success ? "DN" + match.Groups[1].Value : null;
    }

    private static string MergeSpec(string current, string dn)
    {
        if (string.IsNullOrWhiteSpace(current)) return dn;
        // Only the first DN match is replaced. Example: "Q235 DN 25 L=1" with DN50 gives "Q235
        // DN50 L=1", while "Q235" gives "Q235 DN50".
        return DnPattern.IsMatch(current) ? DnPattern.Replace(current, dn, 1) : current.Trim() + " " + dn;
    }

    private static double Element(double[] array, int index)
    {
        if (array == null || array.Length <= index) return 0.0;
        return array[index];
    }

    /// <summary>DN 数字（如 "DN50" → 50），拿不到返回 0。给外部比较/排序用。</summary>
    public static int DnNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        Match match = DnPattern.Match(text);
        // Digit runs too long for an int fail TryParse and give 0, the same as no DN at all.
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }
}
