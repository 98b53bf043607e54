/*
 * Holds a route's design data as a settable object model and turns it into computed objects. Null
 * Curves or Profile lists are treated as empty. Horizontal and vertical alignments, the station
 * converter, cross sections and road extras are all built from the stored lists and scalars, with
 * the same StartStation and TailLength passed to both alignments. Clone depends on
 * AlignmentRecordCodec round-tripping the whole record.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 平面交点：坐标、圆曲线半径、缓和曲线长度。
    /// </summary>
    public sealed class AlignmentPiRecord
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Radius { get; set; }

        public double Spiral { get; set; }
    }

    /// <summary>
    /// 纵断面变坡点：桩号、高程、竖曲线半径。
    /// </summary>
    public sealed class VerticalPiRecord
    {
        public double Station { get; set; }

        public double Elevation { get; set; }

        public double Radius { get; set; }
    }

    /// <summary>
    /// 一条线路的全部设计数据（平面、纵断面、断链、超高、加宽、边沟、挡墙、路面）。
    /// </summary>
    public sealed class AlignmentRecord
    {
        /// <summary>
        /// The Version default below is the literal 1, not this constant, so both must be changed
        /// together.
        /// </summary>
        public const int CurrentVersion = 1;

        public int Version { get; set; } = 1;

        public string Id { get; set; } = "main";

        public string Name { get; set; } = "主线";

        public double StartStation { get; set; }

        public double StartX { get; set; }

        public double StartY { get; set; }

        public double StartAzimuth { get; set; }

        public double TailLength { get; set; }

        public List<AlignmentPiRecord> Curves { get; set; } = new List<AlignmentPiRecord>();

        public double ProfileStartElevation { get; set; } = 100d;

        public List<VerticalPiRecord> Profile { get; set; } = new List<VerticalPiRecord>();

        public List<StationBreakRecord> Breaks { get; set; } = new List<StationBreakRecord>();

        public List<SuperElevationRecord> SuperElevations { get; set; } = new List<SuperElevationRecord>();

        public List<WideningRecord> Widenings { get; set; } = new List<WideningRecord>();

        /// <summary>
        /// Ditch and SetDitch both work only through this list, and the JsonIgnore on Ditch keeps
        /// it from being stored separately.
        /// </summary>
        public List<RoadDitch> Ditches { get; set; } = new List<RoadDitch>();

        /// <summary>
        /// 第一条边沟；没有时为 null。
        /// </summary>
        [JsonIgnore]
        public RoadDitch Ditch => Ditches == null || Ditches.Count <= 0 ? null : Ditches[0];

        public List<RetainingWallRecord> RetainingWalls { get; set; } = new List<RetainingWallRecord>();

        public PavementStructure Pavement { get; set; } = new PavementStructure();

        public double ChordTolerance { get; set; } = 0.001;

        public double MaxSegment { get; set; } = 20d;

        public bool WantSpline { get; set; }

        public string DisplayHandle { get; set; } = string.Empty;

        public List<string> AuxHandles { get; set; } = new List<string>();

        /// <summary>
        /// 用一条边沟替换全部边沟；传 null 则清空。
        /// </summary>
        public void SetDitch(RoadDitch ditch)
        {
            // A null list is replaced, so SetDitch works even on a record whose Ditches was set to
            // null; passing null leaves an empty list.
            if (Ditches == null)
            {
                Ditches = new List<RoadDitch>();
            }

            Ditches.Clear();
            if (ditch != null)
            {
                Ditches.Add(ditch);
            }
        }

        public HorizontalAlignment BuildHorizontal(out string error)
        {
            error = null;
            var pis = new List<AlignmentPi>();
            // Each stored curve becomes an AlignmentPi in list order; error comes only from
            // HorizontalAlignment.FromPi.
            foreach (AlignmentPiRecord curve in Curves ?? new List<AlignmentPiRecord>())
            {
                pis.Add(new AlignmentPi(new Pt2(curve.X, curve.Y), curve.Radius, curve.Spiral));
            }

            return HorizontalAlignment.FromPi(StartStation, new Pt2(StartX, StartY), StartAzimuth, pis, TailLength, out error);
        }

        /// <summary>
        /// 没有变坡点时，在起点后 1000 米补一个同高程的点。
        /// </summary>
        public VerticalAlignment BuildVertical(out string error)
        {
            error = null;
            var pis = new List<VerticalPi>();
            foreach (VerticalPiRecord point in Profile ?? new List<VerticalPiRecord>())
            {
                pis.Add(new VerticalPi(point.Station, point.Elevation, point.Radius));
            }

            // Example: StartStation 0 and ProfileStartElevation 100 with no profile give one point
            // at station 1000 and elevation 100, a level grade.
            if (pis.Count == 0)
            {
                pis.Add(new VerticalPi(StartStation + 1000d, ProfileStartElevation, 0d));
            }

            return VerticalAlignment.FromPi(StartStation, ProfileStartElevation, pis, TailLength, out error);
        }

        /// <summary>
        /// The alignments already count from StartStation, so the converter starts at 0.
        /// </summary>
        public StationConverter CreateConverter() => StationConverter.Create(0, Breaks);

        /// <summary>
        /// Superelevation and widening come from this record, while crown slope and half width are
        /// supplied by the caller.
        /// </summary>
        public CrossSectionProfile BuildCrossSections(HorizontalAlignment alignment, double crownSlope, double halfWidth) =>
            CrossSectionProfile.Build(alignment, crownSlope, halfWidth, SuperElevations, Widenings);

        /// <summary>
        /// The RetainingWalls list is handed over as the same instance, so changes through the
        /// RoadExtras are seen in this record.
        /// </summary>
        public RoadExtras BuildRoadExtras() =>
            new RoadExtras
            {
                Ditch = Ditch,
                RetainingWalls = RetainingWalls,
                Pavement = Pavement,
            };

        /// <summary>
        /// 经 JSON 往返做深拷贝；失败返回 null。
        /// </summary>
        public AlignmentRecord Clone()
        {
            // Round-trips through JSON, so only what the codec serialises is copied; the Ditch
            // shortcut is rebuilt from Ditches.
            if (!AlignmentRecordCodec.TryFromJson(AlignmentRecordCodec.ToJson(this), out AlignmentRecord copy, out _))
            {
                return null;
            }

            return copy;
        }
    }
}
