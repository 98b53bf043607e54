/*
 * Road earthwork along an alignment by the average-end-area method. Stations are laid every
 * interval over the part of the line that both the plan and the profile cover, with the curve
 * main points, the superelevation/widening key stations and the retaining-wall ends forced in. Each station is
 * sampled with RoadSectionSampler on a copy of the template (the extras' pavement, when it has a
 * thickness, replaces the template's), and neighbouring sections give the segment volumes of fill,
 * cut, ditch cut and pavement, plus the walled length. A section with ground missing under the
 * pavement is counted, since it is taken as neither fill nor cut.
 */
using System.Globalization;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>土方表的一行：本桩断面面积 + 上一桩到本桩的体积与累计。</summary>
public sealed class RoadEarthworkRow
{
    public double Station { get; set; }
    public double FillArea { get; set; }
    public double CutArea { get; set; }
    /// <summary>
    /// Volumes are for the segment from the previous station to this one, by average end area, so
    /// they stay 0 on the first row, which has no previous section.
    /// </summary>
    public double FillVolume { get; set; }
    public double CutVolume { get; set; }
    /// <summary>
    /// A running sum up to and including this row; the cumulative cut does not include the ditch
    /// cut.
    /// </summary>
    public double CumulativeFill { get; set; }
    public double CumulativeCut { get; set; }
    /// <summary>
    /// Set when the slope on either side of this section was truncated.
    /// </summary>
    public bool Truncated { get; set; }
    public double DitchCutArea { get; set; }
    public double DitchCutVolume { get; set; }
    /// <summary>
    /// Wall length covered between the previous station and this one, taken from
    /// RetainingWalls.Coverage; it stays 0 on the first row.
    /// </summary>
    public double WallSegmentLength { get; set; }
    public double PavementVolume { get; set; }
    /// <summary>
    /// Side widths and wall flags come from the section's sides, and fall back to 0 or false when a
    /// side is null.
    /// </summary>
    public double LeftWidth { get; set; }
    public double RightWidth { get; set; }
    public bool LeftWall { get; set; }
    public bool RightWall { get; set; }
}

/// <summary>全线路基土方结果。</summary>
public sealed class RoadEarthworkResult
{
    public double StartStation { get; set; }
    public double EndStation { get; set; }
    /// <summary>
    /// Clamped at zero, so a result that was never computed reports a length of 0.
    /// </summary>
    public double Length => Math.Max(0.0, EndStation - StartStation);
    public List<RoadSectionResult> Sections { get; } = new List<RoadSectionResult>();
    public List<RoadEarthworkRow> Rows { get; } = new List<RoadEarthworkRow>();
    public List<string> Warnings { get; } = new List<string>();
    /// <summary>
    /// Counts sections that have a point outside the ground data which is not on a slope, rather
    /// than counting the points themselves.
    /// </summary>
    public int MissingGroundSections { get; set; }
    public double TotalFill { get; set; }
    public double TotalCut { get; set; }
    public double TotalDitchCut { get; set; }
    public double TotalCutWithDitch => TotalCut + TotalDitchCut;
    public double TotalWallLength { get; set; }
    public double PavementVolume { get; set; }

    /// <summary>挖方（含边沟）− 填方：正为余方、负为缺方。</summary>
    public double NetBalance => TotalCutWithDitch - TotalFill;

    /// <summary>桩号显示换算（断链）；null 按连续桩号显示。</summary>
    internal StationConverter? Converter { get; set; }

    /// <summary>
    /// The converter is applied before formatting, so every text station, in both the summary and
    /// the CSV, uses the display chainage.
    /// </summary>
    internal string StationText(double station)
        => AlignmentMath.FormatStation(Converter is null ? station : Converter.ToDisplay(station));

