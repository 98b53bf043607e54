/*
 * Holds the rebar parameter record and the arithmetic that turns it into a cut length and a
 * weight. FromJson deserialises a bar with shared options and runs Normalize, which copies alias
 * fields captured in LegacyFields into the named properties and then clears them. ToJson therefore
 * writes only the snake_case names. CutLengthMm picks a length by centreline or by shape and adds
 * one hook allowance per end. NormalizeHook first resolves blank or auto angles from the steel
 * grade, and HookAddMm then gives the allowance. WeightKg multiplies that length by the bar count
 * and UnitWeightKgPerM. Lengths are millimetres and weights kilograms.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 钢筋参数 JSON。
/// 字段：member_code/bar_code、bar_shape、diameter、outer_width/outer_height、
/// concrete_cover、bar_count/bar_spacing、start_hook/end_hook、centerline_points。
///
/// 兼容：老 XData 里用 d/a/b/cover/count/spacing/x/y/z 的会被自动改名读出。
/// </summary>
public sealed class CivilRebarBar
{
    [JsonPropertyName("member_code")]
    public string MemberCode { get; set; } = string.Empty;

    [JsonPropertyName("bar_code")]
    public string BarCode { get; set; } = string.Empty;

    [JsonPropertyName("bar_shape")]
    public string BarShape { get; set; } = "straight";

    /// <summary>
    /// Drives both the hook allowances and the unit weight, so zero yields no hooks and zero
    /// weight.
    /// </summary>
    [JsonPropertyName("diameter")]
    public int Diameter { get; set; }

    /// <summary>
    /// Read only by NormalizeHook: a grade containing HPB300 turns blank or auto hooks into 180°.
    /// </summary>
    [JsonPropertyName("steel_grade")]
    public string SteelGrade { get; set; } = "HRB400";

    /// <summary>箍筋外宽（含保护层）。</summary>
    [JsonPropertyName("outer_width")]
    public double OuterWidth { get; set; }

    /// <summary>箍筋外高（含保护层）。</summary>
    [JsonPropertyName("outer_height")]
    public double OuterHeight { get; set; }

    /// <summary>直线筋自身长度。弯钩直径由 diameter 算。</summary>
    [JsonPropertyName("straight_length")]
    public double StraightLength { get; set; }

    /// <summary>
    /// The 25 default applies only when the field is absent. Only the stirrup and circular shapes
    /// use cover.
    /// </summary>
    [JsonPropertyName("concrete_cover")]
    public double ConcreteCover { get; set; } = 25.0; // 基础 板 常用25mm

    /// <summary>
    /// WeightKg treats values below 1 as one bar.
    /// </summary>
    [JsonPropertyName("bar_count")]
    public int BarCount { get; set; } = 1;

    [JsonPropertyName("bar_spacing")]
    public double BarSpacing { get; set; }

    /// <summary>
    /// Free text such as 135, 135° or auto. Null or blank is resolved by NormalizeHook.
    /// </summary>
    [JsonPropertyName("start_hook")]
    public string? StartHook { get; set; }

    [JsonPropertyName("end_hook")]
    public string? EndHook { get; set; }

    /// <summary>多段翻样：折线中心线点。
    /// 存在时 <see cref="CivilRebarMath"/> 长度改用它算，弯钩照加。</summary>
    [JsonPropertyName("centerline_points")]
    public List<double[]>? CenterlinePoints { get; set; }

    /// <summary>
    /// Used only by straight bars without a positive straight_length. It needs at least x and y; z
    /// is optional.
    /// </summary>
    [JsonPropertyName("start_point")]
    public double[]? StartPoint { get; set; }

    [JsonPropertyName("end_point")]
    public double[]? EndPoint { get; set; }

    [JsonPropertyName("center_x")]
    public double CenterX { get; set; }

    [JsonPropertyName("center_y")]
    public double CenterY { get; set; }

    [JsonPropertyName("elevation")]
    public double Elevation { get; set; }

    /// <summary>老 XData 里出现过的别名字段：d/a/b/cover/count/spacing/length/x/y/z/path/start/end，统一读出来。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? LegacyFields { get; set; }

    /// <summary>反序列化后把 LegacyFields 里的老别名灌进来，返回自身方便链式调用。</summary>
    public CivilRebarBar Normalize()
    {
        // With no unmatched properties the bar is returned untouched and LegacyFields is not
        // cleared.
        if (LegacyFields is null || LegacyFields.Count == 0) return this;

        // 先按数值字段 fallback
        double ReadNumber(string name, double fallback)
        {
            // Only JSON numbers count. A quoted "8" falls back to the current value.
            if (LegacyFields.TryGetValue(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var n))
            {
                return n;
            }
            return fallback;
        }

        // Zero or negative means unset, so an alias fills a field only when the named one is
        // missing. d is truncated, so 8.9 becomes 8.
        if (Diameter <= 0) Diameter = (int)ReadNumber("d", Diameter);
        if (OuterWidth <= 0) OuterWidth = ReadNumber("a", OuterWidth);
        if (OuterHeight <= 0) OuterHeight = ReadNumber("b", OuterHeight);
        if (StraightLength <= 0) StraightLength = ReadNumber("length", StraightLength);
        // Because ConcreteCover defaults to 25, cover applies when concrete_cover is still at
        // that default or is zero or less. count replaces any bar_count of 1 or below.
        if ((ConcreteCover <= 0 || ConcreteCover == 25.0) && LegacyFields.ContainsKey("cover")) ConcreteCover = ReadNumber("cover", ConcreteCover);
        if (BarCount <= 1 && LegacyFields.ContainsKey("count")) BarCount = (int)ReadNumber("count", BarCount);
        if (BarSpacing <= 0) BarSpacing = ReadNumber("spacing", BarSpacing);
        // Zero also means unset for coordinates, so a real 0 survives only when the alias is
        // absent.
        if (CenterX == 0) CenterX = ReadNumber("x", CenterX);
        if (CenterY == 0) CenterY = ReadNumber("y", CenterY);
        if (Elevation == 0) Elevation = ReadNumber("z", Elevation);

        // 字符串字段
        if (string.IsNullOrEmpty(MemberCode) && LegacyFields.TryGetValue("member", out var mEl) && mEl.ValueKind == JsonValueKind.String)
            MemberCode = mEl.GetString() ?? "";
        if (string.IsNullOrEmpty(BarCode) && LegacyFields.TryGetValue("code", out var cEl) && cEl.ValueKind == JsonValueKind.String)
            BarCode = cEl.GetString() ?? "";
        if (string.IsNullOrEmpty(StartHook) && LegacyFields.TryGetValue("hookStart", out var hsEl) && hsEl.ValueKind == JsonValueKind.String)
            StartHook = hsEl.GetString();
        if (string.IsNullOrEmpty(EndHook) && LegacyFields.TryGetValue("hookEnd", out var heEl) && heEl.ValueKind == JsonValueKind.String)
            EndHook = heEl.GetString();

        // path 老字段 → CenterlinePoints；start/end 老字段 → StartPoint/EndPoint
        if (CenterlinePoints is null && LegacyFields.TryGetValue("path", out var pathEl) && pathEl.ValueKind == JsonValueKind.Array)
        {
            // A malformed alias array is ignored and the property stays null. Only JsonException
            // is caught.
            try { CenterlinePoints = JsonSerializer.Deserialize<List<double[]>>(pathEl.GetRawText()); }
            catch (JsonException) { /* 老格式不合法就不管 */ }
        }
        if (StartPoint is null && LegacyFields.TryGetValue("start", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
        {
            try { StartPoint = JsonSerializer.Deserialize<double[]>(sEl.GetRawText()); }
            catch (JsonException) { }
        }
        if (EndPoint is null && LegacyFields.TryGetValue("end", out var eEl) && eEl.ValueKind == JsonValueKind.Array)
        {
            try { EndPoint = JsonSerializer.Deserialize<double[]>(eEl.GetRawText()); }
            catch (JsonException) { }
        }

        // 老别名已并入正式字段，清掉扩展数据，再序列化时不再带出老字段
        LegacyFields = null;
        return this;
    }
}

