/*
 * Writes a DrawingSheet (the CAD-free drawing form of profile and section sheets) into the
 * drawing's current space inside the caller's transaction: lines, polylines, texts and filled
 * triangles (2D solids), each on the sheet layer with the given prefix, which is created when the
 * drawing lacks it. Sheet millimetres become drawing units through the scale factor, placed at the
 * origin. Primitives that carry no geometry (too few points, zero length or area, empty text) are
 * skipped and counted; nothing is committed here, so the caller commits or drops the whole sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>写图结果：成功与否、图元数、用到的图层、跳过的退化图元与图面范围（图纸毫米）。</summary>
    public sealed class DrawingWriteResult
    {
        public bool Ok { get; set; }

        public string Error { get; set; }

        public int EntityCount { get; set; }

        public List<string> Layers { get; } = new List<string>();

        public int Skipped { get; set; }

        /// <summary>
        /// Bounds start inverted, at MaxValue and MinValue, so the first Extend call sets all four.
        /// They are in sheet millimetres, because Extend receives the points before Map is applied.
        /// </summary>
        public double MinX { get; set; } = double.MaxValue;

        public double MinY { get; set; } = double.MaxValue;

        public double MaxX { get; set; } = double.MinValue;

        public double MaxY { get; set; } = double.MinValue;

        public string DescribeBounds()
        {
            // Min above max means Extend was never called, for example when every primitive was
            // skipped.
            if (MinX > MaxX || MinY > MaxY)
            {
                return "（空）";
            }
            return string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}) ~ ({2:0.#}, {3:0.#})", MinX, MinY, MaxX, MaxY);
        }

        /// <summary>
        /// Each call only widens the box, so a point already inside it leaves it unchanged.
        /// </summary>
        internal void Extend(Pt2 point)
        {
            MinX = Math.Min(MinX, point.X);
            MinY = Math.Min(MinY, point.Y);
            MaxX = Math.Max(MaxX, point.X);
            MaxY = Math.Max(MaxY, point.Y);
        }
    }

    /// <summary>把 <see cref="DrawingSheet"/> 写进当前空间（调用方提交事务）。</summary>
    public static class DrawingWriter
    {
        /// <param name="origin">图面左下角在图形中的位置（图形单位）。</param>
        /// <param name="scale">每图纸毫米对应的图形单位。</param>
        /// <param name="layerPrefix">图层名前缀（如 "CADQTO-"）。</param>
        public static DrawingWriteResult Write(Transaction transaction, Database database, DrawingSheet sheet,
            Pt2 origin, double scale, string layerPrefix)
        {
            var result = new DrawingWriteResult();
            if (transaction == null || database == null || sheet == null)
            {
                result.Error = "没有图纸或图面";
                return result;
            }
            // The negated test also rejects NaN, since every comparison with NaN is false; zero
            // and negative scales fail too.
            if (!(scale > 0) || double.IsInfinity(scale))
            {
                result.Error = "出图比例必须是正数：" + scale.ToString(CultureInfo.InvariantCulture);
                return result;
            }

            // The current space is opened for write because entities are appended to it. The layer
            // table is opened only for read and is upgraded further down, the first time a layer
            // has to be created.
            var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
            var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            // The map scales first and then offsets. For example, origin (1000, 500) with scale
            // 0.5 sends sheet point (20, 40) to (1010, 520, 0).
            Point3d Map(Pt2 p) => new Point3d(origin.X + p.X * scale, origin.Y + p.Y * scale, 0);

            foreach (DrawPrimitive primitive in sheet.Primitives)
            {
                Entity entity = Build(primitive, Map, scale);
                if (entity == null)
                {
                    result.Skipped++;
                    continue;
                }
                // A null or empty primitive layer becomes "0" before the prefix is added, so
                // prefix "CADQTO-" gives "CADQTO-0".
                string layer = (layerPrefix ?? string.Empty) + (string.IsNullOrEmpty(primitive.Layer) ? "0" : primitive.Layer);
                if (!layers.Has(layer))
                {
                    if (!layers.IsWriteEnabled) layers.UpgradeOpen();
                    var record = new LayerTableRecord { Name = layer };
                    layers.Add(record);
                    // Registering the record ties it to the caller's transaction, so a dropped
                    // transaction drops the new layer too.
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
                // Layers lists each name once, in the order of first use.
                if (!result.Layers.Contains(layer)) result.Layers.Add(layer);
                entity.Layer = layer;
                space.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                result.EntityCount++;
                // This point is reached only for built entities, and each of them needed at least
                // one point, so Points is not null here.
                foreach (Pt2 point in primitive.Points) result.Extend(point);
            }

            // Ok is true even when every primitive was skipped; EntityCount is then 0.
            result.Ok = true;
            return result;
        }

        /// <summary>一个图元对应的 CAD 实体；退化的返回 null。</summary>
        private static Entity Build(DrawPrimitive primitive, Func<Pt2, Point3d> map, double scale)
        {
            // A null point list is treated as empty, so every kind fails its own point-count check
            // and returns null.
            List<Pt2> points = primitive.Points ?? new List<Pt2>();
            switch (primitive.Kind)
            {
                case PrimitiveKind.Line:
                    // Zero length is tested in sheet millimetres, before scaling.
                    if (points.Count < 2 || points[0].DistanceTo(points[1]) < 1e-9) return null;
                    return new Line(map(points[0]), map(points[1]));
                case PrimitiveKind.Polyline:
                    if (points.Count < 2) return null;
                    var polyline = new Polyline();
                    for (int i = 0; i < points.Count; i++)
                    {
                        Point3d p = map(points[i]);
                        // Only X and Y of the mapped point are used, with zero bulge and widths,
                        // so every segment is straight. Only the point count is checked, so
                        // coincident vertices are kept.
                        polyline.AddVertexAt(i, new Point2d(p.X, p.Y), 0, 0, 0);
                    }
                    polyline.Closed = primitive.Closed;
                    return polyline;
                case PrimitiveKind.Solid:
                    // The Area stored on the primitive decides degeneracy, and only the first
                    // three points become the Solid.
                    if (points.Count < 3 || primitive.Area <= 1e-9) return null;
                    return new Solid(map(points[0]), map(points[1]), map(points[2]));
                case PrimitiveKind.Text:
                    if (points.Count < 1 || string.IsNullOrEmpty(primitive.Text) || !(primitive.Height > 0)) return null;
                    return new DBText
                    {
                        Position = map(points[0]),
                        TextString = primitive.Text,
                        Height = primitive.Height * scale,
                        Rotation = primitive.Rotation * Math.PI / 180.0,
                    };
                // Any other kind yields null and is counted in Skipped.
                default:
                    return null;
            }
        }
    }
}