    /// <summary>
    /// The ditch figures go on the fill/cut line, while the wall and pavement lines are added only
    /// when their totals exceed 1e-9.
    /// </summary>
    public string Summary()
    {
        var sb = new StringBuilder();
        sb.AppendFormat(CultureInfo.InvariantCulture, "路基土方 {0} ~ {1}，长 {2:0.###} m，断面 {3} 个",
            StationText(StartStation), StationText(EndStation), Length, Sections.Count);
        sb.AppendLine();
        sb.AppendFormat(CultureInfo.InvariantCulture, "填方 {0:0.###} m³　挖方 {1:0.###} m³", TotalFill, TotalCut);
        if (TotalDitchCut > 1e-9)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "　边沟挖方 {0:0.###} m³（挖方合计 {1:0.###} m³）", TotalDitchCut, TotalCutWithDitch);
        }
        // A zero balance is labelled as surplus. For example, cut 100, ditch 20 and fill 150 give
        // a NetBalance of −30, shown as "缺方 30".
        sb.AppendFormat(CultureInfo.InvariantCulture, "　{0} {1:0.###} m³", NetBalance >= 0 ? "余方" : "缺方", Math.Abs(NetBalance));
        if (TotalWallLength > 1e-9)
        {
            sb.AppendLine();
            sb.AppendFormat(CultureInfo.InvariantCulture, "挡墙长度 {0:0.###} m（双侧按两侧计）", TotalWallLength);
        }
        if (PavementVolume > 1e-9)
        {
            sb.AppendLine();
            sb.AppendFormat(CultureInfo.InvariantCulture, "路面结构层 {0:0.###} m³（已从填挖中扣除）", PavementVolume);
        }
        return sb.ToString();
    }
}

