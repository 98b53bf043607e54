/*
 * Builds CSV text for the road alignment tables: curve elements per PI, equally spaced station
 * coordinates, vertical curve elements, equally spaced elevations, and superelevation and
 * widening. Every builder writes its header row first and returns only that header when its main
 * input is null. Stations pass through a StationConverter before AlignmentMath.FormatStation
 * formats them, and the converter defaults to StationConverter.Identity. Numbers go through
 * Number, so the text is the same under any culture. BuildAll runs each builder for the inputs it
 * is given and pairs each result with its table name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 路线表格 CSV 文本生成器：直曲表 / 逐桩坐标表 / 竖曲线要素表 /
    /// 逐桩高程表 / 超高加宽表。均为纯函数。
    /// </summary>
    public static class AlignmentTables
    {
        /// <summary>直曲表 CSV。交点为直线型交点（<see cref="AlignmentCurve.HasCurve"/> 为 false）时曲线要素列留空。</summary>
        public static string BuildDirectCurveCsv(HorizontalAlignment alignment, StationConverter converter = null)
        {
            // A null converter uses the identity mapping, so the displayed stations are the raw
            // ones.
            if (converter is null) converter = StationConverter.Identity;
            var sb = new StringBuilder();
            sb.AppendLine("交点号,交点桩号,交点X,交点Y,转角(度),转向,半径R,缓和曲线Ls,切线长T,曲线长L,外距E,切曲差J,ZH桩号,HY桩号,QZ桩号,YH桩号,HZ桩号");
            if (alignment is null) return sb.ToString();
            foreach (var curve in alignment.Curves)
            {
                // A PI without a curve still gets a row: its coordinates and turn angle, the
                // straight-through marker, zeros for R, Ls, T, L, E and J, and empty cells for the
                // five key stations, so every row has the same 17 columns.
                if (!curve.HasCurve)
                {
                    sb.AppendLine(string.Join(",",
                        "JD" + curve.Index,
                        AlignmentMath.FormatStation(converter.ToDisplay(curve.PiStation)),
                        Number(curve.Pi.X, 3),
                        Number(curve.Pi.Y, 3),
                        Number(AlignmentMath.RadToDeg(Math.Abs(curve.TurnAngle)), 4),
                        "直行",
                        "0", "0", "0", "0", "0", "0", "", "", "", "", ""));
                    continue;
                }
                sb.AppendLine(string.Join(",",
                    "JD" + curve.Index,
                    AlignmentMath.FormatStation(converter.ToDisplay(curve.PiStation)),
                    Number(curve.Pi.X, 3),
                    Number(curve.Pi.Y, 3),
                    Number(AlignmentMath.RadToDeg(Math.Abs(curve.TurnAngle)), 4),
                    curve.TurnAngle > 0 ? "右" : "左",
                    Number(curve.Radius, 3),
                    Number(curve.SpiralLength, 3),
                    Number(curve.Tangent, 3),
                    Number(curve.CurveLength, 3),
                    Number(curve.External, 3),
                    Number(curve.Shortfall, 3),
                    AlignmentMath.FormatStation(converter.ToDisplay(curve.StationZh)),
                    AlignmentMath.FormatStation(converter.ToDisplay(curve.StationHy)),
                    AlignmentMath.FormatStation(converter.ToDisplay(curve.StationQz)),
                    AlignmentMath.FormatStation(converter.ToDisplay(curve.StationYh)),
                    AlignmentMath.FormatStation(converter.ToDisplay(curve.StationHz))));
            }
            return sb.ToString();
        }

        /// <summary>逐桩坐标表 CSV。方位角为该桩号处平面曲线方向（度制），半径：直线段 ∞。</summary>
        public static string BuildStationCsv(HorizontalAlignment alignment, double interval, StationConverter converter = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("桩号,X,Y,方位角(度),半径(m)");
            if (alignment is null) return sb.ToString();
            if (converter is null) converter = StationConverter.Identity;
            // An interval at or below 1e-6 falls back to a 20 m spacing. The same default is used
            // by the elevation and cross-section tables.
            var step = interval <= 1e-6 ? 20.0 : interval;
            foreach (var (station, point) in alignment.Sample(step, true))
            {
                sb.AppendLine(string.Join(",",
                    AlignmentMath.FormatStation(converter.ToDisplay(station)),
                    Number(point.Point.X, 3),
                    Number(point.Point.Y, 3),
                    Number(AlignmentMath.RadToDeg(point.Azimuth), 4),
                    double.IsInfinity(point.Radius) ? "∞" : Number(point.Radius, 3)));
            }
            return sb.ToString();
        }

        /// <summary>竖曲线要素表 CSV（凸/凹变坡点要素）。</summary>
        public static string BuildVerticalCsv(VerticalAlignment profile, StationConverter converter = null)
        {
            if (converter is null) converter = StationConverter.Identity;
            var sb = new StringBuilder();
            sb.AppendLine("变坡点号,桩号,高程,前坡(%),后坡(%),坡度差(%),竖曲线类型,R,T,L,E,竖曲线起点,竖曲线终点");
            if (profile is null) return sb.ToString();
            foreach (var v in profile.Curves)
            {
                // Grades are stored as ratios and written as percent: 0.025 becomes 2.5. The curve
                // start and end cells stay empty for a vertical PI with no curve.
                sb.AppendLine(string.Join(",",
                    v.Index.ToString(CultureInfo.InvariantCulture),
                    AlignmentMath.FormatStation(converter.ToDisplay(v.Station)),
                    Number(v.Elevation, 3),
                    Number(v.GradeIn * 100.0, 4),
                    Number(v.GradeOut * 100.0, 4),
                    Number(v.GradeChange * 100.0, 4),
                    v.Kind,
                    Number(v.Radius, 3),
                    Number(v.Tangent, 3),
                    Number(v.Length, 3),
                    Number(v.External, 4),
                    v.HasCurve ? AlignmentMath.FormatStation(converter.ToDisplay(v.StationStart)) : "",
                    v.HasCurve ? AlignmentMath.FormatStation(converter.ToDisplay(v.StationEnd)) : ""));
            }
            return sb.ToString();
        }

        /// <summary>逐桩高程表 CSV（等距采样）。</summary>
        public static string BuildElevationCsv(VerticalAlignment profile, double interval, StationConverter converter = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("桩号,高程(m),坡度(%),所在竖曲线");
            if (profile is null) return sb.ToString();
            if (converter is null) converter = StationConverter.Identity;
            var step = interval <= 1e-6 ? 20.0 : interval;
            foreach (var (station, elevation) in profile.Sample(step, true))
            {
                // The first vertical curve whose start-to-end range contains the station is used,
                // and both ends count as inside. A station that sits exactly where one curve ends
                // and the next begins is therefore labelled with the earlier curve in list order.
                var inCurve = profile.Curves.FirstOrDefault(item =>
                    item.HasCurve && station >= item.StationStart && station <= item.StationEnd);
                sb.AppendLine(string.Join(",",
                    AlignmentMath.FormatStation(converter.ToDisplay(station)),
                    Number(elevation, 3),
                    Number(profile.GradeAt(station) * 100.0, 4),
                    inCurve is null ? "" : inCurve.Index + " " + inCurve.Kind));
            }
            return sb.ToString();
        }

        /// <summary>一键导出的套件（含超高加宽表）。</summary>
        public static List<(string kind, string text)> BuildAll(
            HorizontalAlignment horizontal,
            VerticalAlignment vertical,
            double interval,
            StationConverter converter = null,
            CrossSectionProfile crossSections = null)
        {
            // A table is added only when its input is present. The cross-section table also needs
            // the horizontal alignment and crossSections.HasAny. A null converter is passed on
            // unchanged, and each builder then uses the identity mapping.
            var list = new List<(string, string)>();
            if (horizontal is not null)
            {
                list.Add(("直曲表", BuildDirectCurveCsv(horizontal, converter)));
                list.Add(("逐桩坐标表", BuildStationCsv(horizontal, interval, converter)));
            }
            if (vertical is not null)
            {
                list.Add(("竖曲线要素表", BuildVerticalCsv(vertical, converter)));
                list.Add(("逐桩高程表", BuildElevationCsv(vertical, interval, converter)));
            }
            if (crossSections is not null && crossSections.HasAny && horizontal is not null)
            {
                list.Add(("超高加宽表", BuildCrossSectionCsv(horizontal, crossSections, interval, converter)));
            }
            return list;
        }

        /// <summary>超高加宽表（等距桩号与 ZH/HY/QZ/YH/HZ、关键桩号一并采样）。</summary>
        public static string BuildCrossSectionCsv(
            HorizontalAlignment horizontal,
            CrossSectionProfile crossSections,
            double interval,
            StationConverter converter = null)
        {
            if (converter is null) converter = StationConverter.Identity;
            var sb = new StringBuilder();
            sb.AppendLine("桩号,左横坡%,右横坡%,左加宽m,右加宽m,说明");
            if (horizontal is null || crossSections is null) return sb.ToString();
            var step = interval <= 1e-6 ? 20.0 : interval;
            var stations = new List<double>();
            // Equally spaced stations stop just short of the end. The end station is then added
            // explicitly, so the last row is always the true end. Example: start 0, end 250, step
            // 20 gives 0, 20, …, 240 and then 250.
            for (double s = horizontal.StartStation; s < horizontal.EndStation - 1e-9; s += step)
                stations.Add(s);
            stations.Add(horizontal.EndStation);
            // The five key stations of each curved PI and the extra key stations from
            // crossSections are mixed in with the spaced ones, so the changes at curve points show
            // up in the table. The list may contain duplicates at this point.
            foreach (var curve in horizontal.Curves)
            {
                if (!curve.HasCurve) continue;
                stations.Add(curve.StationZh);
                stations.Add(curve.StationHy);
                stations.Add(curve.StationQz);
                stations.Add(curve.StationYh);
                stations.Add(curve.StationHz);
            }
            foreach (var k in crossSections.KeyStations) stations.Add(k);
            // Sorting puts the stations in ascending order, which the merge below needs, because
            // it only compares each station with the last merged one.
            stations.Sort();
            var results = new List<(double station, CrossSectionState state, string note)>();
            foreach (var station in stations)
            {
                // Key stations that lie more than 1e-6 outside the alignment's station range are
                // dropped.
                if (station < horizontal.StartStation - 1e-6 || station > horizontal.EndStation + 1e-6) continue;
                var state = crossSections.At(station);
                var note = NoteOf(horizontal, station);
                results.Add((station, state, note));
            }
            var merged = new List<(double station, CrossSectionState state, string note)>();
            foreach (var item in results)
            {
                // Stations within 1e-4 of the previous merged row become one row. That row keeps
                // the first station value, takes the later state, and appends the later note
                // unless the combined text already contains it. Example: a spaced station at 100.0
                // and ZH of JD3 at 100.00005 produce a single row at 100.0 with the note "JD3 ZH".
                if (merged.Count > 0 && Math.Abs(item.station - merged[merged.Count - 1].station) < 1e-4)
                {
                    var last = merged[merged.Count - 1];
                    var combined = last.note;
                    if (!string.IsNullOrEmpty(item.note))
                    {
                        if (string.IsNullOrEmpty(combined) || !combined.Contains(item.note))
                        {
                            combined = string.IsNullOrEmpty(combined) ? item.note : combined + " " + item.note;
                        }
                    }
                    merged[merged.Count - 1] = (last.station, item.state, combined);
                }
                else
                {
                    merged.Add(item);
                }
            }
            foreach (var item in merged)
            {
                sb.AppendLine(string.Join(",",
                    AlignmentMath.FormatStation(converter.ToDisplay(item.station)),
                    Number(item.state.Slope.Left * 100.0, 3),
                    Number(item.state.Slope.Right * 100.0, 3),
                    Number(item.state.WidenLeft, 3),
                    Number(item.state.WidenRight, 3),
                    item.note));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the label of the first curve point, in curve order, within 1e-4 of the station.
        /// It returns an empty string when no key station matches, so spaced stations get a blank
        /// note.
        /// </summary>
        private static string NoteOf(HorizontalAlignment horizontal, double station)
        {
            foreach (var curve in horizontal.Curves)
            {
                if (!curve.HasCurve) continue;
                if (Math.Abs(station - curve.StationZh) < 1e-4) return $"JD{curve.Index} ZH";
                if (Math.Abs(station - curve.StationHy) < 1e-4) return $"JD{curve.Index} HY";
                if (Math.Abs(station - curve.StationQz) < 1e-4) return $"JD{curve.Index} QZ";
                if (Math.Abs(station - curve.StationYh) < 1e-4) return $"JD{curve.Index} YH";
                if (Math.Abs(station - curve.StationHz) < 1e-4) return $"JD{curve.Index} HZ";
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes up to the given number of decimals, drops trailing zeros, and always uses a dot
        /// as the separator, so the CSV columns are not broken by the culture's decimal comma.
        /// Example with 3 digits: 12.5 gives "12.5" and 3.0 gives "3".
        /// </summary>
        private static string Number(double value, int digits)
        {
            return value.ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        }
    }
}
