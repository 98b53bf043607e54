/*
 * Reads ground elevation at road coordinates. A station and offset are first converted to plan
 * coordinates along the horizontal alignment, and the triangulated surface is then queried at that
 * point. GroundModel keeps the surface, the alignment and the station converter for its whole
 * lifetime, and every station-based query goes through WorldOf and then the surface lookup.
 * MeasureCoverage probes rows of offsets along the whole alignment and adds them up in
 * GroundCoverage.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using CadQuantityTakeoffToolbox.Features.Civil;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>沿线位探查地面网覆盖情况的结果。</summary>
    public sealed class GroundCoverage
    {
        public int Probes { get; set; }
        public int Hits { get; set; }
        public double Span { get; set; }
        public double StationStart { get; set; }
        public double StationEnd { get; set; }
        /// <summary>
        /// Rate is 0 when nothing was probed, which avoids dividing by zero; Misses is derived from
        /// the two counts.
        /// </summary>
        public double Rate => Probes <= 0 ? 0d : (double)Hits / Probes;
        public int Misses => Probes - Hits;

        public string Describe() => string.Format(CultureInfo.InvariantCulture,
            "覆盖 {0}/{1} 探针（{2:0.#}%），里程 {3:0.###}~{4:0.###}，探查半宽 {5:0.##} m",
            Hits, Probes, Rate * 100d, StationStart, StationEnd, Span);
    }

    /// <summary>
    /// 地面模型——把地面网与平面线位接起来：只用 <see cref="TinSurface"/> 与
    /// <see cref="HorizontalAlignment"/>，不碰 AutoCAD 数据库。
    /// (桩号,偏距) 先反算到平面坐标再在地面网上取标高；覆盖不到时返回 NaN。
    /// </summary>
    public sealed class GroundModel
    {
        private readonly TinSurface _tin;
        private readonly HorizontalAlignment _horizontal;
        private readonly StationConverter _converter;

        public GroundModel(TinSurface tin, HorizontalAlignment horizontal, StationConverter? converter = null, string? terrainId = null)
        {
            _tin = tin ?? throw new ArgumentNullException(nameof(tin));
            _horizontal = horizontal ?? throw new ArgumentNullException(nameof(horizontal));
            // Without a converter the identity converter is used; a null terrain id becomes empty,
            // so Describe shows the surface name instead.
            _converter = converter ?? StationConverter.Identity;
            TerrainId = terrainId ?? string.Empty;
        }

        /// <summary>把已建好的地面网与线位包装起来。</summary>
        public static GroundModel FromTin(TinSurface tin, HorizontalAlignment horizontal, StationConverter? converter = null, string? terrainId = null)
            => new GroundModel(tin, horizontal, converter, terrainId);

        public TinSurface Tin => _tin;
        public HorizontalAlignment Horizontal => _horizontal;
        public StationConverter Converter => _converter;
        public string TerrainId { get; }
        public string Name => _tin.Name;

        /// <summary>(桩号,偏距) 处的地面标高；覆盖不到返回 NaN。</summary>
        public double At(double station, double offset)
        {
            var w = WorldOf(station, offset);
            return _tin.ZAt(w.X, w.Y);
        }

        /// <summary>(桩号,偏距) 是否落在地面网范围内。</summary>
        public bool Contains(double station, double offset) => !double.IsNaN(At(station, offset));

        /// <summary>平面坐标处的标高；域外返回 NaN。</summary>
        public double AtWorld(double x, double y) => _tin.ZAt(x, y);

        /// <summary>(桩号,偏距) 的平面坐标（走 StationOffset.Forward）。</summary>
        public Pt2 WorldOf(double station, double offset)
            => StationOffset.Forward(_horizontal, null, station, offset, _converter).Point;

        /// <summary>
        /// 量覆盖率：沿线位每隔 <paramref name="interval"/> 取一排探针（中心、±span 及其一半），看多少探针落在地面范围内。
        /// </summary>
        public GroundCoverage MeasureCoverage(double interval = 20d, double span = 20d)
        {
            var report = new GroundCoverage { StationStart = _horizontal.StartStation, StationEnd = _horizontal.EndStation, Span = span };
            // A zero, negative or tiny interval falls back to 20 m, so the loop always advances.
            double step = interval <= 1e-6 ? 20d : interval;
            // Each station gets five offsets: with a span of 20 they are -20, -10, 0, 10 and 20 m,
            // and with a span of 0 all five land on the centreline and are still counted
            // separately.
            var offsets = new[] { -span, -span * 0.5, 0d, span * 0.5, span };
            void Probe(double station)
            {
                foreach (var o in offsets)
                {
                    report.Probes++;
                    if (!double.IsNaN(At(station, o))) report.Hits++;
                }
            }
            // The loop stops just short of the end station and the end is probed once afterwards,
            // so the last row is never doubled: stations 0 to 50 at an interval of 20 probe 0, 20,
            // 40 and 50, giving 20 probes. If the end lies before the start, only the end row is
            // probed.
            for (double s = _horizontal.StartStation; s < _horizontal.EndStation - 1e-9; s += step) Probe(s);
            Probe(_horizontal.EndStation);
            return report;
        }

        /// <summary>一句日志文案。</summary>
        public string Describe() => string.Format(CultureInfo.InvariantCulture,
            "地面模型 {0}（{1} 面 / {2} 点，高程 {3:0.###}~{4:0.###} m）",
            string.IsNullOrEmpty(TerrainId) ? _tin.Name : TerrainId, _tin.Stats.TriangleCount, _tin.Stats.VertexCount, _tin.Stats.MinZ, _tin.Stats.MaxZ);
    }
}