/// <summary>
/// 路基土方（平均断面法）：逐桩 <see cref="RoadSectionSampler"/> 取断面，相邻断面面积取平均乘桩距。
/// </summary>
public static class RoadEarthwork
{
    /// <summary>
    /// Samples each station in increasing order and pairs it with the previous section, so each
    /// row's volumes depend on the order that StationsOf returns.
    /// </summary>
    public static RoadEarthworkResult Run(
        RoadSectionTemplate template,
        HorizontalAlignment horizontal,
        VerticalAlignment vertical,
        Func<double, double, double> groundAt,
        double interval,
        StationConverter? converter = null,
        CrossSectionProfile? crossSections = null,
        RoadExtras? sectionExtras = null)
    {
        var result = new RoadEarthworkResult { Converter = converter };
        // Missing inputs return an empty result whose start and end stay 0, with only the warning
        // set.
        if (template is null || horizontal is null || vertical is null || groundAt is null)
        {
            result.Warnings.Add("缺少断面模板、平曲线、纵断面或地面，未计算");
            return result;
        }

        // 计算区间：平、纵都覆盖的那一段。
        double start = Math.Max(horizontal.StartStation, vertical.StartStation);
        // For example, a plan over 0–1000 and a profile over 100–800 give a range of 100–800.
        double end = Math.Min(horizontal.EndStation, vertical.EndStation);
        result.StartStation = start;
        // Clamped so that EndStation never falls below StartStation, even when the ranges do not
        // overlap.
        result.EndStation = Math.Max(start, end);
        if (end - start < 1e-6)
        {
            result.Warnings.Add("平曲线与纵断面没有共同的桩号区间，未计算");
            return result;
        }
        // Only a profile that ends before the plan is warned about; a profile that starts later
        // narrows the range silently.
        if (vertical.EndStation < horizontal.EndStation - 1e-6)
        {
            result.Warnings.Add($"纵断面止于 {result.StationText(vertical.EndStation)}，其后未计算");
        }

        // 模板在副本上改，调用方的模板不动。
        RoadSectionTemplate working = template.Clone();
        // A pavement with zero total thickness leaves the template's own layers in place.
        if (sectionExtras?.Pavement is not null && sectionExtras.Pavement.TotalThickness > 1e-9)
        {
            working.PavementLayers = sectionExtras.Pavement;
        }

        List<double> stations = StationsOf(start, end, interval, horizontal, crossSections, sectionExtras?.RetainingWalls);
        int truncated = 0;
        RoadSectionResult? previous = null;
        double cumulativeFill = 0, cumulativeCut = 0;
        foreach (double station in stations)
        {
            // Without a cross-section profile, every station uses the normal crown slope of the
            // working template.
            CrossSectionState state = crossSections is not null
                ? crossSections.At(station)
                : CrossSectionState.Normal(working.CrownSlope);
            double elevation = vertical.ElevationAt(station);
            RoadSectionResult section = RoadSectionSampler.Sample(working, station, elevation,
                offset => groundAt(station, offset), state, sectionExtras);
            result.Sections.Add(section);
            // The section is still added and used for volumes; it is only counted.
            if (section.Points.Exists(point => point.Outside && !point.OnSlope))
            {
                result.MissingGroundSections++;
            }
            // Counts sections, not sides, so a section truncated on both sides adds 1.
            bool sideTruncated = (section.Left?.Truncated ?? false) || (section.Right?.Truncated ?? false);
            if (sideTruncated) truncated++;

            var row = new RoadEarthworkRow
            {
                Station = station,
                FillArea = section.FillArea,
                CutArea = section.CutArea,
                DitchCutArea = section.DitchCutArea,
                Truncated = sideTruncated,
                LeftWidth = section.Left?.Width ?? 0,
                RightWidth = section.Right?.Width ?? 0,
                LeftWall = section.Left?.HasWall ?? false,
                RightWall = section.Right?.HasWall ?? false,
            };
            // The first station has no previous section, so its row keeps zero volumes and zero
            // wall length.
            if (previous is not null)
            {
                double length = station - previous.Station;
                // For example, fill areas of 10 and 14 m² with stations 20 m apart give
                // (10+14)/2×20 = 240 m³.
                row.FillVolume = (previous.FillArea + section.FillArea) / 2.0 * length;
                row.CutVolume = (previous.CutArea + section.CutArea) / 2.0 * length;
                row.DitchCutVolume = (previous.DitchCutArea + section.DitchCutArea) / 2.0 * length;
                // Each section's pavement area is its width times its thickness, and the two areas
                // are averaged over the segment length.
                row.PavementVolume = (previous.PavementWidth * previous.PavementThickness
                    + section.PavementWidth * section.PavementThickness) / 2.0 * length;
                row.WallSegmentLength = Linear.RetainingWalls.Coverage(sectionExtras?.RetainingWalls, previous.Station, station);
            }
            // Ditch cut and pavement volumes are summed only into the result totals, not into
            // these running sums.
            cumulativeFill += row.FillVolume;
            cumulativeCut += row.CutVolume;
            row.CumulativeFill = cumulativeFill;
            row.CumulativeCut = cumulativeCut;
            result.Rows.Add(row);

            result.TotalFill += row.FillVolume;
            result.TotalCut += row.CutVolume;
            result.TotalDitchCut += row.DitchCutVolume;
            result.PavementVolume += row.PavementVolume;
            result.TotalWallLength += row.WallSegmentLength;
            // Updated last, so the next station's volumes pair with this section.
            previous = section;
        }

        if (truncated > 0)
        {
            // Reports how many sections were truncated, together with the working template's slope
            // limit.
            result.Warnings.Add($"{truncated} 个断面的边坡放到 {working.MaxSlopeRun:0.##} m 仍未与地面相交（或地面数据中断），坡脚按截断处计");
        }
        return result;
    }

