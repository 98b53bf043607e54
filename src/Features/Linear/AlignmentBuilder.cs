/*
 * Draws a horizontal road alignment into a drawing inside a caller's transaction. DrawAlignment
 * samples the alignment into stations. It builds an arc-bulged polyline from them, adds a circle
 * and a label at each curve's main points, and can add a fit spline. The handles of everything
 * except the polyline are returned so that Rebuild can later erase and redraw the whole set from a
 * stored record. All entities go onto three dedicated layers that EnsureLayer creates on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Takeoff;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using ADG = Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 平面线路 → CAD 图元：中线带圆弧凸度的多段线 + 曲线主点标记（ZH/HY/QZ/YH/HZ），可选显示样条。
/// 多段线按弦高容差采样，区间凸度由中点算出；容差与最大段长由米换算成图形单位。
/// </summary>
public static class AlignmentBuilder
{
    /// <summary>
    /// Centre-line polyline layer, created with color index 3; markers use index 1 and the spline
    /// uses index 4.
    /// </summary>
    public const string AlignmentLayer = "CADQTO-线路-平曲线";
    public const string MarkerLayer = "CADQTO-线路-主点";
    public const string SplineLayer = "CADQTO-线路-平曲线显示";

    /// <summary>在当前空间绘出中线 + 曲线主点标记。</summary>
    public static ObjectId DrawAlignment(Transaction tr, ADB.Database database, BlockTableRecord space,
        HorizontalAlignment alignment, double toleranceMeters, double maxSegmentMeters, bool wantSpline,
        out List<string> auxHandles)
    {
        auxHandles = new List<string>();
        // A missing argument returns a null id with an empty handle list, and nothing is drawn.
        if (tr == null || database == null || space == null || alignment == null) return ObjectId.Null;
        double metersPerUnit = TakeoffUnits.MetersPerUnit((int)database.Insunits);
        // Meter inputs are divided by meters-per-unit. Example: if one drawing unit is 0.001 m, a
        // 0.01 m tolerance becomes 10 units.
        double toleranceUnits = toleranceMeters / metersPerUnit;
        double maxSegmentUnits = maxSegmentMeters / metersPerUnit;
        var stations = alignment.SampleByTolerance(toleranceUnits, maxSegmentUnits, true);
        // At least two stations are needed to form one segment; otherwise nothing at all is drawn,
        // not even markers.
        if (stations.Count < 2) return ObjectId.Null;

        var polyline = new Polyline();
        polyline.SetDatabaseDefaults();
        polyline.Layer = EnsureLayer(tr, database, AlignmentLayer, 3);
        polyline.Elevation = 0;
        for (int i = 0; i < stations.Count; i++)
        {
            double bulge = 0;
            // The last vertex keeps bulge 0 because no segment follows it.
            if (i + 1 < stations.Count)
            {
                var current = stations[i];
                var next = stations[i + 1];
                // 凸度取区间中点采样线路上一点算出
                Pt2 mid = alignment.PointAt((current.Item1 + next.Item1) / 2);
                bulge = AlignmentMath.BulgeOf(current.Item2.Point, mid, next.Item2.Point);
            }
            polyline.AddVertexAt(i, new Point2d(stations[i].Item2.Point.X, stations[i].Item2.Point.Y), bulge, 0, 0);
        }
        space.AppendEntity(polyline);
        tr.AddNewlyCreatedDBObject(polyline, true);

        string markLayer = EnsureLayer(tr, database, MarkerLayer, 1);
        // Only curves with HasCurve get markers. Each gets five circle-and-text pairs, so every
        // such curve adds ten handles. Only the ZH and HZ labels carry a station.
        foreach (var curve in alignment.Curves)
        {
            if (!curve.HasCurve) continue;
            AddMarker(tr, space, curve.Zh, "ZH " + AlignmentMath.FormatStation(curve.StationZh), markLayer, auxHandles);
            AddMarker(tr, space, curve.Hy, "HY", markLayer, auxHandles);
            AddMarker(tr, space, curve.Qz, "QZ", markLayer, auxHandles);
            AddMarker(tr, space, curve.Yh, "YH", markLayer, auxHandles);
            AddMarker(tr, space, curve.Hz, "HZ " + AlignmentMath.FormatStation(curve.StationHz), markLayer, auxHandles);
        }

        // A cubic fit spline needs at least three fit points; the chord tolerance in drawing units
        // is also its fit tolerance.
        if (wantSpline && stations.Count >= 3)
        {
            var fitPoints = new ADG.Point3dCollection();
            foreach (var s in stations) fitPoints.Add(new ADG.Point3d(s.Item2.Point.X, s.Item2.Point.Y, 0));
            var spline = new Spline(fitPoints, false, ADG.KnotParameterizationEnum.Chord, 3, toleranceUnits);
            spline.SetDatabaseDefaults();
            spline.Layer = EnsureLayer(tr, database, SplineLayer, 4);
            space.AppendEntity(spline);
            tr.AddNewlyCreatedDBObject(spline, true);
            // The handle is read after the spline is appended to the space, because it is the
            // database that assigns it.
            auxHandles.Add(spline.Handle.ToString());
        }

        // The polyline id is returned separately from auxHandles, and Rebuild stores it as the
        // record's display handle.
        return polyline.ObjectId;
    }

    /// <summary>按登记里的参数重建平曲线：删掉旧图元（句柄登记的那一个 + 登记的附属图元），再画新的并回写句柄。</summary>
    public static bool Rebuild(Transaction tr, ADB.Database database, AlignmentRecord record, out string error)
    {
        error = null;
        if (record == null) { error = "参数为空"; return false; }
        // The record is checked before anything is erased, so an invalid record leaves the
        // existing entities in place.
        var alignment = record.BuildHorizontal(out string buildError);
        if (alignment == null) { error = "平曲线参数不成立：" + buildError; return false; }

        // The new entities are drawn into whichever space is current, not necessarily where the
        // old ones were.
        var space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        // 擦掉旧图元：登记里的主多段线句柄 + 登记的附属句柄（样条 / 标记圆 / 标记文字）
        EraseByHandle(tr, database, record.DisplayHandle);
        // A null handle list is treated as empty; handles that no longer resolve are skipped by
        // EraseByHandle.
        foreach (string handle in record.AuxHandles ?? new List<string>()) EraseByHandle(tr, database, handle);

        var id = DrawAlignment(tr, database, space, alignment, record.ChordTolerance, record.MaxSegment,
            record.WantSpline, out var aux);
        if (id.IsNull) { error = "没有生成任何图元"; return false; }
        // The record's handles are overwritten only after a successful draw.
        record.DisplayHandle = id.Handle.ToString();
        record.AuxHandles = aux;
        return true;
    }

    /// <summary>按句柄把图元删掉（已不存在就跳过）。事务内调用。</summary>
    public static bool EraseByHandle(Transaction tr, ADB.Database database, string handle)
    {
        if (tr == null || database == null || string.IsNullOrWhiteSpace(handle)) return false;
        // Handles are stored in the hexadecimal form that Handle.ToString produces, so they are
        // parsed as hex. Text that does not parse returns false.
        if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)) return false;
        // Passing false means an unknown handle is not created and gives a null id.
        ObjectId id = database.GetObjectId(false, new Handle(value), 0);
        if (id.IsNull || id.IsErased) return false;
        // Non-entity objects are left untouched and reported as false.
        if (tr.GetObject(id, OpenMode.ForWrite, false) is not Entity e) return false;
        e.Erase();
        return true;
    }

    private static void AddMarker(Transaction tr, BlockTableRecord space, Pt2 point, string text, string layer,
                                  List<string> auxHandles)
    {
        // Marker size (radius 0.5, text height 1.6, offset 0.8 up and right) is in drawing units
        // and is not scaled by the drawing's units.
        var circle = new Circle(new Point3d(point.X, point.Y, 0), Vector3d.ZAxis, 0.5);
        circle.SetDatabaseDefaults();
        circle.Layer = layer;
        space.AppendEntity(circle);
        tr.AddNewlyCreatedDBObject(circle, true);
        auxHandles.Add(circle.Handle.ToString());

        var dbText = new DBText
        {
            Position = new Point3d(point.X + 0.8, point.Y + 0.8, 0),
            Height = 1.6,
            TextString = text,
        };
        dbText.SetDatabaseDefaults();
        dbText.Layer = layer;
        space.AppendEntity(dbText);
        tr.AddNewlyCreatedDBObject(dbText, true);
        auxHandles.Add(dbText.Handle.ToString());
    }

    public static string EnsureLayer(Transaction tr, ADB.Database database, string name, short colorIndex)
    {
        var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        // The table is upgraded to write only when the layer is missing. An existing layer keeps
        // its own color, whatever colorIndex is passed.
        if (layers.Has(name)) return name;
        layers.UpgradeOpen();
        var layer = new LayerTableRecord
        {
            Name = name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
        };
        layers.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
        // The name is returned so callers can assign the layer in one expression.
        return name;
    }
}