/// <summary>
/// 钢筋长度/重量计算（核心层纯函数）。**仅边长近似，未含弯曲量度差值。**
///
/// 弯钩折算（22G101-1 平法图集）：
///   180° ↔ 6.25d，135° ↔ 1.9d + max(10d, 75)，90° ↔ 12d。
/// 钢筋单位重量：0.00617 × d²（kg/m）。
///
/// ⚠ 近似：箍筋按外皮计长度，未做钢筋弯曲量度差值。
/// 精度需求高的场景（翻样出账）需自行扣减。
/// </summary>
public static class CivilRebarMath
{
    /// <summary>钢筋单位重量系数（kg/m 每 d²）。</summary>
    public const double UnitWeightFactor = 0.00617;

    /// <summary>
    /// Example: d = 25 gives 0.00617 × 625 ≈ 3.856 kg/m.
    /// </summary>
    public static double UnitWeightKgPerM(int diameter) => UnitWeightFactor * diameter * diameter;

    /// <summary>弯钩直径折算长度（mm）。</summary>
    public static double HookAddMm(string? angle, int diameter) => NormalizeHook(angle) switch
    {
        "180" => 6.25 * diameter,
        "135" => 1.9 * diameter + Math.Max(10 * diameter, 75),
        "90" => 12.0 * diameter,
        _ => 0.0,
    };