    /// <summary>
    /// 取样桩号：起点起每 <paramref name="interval"/> 一个（含终点），再并入平曲线主点（ZH/HY/QZ/YH/HZ）、
    /// 超高/加宽关键桩与挡墙起终点，排序并合并 1e-6 以内的重复。
    /// </summary>
    private static List<double> StationsOf(double start, double end, double interval, HorizontalAlignment horizontal,
        CrossSectionProfile? crossSections, List<RetainingWallRecord>? walls)
    {
        var stations = new List<double>();
        // A non-positive or near-zero interval falls back to 20 m.
        double step = interval > 1e-6 ? interval : 20.0;
        // The 1e-9 keeps exact multiples from being lost to rounding: start 0, end 100 and step 20
        // give a count of 5, so the stations are 0, 20, …, 100.
        int count = (int)Math.Floor((end - start) / step + 1e-9);
        for (int i = 0; i <= count; i++)
        {
            stations.Add(start + i * step);
        }
        // The end is always added, even when it duplicates the last step, which the merge below
        // removes. With an end of 110 the list gets 0…100 and then 110.
        stations.Add(end);
        foreach (AlignmentCurve curve in horizontal.Curves)
        {
            // Only entries that have a curve add their main points.
            if (!curve.HasCurve) continue;
            stations.AddRange(new[] { curve.StationZh, curve.StationHy, curve.StationQz, curve.StationYh, curve.StationHz });
        }
        if (crossSections is not null)
        {
            stations.AddRange(crossSections.KeyStations);
        }
        if (walls is not null)
        {
            foreach (RetainingWallRecord wall in walls)
            {
                if (wall is null || !wall.IsValid) continue;
                stations.Add(wall.FromStation);
                stations.Add(wall.ToStation);
            }
        }
        stations.Sort();
        var kept = new List<double>();
        foreach (double station in stations)
        {
            // NaN and points more than 1e-6 outside the range are dropped, while points just
            // outside are clamped onto start or end.
            if (double.IsNaN(station) || station < start - 1e-6 || station > end + 1e-6) continue;
            double clamped = Math.Max(start, Math.Min(end, station));
            // After sorting, comparing with the last kept value is enough to merge every cluster
            // of stations closer than 1e-6.
            if (kept.Count > 0 && clamped - kept[kept.Count - 1] < 1e-6) continue;
            kept.Add(clamped);
        }
        return kept;
    }

    /// <summary>土方表 CSV：每桩一行，末行合计。</summary>
    public static string BuildCsv(RoadEarthworkResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("桩号,填方面积,挖方面积,填方体积,挖方体积,累计填方,累计挖方,边沟挖方面积,边沟挖方体积,结构层体积,挡墙长度,左宽,右宽,备注");
        // A null result still yields the header line alone.
        if (result is null)
        {
            return sb.ToString();
        }
        foreach (RoadEarthworkRow row in result.Rows)
        {
            // Null entries are filtered out, so the note is empty when the row has no flags.
            string note = string.Join(" ", new[]
            {
                row.Truncated ? "边坡截断" : null,
                row.LeftWall ? "左墙" : null,
                row.RightWall ? "右墙" : null,
            }.Where(text => text is not null));
            sb.AppendLine(string.Join(",",
                result.StationText(row.Station),
                F(row.FillArea), F(row.CutArea), F(row.FillVolume), F(row.CutVolume),
                F(row.CumulativeFill), F(row.CumulativeCut),
                F(row.DitchCutArea), F(row.DitchCutVolume), F(row.PavementVolume), F(row.WallSegmentLength),
                F(row.LeftWidth), F(row.RightWidth), note));
        }
        // The totals row leaves the area, cumulative and width columns blank and puts the signed
        // balance in the note column.
        sb.AppendLine(string.Join(",",
            "合计", "", "", F(result.TotalFill), F(result.TotalCut), "", "",
            "", F(result.TotalDitchCut), F(result.PavementVolume), F(result.TotalWallLength), "", "",
            (result.NetBalance >= 0 ? "余方 " : "缺方 ") + F(Math.Abs(result.NetBalance))));
        return sb.ToString();
    }

    /// <summary>
    /// Up to three decimals with the invariant culture, so the decimal point is always "." and
    /// never clashes with the comma separator.
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
