/*
 * Stores retaining walls as station intervals with a side, a type and dimensions. It answers which
 * wall covers a station and side, how many sides are walled, how much length is walled in a range
 * or overall, and which inputs are invalid or overlapping. The queries skip null and invalid
 * records, so FindProblems is the only place such records are reported. A record on both sides
 * counts twice in every length total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 一段挡墙设置（指定桩号区间、一侧或双侧）。
    /// </summary>
    public sealed class RetainingWallRecord
    {
        /// <summary>区间起点桩号（m）。</summary>
        public double FromStation { get; set; }

        /// <summary>区间终点桩号（m）。</summary>
        public double ToStation { get; set; }

        /// <summary>墙体侧向。</summary>
        public WallSide Side { get; set; }

        /// <summary>墙体类型。</summary>
        public WallType WallType { get; set; }

        /// <summary>墙顶宽（m）。</summary>
        public double TopWidth { get; set; } = 1.0;

        /// <summary>墙高（m）；≤0 表示自动（取边缘填挖高差）。</summary>
        public double Height { get; set; } = 0.0;

        /// <summary>基础埋深（m）。</summary>
        public double FoundationDepth { get; set; } = 0.5;

        /// <summary>墙体水平投影（m）。</summary>
        public double FoundationProjection { get; set; } = 0.0;

        /// <summary>墙体总宽：顶宽 + 水平投影。</summary>
        [JsonIgnore]
        public double WallWidth => Math.Max(0.0, TopWidth) + Math.Max(0.0, FoundationProjection);

        /// <summary>记录是否合法（区间折叠/顶宽非正视为无效）。</summary>
        [JsonIgnore]
        public bool IsValid => ToStation > FromStation + 1e-9 && TopWidth > 1e-9;

        /// <summary>
        /// 是否覆盖指定侧（<paramref name="sign"/>：正=左、负=右）。
        /// </summary>
        public bool CoversSide(int sign) =>
            Side == WallSide.Both || (int)Side == (sign < 0 ? -1 : 1);

        /// <summary>
        /// 是否覆盖指定桩号与侧向。
        /// 区间端点按闭区间处理，让小分段拼接时的里程对齐不会丢失中间桩列。
        /// </summary>
        public bool Covers(double station, int sign)
        {
            // A record that fails IsValid never covers anything. Side matching compares the enum's
            // underlying value with -1 for a negative sign and with 1 otherwise, so a sign of 0
            // counts as the positive side, and Both matches either side.
            if (!IsValid || !CoversSide(sign)) return false;
            const double tolerance = 1e-6;
            // Both ends are widened by 1e-6 m. So a wall 100–200 covers station 200.0000005, and
            // with an adjoining wall 200–300, station 200 is covered by both.
            return station >= FromStation - tolerance
                && station <= ToStation + tolerance;
        }

        /// <summary>墙体计算高度（记录高度优先，否则取边缘填挖高差的绝对值）。</summary>
        public double HeightAt(double edgeFillCutHeight)
            => Height > 1e-9 ? Height : Math.Abs(edgeFillCutHeight);

        /// <summary>与指定区间的桩号重叠长度（m）。</summary>
        public double Overlap(double from, double to)
        {
            // Unlike Covers, this uses no tolerance. It returns zero for an invalid record or for
            // an empty or reversed query; for example, a wall 100–200 and a query 150–300 overlap
            // by 50.
            if (!IsValid || to <= from) return 0.0;
            double start = Math.Max(from, FromStation);
            double end = Math.Min(to, ToStation);
            return end > start ? end - start : 0.0;
        }

        /// <summary>深拷贝。</summary>
        public RetainingWallRecord Clone() => new RetainingWallRecord
        {
            FromStation = FromStation,
            ToStation = ToStation,
            Side = Side,
            WallType = WallType,
            TopWidth = TopWidth,
            Height = Height,
            FoundationDepth = FoundationDepth,
            FoundationProjection = FoundationProjection,
        };

        /// <summary>用于 UI/MCP 摘要的一行描述。</summary>
        public string Describe() => string.Create(CultureInfo.InvariantCulture,
            $"{AlignmentMath.FormatStation(FromStation)}~{AlignmentMath.FormatStation(ToStation)}"
            + $"　{SideName(Side)}　{TypeName(WallType)}"
            + $"　顶宽 {TopWidth:0.##} m　墙高 {(Height > 1e-9 ? Height.ToString("0.##", CultureInfo.InvariantCulture) + " m" : "自动")}"
            + $"　基础深 {FoundationDepth:0.##} m");

        /// <summary>侧向中文名。</summary>
        public static string SideName(WallSide side) => side switch
        {
            WallSide.Left => "左侧",
            WallSide.Right => "右侧",
            _ => "双侧",
        };

        /// <summary>墙型中文名。</summary>
        public static string TypeName(WallType type) => type switch
        {
            WallType.Overhanging => "俯斜",
            WallType.Raking => "仰斜",
            _ => "垂直",
        };
    }

    /// <summary>
    /// 挡墙覆盖范围查询（纯逻辑，UI 无关）。
    /// </summary>
    public static class RetainingWalls
    {
        /// <summary>
        /// 第一个覆盖指定桩号与侧向的挡墙记录。
        /// 侧向参数语义同 <see cref="RetainingWallRecord.CoversSide"/>（正=左、负=右）。
        /// </summary>
        public static RetainingWallRecord Find(
            IEnumerable<RetainingWallRecord> walls,
            double station,
            int sign)
        {
            // Walls are tried in sequence order and the first covering one wins, so among
            // overlapping records the earlier one decides; null entries are skipped.
            if (walls is null) return null;
            foreach (var wall in walls)
            {
                if (wall is null) continue;
                if (wall.Covers(station, sign)) return wall;
            }
            return null;
        }

        /// <summary>
        /// 指定桩号在几侧有墙（0/1/2）。
        /// </summary>
        public static int CountSides(
            IEnumerable<RetainingWallRecord> walls, double station)
        {
            // Each side is looked up separately, so a single Both record makes the count 2.
            int count = 0;
            if (Find(walls, station, -1) is not null) count++;
            if (Find(walls, station, +1) is not null) count++;
            return count;
        }

        /// <summary>
        /// 指定区间内被挡墙覆盖的里程总长（单侧长度累计，双侧记录按 2 倍计）。
        /// </summary>
        public static double Coverage(
            IEnumerable<RetainingWallRecord> walls, double from, double to)
        {
            // Each valid record adds its overlap with [from, to], doubled for Both; a Both wall
            // 100–200 queried over 150–300 adds 100. Overlapping records on the same side are each
            // counted in full.
            double total = 0.0;
            if (walls is null) return total;
            foreach (var wall in walls)
            {
                if (wall is null || !wall.IsValid) continue;
                double overlap = wall.Overlap(from, to);
                if (overlap <= 0.0) continue;
                total += overlap * (wall.Side == WallSide.Both ? 2.0 : 1.0);
            }
            return total;
        }

        /// <summary>全部挡墙里程总长（左+右，双侧记录按 2 倍计）。</summary>
        public static double TotalLength(
            IEnumerable<RetainingWallRecord> walls)
        {
            // Sums each valid record's full interval without clipping, doubled for Both; for
            // example, a left wall 0–50 and a Both wall 100–130 give 110.
            double total = 0.0;
            if (walls is null) return total;
            foreach (var wall in walls)
            {
                if (wall is null || !wall.IsValid) continue;
                total += (wall.ToStation - wall.FromStation)
                    * (wall.Side == WallSide.Both ? 2.0 : 1.0);
            }
            return total;
        }

        /// <summary>
        /// 输入与重叠冲突检查：同侧区间相交时给出说明（UI 标红用）。
        /// </summary>
        public static List<string> FindProblems(
            IReadOnlyList<RetainingWallRecord> walls)
        {
            // Messages are numbered from 1 in list order. A null list gives an empty result, and
            // an empty result means nothing was found.
            var problems = new List<string>();
            if (walls is null) return problems;

            for (int i = 0; i < walls.Count; i++)
            {
                var wall = walls[i];
                if (wall is null)
                {
                    problems.Add($"挡墙 {i + 1}：空记录");
                    continue;
                }
                // Each bad field is reported on its own, so one record can produce several
                // messages. A zero Height is accepted, since HeightAt then takes the edge fill/cut
                // height.
                if (wall.ToStation <= wall.FromStation + 1e-9)
                {
                    problems.Add($"挡墙 {i + 1}：终点桩号必须大于起点桩号");
                }
                if (wall.TopWidth <= 1e-9)
                {
                    problems.Add($"挡墙 {i + 1}：墙顶宽必须大于 0");
                }
                if (wall.Height < -1e-9)
                {
                    problems.Add($"挡墙 {i + 1}：墙高不能为负");
                }
                if (wall.FoundationDepth < -1e-9)
                {
                    problems.Add($"挡墙 {i + 1}：基础深不能为负");
                }

                // Each pair is compared once, against earlier records only, and reported with the
                // earlier index first. Records that failed the checks above are still compared.
                for (int j = 0; j < i; j++)
                {
                    var other = walls[j];
                    if (other is null) continue;
                    // Both conflicts with every side, while Left and Right never conflict with
                    // each other.
                    bool sameSide = other.Side == WallSide.Both
                        || wall.Side == WallSide.Both
                        || other.Side == wall.Side;
                    if (!sameSide) continue;
                    // The overlap must exceed 1e-9, so walls that only touch end to start, such as
                    // 100–200 and 200–300, are not reported.
                    if (Math.Min(other.ToStation, wall.ToStation)
                        > Math.Max(other.FromStation, wall.FromStation) + 1e-9)
                    {
                        problems.Add($"挡墙 {j + 1} 与 {i + 1}："
                            + "同侧桩号区间重叠（长度会重复计入）");
                    }
                }
            }
            return problems;
        }
    }
}