    /// <summary>未指定或 auto 时：光圆钢筋（HPB300）用 180°，其它用 90°。</summary>
    public static string NormalizeHook(string? angle, string? grade = null)
    {
        // Blank or auto resolves by grade. HookAddMm passes no grade, so called on its own it
        // reads auto as 90°.
        if (string.IsNullOrWhiteSpace(angle) || angle.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return (grade ?? "").ToUpperInvariant().Contains("HPB300") ? "180" : "90";
        }
        // Other text is trimmed, stripped of trailing degree signs and lowercased, so " 135° "
        // becomes 135. Anything besides 180, 135 and 90, such as none, adds no hook length.
        return angle.Trim().TrimEnd('°').ToLowerInvariant();
    }

    /// <summary>
    /// 钢筋长度（**估算**，mm）。
    ///
    /// 有折线中心线（至少两点）时按折线长 + 弯钩。
    /// 箍筋（<c>stirrup</c>）：<c>cutLength = 2 × (a + b) − 8 × c(cover) + 弯钩折算</c>。
    /// 圆柱筋（<c>circular</c>）按外皮周长：<c>π × (D − 2c) + 弯钩</c>。
    /// <c>bent</c>：a + b 外皮段 + 弯钩。
    /// 直筋 / 通长筋：<c>straight</c> 按 length + 弯钩；没填 length 退化成
    /// <c>|end − start| + 弯钩</c>。
    /// </summary>
    public static double CutLengthMm(CivilRebarBar? bar)
    {
        if (bar is null) return 0;
        // Matching ignores case and spaces. Unknown shapes fall to the straight rule.
        var shape = (bar.BarShape ?? "straight").Trim().ToLowerInvariant();
        // The second normalisation inside HookAddMm leaves the resolved 180 or 90 unchanged.
        // Example with d = 8: 180° adds 50 mm, 135° adds 15.2 + max(80, 75) = 95.2 mm, and 90°
        // adds 96 mm.
        var startHook = HookAddMm(NormalizeHook(bar.StartHook, bar.SteelGrade), bar.Diameter);
        var endHook = HookAddMm(NormalizeHook(bar.EndHook, bar.SteelGrade), bar.Diameter);

        // 折线中心线
        if (bar.CenterlinePoints is { Count: >= 2 })
        {
            // A centreline of two or more points overrides every shape, stirrups included; hooks
            // are still added.
            return PolylineLength(bar.CenterlinePoints) + startHook + endHook;
        }

        switch (shape)
        {
            case "stirrup":
            {
                // 箍筋下料长 = 2(A + B) − 8 × c + 2 × 弯钩
                var c = Math.Max(0, bar.ConcreteCover);
                // Example with the schema's stirrup: 2 × (440 + 440) − 8 × 30 = 1520, plus two
                // 135° hooks of 95.2 for d = 8, gives 1710.4 mm.
                var peri = 2.0 * (bar.OuterWidth + bar.OuterHeight) - 8.0 * c;
                // A cover large enough to make the perimeter negative clamps the body to 0,
                // leaving only the hooks.
                return Math.Max(0, peri) + startHook + endHook;
            }
            case "circular":
            case "circle":
            {
                // 圆柱筋外皮周长：π × (D − 2c)
                var c = Math.Max(0, bar.ConcreteCover);
                // OuterWidth serves as the outer diameter. Example: 800 with cover 25 gives π ×
                // 750 ≈ 2356.2 mm plus hooks.
                var d = Math.Max(0, bar.OuterWidth - 2.0 * c);
                return Math.PI * d + startHook + endHook;
            }
            case "bent":
            {
                // a + b 是外皮尺寸，这里按 a + b 给保守值；端头弯钩再独立加。
                return bar.OuterWidth + bar.OuterHeight + startHook + endHook;
            }
            default:
            {
                // straight：优先显式 StraightLength；否则两端坐标
                double len = bar.StraightLength;
                // Coordinates are used only when straight_length is zero or less and both points
                // carry x and y. Otherwise the body length stays at straight_length, which may be
                // 0.
                if (len <= 0 && bar.StartPoint is { Length: >= 2 } st && bar.EndPoint is { Length: >= 2 } ed)
                {
                    var dx = ed[0] - st[0];
                    var dy = ed[1] - st[1];
                    // z counts only when both points have it; otherwise the length is measured in
                    // plan.
                    var dz = (ed.Length > 2 && st.Length > 2) ? ed[2] - st[2] : 0;
                    len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
                return len + startHook + endHook;
            }
        }
    }

    /// <summary>钢筋总重量（kg，含根数），未扣除弯曲差值。</summary>
    public static double WeightKg(CivilRebarBar? bar)
    {
        if (bar is null) return 0;
        var lenM = CutLengthMm(bar) / 1000.0;
        // Example: the 1710.4 mm stirrup with bar_count 4 and d = 8 weighs 1.7104 × 4 × 0.39488 ≈
        // 2.70 kg.
        var count = Math.Max(1, bar.BarCount);
        return lenM * count * UnitWeightKgPerM(bar.Diameter);
    }

    private static double PolylineLength(List<double[]> points)
    {
        double total = 0;
        // Sums straight segments between consecutive points. A null point skips both segments that
        // touch it.
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            if (a is null || b is null) continue;
            var dx = b[0] - a[0];
            // A missing y is taken as 0, and z counts only when both points carry it.
            var dy = b.Length > 1 ? b[1] - a[1] : 0;
            var dz = (b.Length > 2 && a.Length > 2) ? b[2] - a[2] : 0;
            total += Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        return total;
    }

    /// <summary>
    /// Writes the JsonPropertyName names and omits null properties such as unset hooks or points.
    /// </summary>
    public static string ToJson(CivilRebarBar bar) => JsonSerializer.Serialize(bar, Options);

    public static CivilRebarBar? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Any JSON syntax or type error gives null instead of throwing. A successful read is
        // always normalised.
        try { return JsonSerializer.Deserialize<CivilRebarBar>(json, Options)?.Normalize(); }
        catch (JsonException) { return null; }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>钢筋明细行（按规格汇总）。</summary>
public sealed class RebarScheduleRow
{
    public string? Grade { get; set; }
    public int Diameter { get; set; }
    public int Count { get; set; }

    /// <summary>总长度 m<b>（估算，未含弯曲差值）</b>。</summary>
    public double TotalLengthMeter { get; set; }

    public double TotalWeightKg { get; set; }

    /// <summary>单位重量 kg/m（按 0.00617 d²规则）。</summary>
    public double UnitWeightKgPerM { get; set; }
}
