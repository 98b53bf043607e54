/*
 * Turns picked drawing entities into survey points and boundary rings, stores triangulated
 * surfaces either as many triangular Face entities or as one SubDMesh, and finds them again
 * through a name kept in extended data under AppId. Coordinates are multiplied by unitScale on
 * every read and divided by it on every write, so callers always work in scaled units while the
 * drawing keeps drawing units. Each public method opens and ends its own transaction on the
 * current space, and layers are created on demand through EnsureLayer. The colour methods pair
 * face ids with triangles by position, so they expect ids in the order the write or read produced
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

internal static class CivilSurfaceIO
{
    /// <summary>
    /// Registered application name under which every surface name is stored; NameOf, AttachName and
    /// the regapp registration in the write methods must all use the same value, or surfaces
    /// already in a drawing stop being found.
    /// </summary>
    public const string AppId = "CADQTO_SURFACE";
    /// <summary>
    /// Layer used for faces and meshes when the caller passes a blank layer, and always used for
    /// summary text.
    /// </summary>
    public const string DefaultFaceLayer = "地形曲面";
    public const string ContourLayer = "地形-等高线";
    public const string ZeroLineLayer = "地形-挖填零线";
    public const string GradingLayer = "地形-放坡线";
    public const string DaylightLayer = "地形-开挖边界";

    /// <summary>
    /// Colour indices chosen by a triangle's average elevation, lowest band first; the array length
    /// sets the number of bands, so adding an entry makes the bands finer without any other change.
    /// </summary>
    private static readonly int[] Ramp = { 5, 4, 3, 2, 30, 1, 6, 8 };

    /// <summary>
    /// Each supported entity type adds survey points with X, Y and Z multiplied by the unit scale
    /// and bumps its own counter; a unit scale of zero or less is treated as 1. Unsupported
    /// entities are silently ignored.
    /// </summary>
    public static SurfacePickResult Collect(Document doc, IEnumerable<ObjectId> ids, double unitScale)
    {
        var result = new SurfacePickResult { UnitScale = unitScale <= 0 ? 1.0 : unitScale };
        if (doc == null || ids == null) return result;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            Entity? entity;
            // An id that cannot be opened is skipped, so one bad id does not end the whole pick.
            try { entity = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
            if (entity == null) continue;
            switch (entity)
            {
                // Text counts only when its content parses as an elevation; the insertion point
                // gives X and Y, and the parsed number replaces the drawing Z.
                case DBText text:
                {
                    var z = ParseElevation(text.TextString);
                    if (z == null) break;
                    var p = text.Position;
                    result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, z.Value * result.UnitScale));
                    result.TextPoints++;
                    break;
                }
                case MText mtext:
                {
                    var z = ParseElevation(mtext.Contents);
                    if (z == null) break;
                    var p = mtext.Location;
                    result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, z.Value * result.UnitScale));
                    result.TextPoints++;
                    break;
                }
                // Point entities keep their own Z, with no text or layer lookup.
                case DBPoint point:
                {
                    var p = point.Position;
                    result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, p.Z * result.UnitScale));
                    result.PointEntities++;
                    break;
                }
                case Polyline pl:
                {
                    double elevation = pl.Elevation;
                    // A polyline lying at elevation zero takes its height from its layer name
                    // instead; for example layer "GX-125.5" splits into "GX" and "125.5" and gives
                    // 125.5.
                    if (Math.Abs(elevation) < 1e-9) elevation = ElevationFromLayer(pl.Layer);
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var p = pl.GetPoint2dAt(i);
                        result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, elevation * result.UnitScale));
                        result.PolylineVertices++;
                    }
                    // Only the first closed polyline met becomes the boundary; later closed
                    // polylines still add their vertices as points but leave the boundary alone.
                    if (pl.Closed && result.Boundary.Count == 0)
                    {
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            var p = pl.GetPoint2dAt(i);
                            result.Boundary.Add(new Point2D(p.X * result.UnitScale, p.Y * result.UnitScale));
                        }
                    }
                    break;
                }
                case Polyline3d pl3:
                {
                    // Each 3D vertex is opened on its own and keeps its own Z, with no layer
                    // fallback.
                    foreach (ObjectId vid in pl3)
                    {
                        if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v)
                        {
                            var p = v.Position;
                            result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, p.Z * result.UnitScale));
                            result.PolylineVertices++;
                        }
                    }
                    break;
                }
                case BlockReference br:
                {
                    var p = br.Position;
                    result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, p.Z * result.UnitScale));
                    result.BlockPoints++;
                    break;
                }
                case Face face:
                {
                    // Only the first three corners are read, so the fourth corner of a quad face
                    // adds no point; the index is a short because GetVertexAt takes one.
                    for (short i = 0; i < 3; i++)
                    {
                        var p = face.GetVertexAt(i);
                        result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, p.Z * result.UnitScale));
                        result.FaceVertices++;
                    }
                    break;
                }
                case SubDMesh mesh:
                {
                    // Mesh vertices are taken as loose points; the mesh's face connectivity is not
                    // used here.
                    int n = mesh.NumberOfVertices;
                    for (int i = 0; i < n; i++)
                    {
                        var p = mesh.Vertices[i];
                        result.Points.Add(new SurveyPoint(p.X * result.UnitScale, p.Y * result.UnitScale, p.Z * result.UnitScale));
                        result.FaceVertices++;
                    }
                    break;
                }
            }
        }
        tr.Commit();
        // The note lets the caller tell the user which entity kinds can carry elevations when
        // nothing was collected.
        if (result.Points.Count == 0) result.Notes.Add("没有取到高程点：可选高程文字/点实体/多段线/块参照/3D 面");
        return result;
    }

    /// <summary>
    /// True only for a lightweight polyline that is closed and has at least three vertices; 3D
    /// polylines and any other entity give false.
    /// </summary>
    public static bool IsClosedPolyline(Document doc, ObjectId id)
    {
        if (doc == null || id.IsNull) return false;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var pl = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
        bool ok = pl != null && pl.Closed && pl.NumberOfVertices >= 3;
        tr.Commit();
        return ok;
    }

    /// <summary>
    /// Scans the current space and keeps exactly the entity kinds Collect handles, so the result
    /// can be passed straight to Collect for a whole-drawing pick.
    /// </summary>
    public static ObjectId[] CollectAllIds(Document doc)
    {
        var result = new List<ObjectId>();
        if (doc == null) return result.ToArray();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity is DBPoint or DBText or MText or Polyline or Polyline3d or BlockReference or Face or SubDMesh)
                result.Add(id);
        }
        tr.Commit();
        return result.ToArray();
    }

    /// <summary>
    /// Returns the scaled XY ring of a lightweight or 3D polyline; closed is set from the entity
    /// only for a lightweight polyline and stays false for a 3D one, and any other entity gives an
    /// empty ring.
    /// </summary>
    public static List<Point2D> ReadBoundary(Document doc, ObjectId id, double unitScale, out bool closed)
    {
        var ring = new List<Point2D>();
        closed = false;
        if (doc == null || id.IsNull) return ring;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl)
        {
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                var p = pl.GetPoint2dAt(i);
                ring.Add(new Point2D(p.X * unitScale, p.Y * unitScale));
            }
            closed = pl.Closed;
        }
        else if (tr.GetObject(id, OpenMode.ForRead) is Polyline3d pl3)
        {
            foreach (ObjectId vid in pl3)
            {
                if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v)
                    ring.Add(new Point2D(v.Position.X * unitScale, v.Position.Y * unitScale));
            }
        }
        tr.Commit();
        return ring;
    }

    /// <summary>
    /// The first token of the layer name that parses as a number below 10000 in size wins; a name
    /// with no such token gives 0.
    /// </summary>
    private static double ElevationFromLayer(string? layer)
    {
        if (string.IsNullOrWhiteSpace(layer)) return 0;
        foreach (var token in layer.Split(new[] { '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && Math.Abs(v) < 10000) return v;
        }
        return 0;
    }

    /// <summary>
    /// Strips every letter m or M, then tries the whole string as a number; failing that it splits
    /// on spaces and ASCII or full-width punctuation and scans tokens from the last one back.
    /// Example: "H=12.5m" becomes "H=12.5", fails directly, splits to "H" and "12.5", and gives
    /// 12.5. The size limit of 10000 applies only on the token path.
    /// </summary>
    public static double? ParseElevation(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text!.Trim().Replace("m", "").Replace("M", "");
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double direct)) return direct;
        var separators = new[] { ' ', ',', '，', '(', '（', '）', ')', ':', '=' };
        var parts = trimmed.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        for (int i = parts.Length - 1; i >= 0; i--)
        {
            if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && Math.Abs(v) < 10000) return v;
        }
        return null;
    }

    /// <summary>
    /// Writes one Face per triangle, named through extended data and optionally carrying a
    /// per-triangle quantity record, and returns the new ids in triangle order; that order is what
    /// lets the colour methods pair faceIds[i] with triangle i.
    /// </summary>
    public static List<ObjectId> WriteFaces(Document doc, TinSurface surface, string name, double unitScale, string layer, bool colorize = false, QuantityRecord? quantity = null)
    {
        var ids = new List<ObjectId>();
        if (doc == null || surface == null || surface.Triangles.Count == 0) return ids;
        // Surface coordinates are in scaled units, so dividing restores drawing units; with a unit
        // scale of 0.001 a vertex at 12.5 is written at 12500.
        double inv = unitScale <= 0 ? 1.0 : 1.0 / unitScale;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var db = doc.Database;
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // The application name must be registered before AttachName sets extended data on the new
        // entities.
        Model3DXData.EnsureRegApp(tr, db, AppId);
        ObjectId layerId = EnsureLayer(tr, db, string.IsNullOrWhiteSpace(layer) ? DefaultFaceLayer : layer);
        // Colours are computed once for the whole surface so index i matches triangle i in the
        // loop below.
        int[]? ramp = colorize ? ElevationRamp(surface) : null;
        for (int i = 0; i < surface.Triangles.Count; i++)
        {
            var tri = surface.Triangles[i];
            var a = surface.Vertices[tri.A];
            var b = surface.Vertices[tri.B];
            var c = surface.Vertices[tri.C];
            var face = new Face { LayerId = layerId };
            face.SetVertexAt(0, new Point3d(a.X * inv, a.Y * inv, a.Z * inv));
            face.SetVertexAt(1, new Point3d(b.X * inv, b.Y * inv, b.Z * inv));
            face.SetVertexAt(2, new Point3d(c.X * inv, c.Y * inv, c.Z * inv));
            // Repeating the third corner makes the face a triangle; ReadTriangles relies on the
            // fourth corner equalling the third to skip a second triangle.
            face.SetVertexAt(3, new Point3d(c.X * inv, c.Y * inv, c.Z * inv));
            if (ramp != null) face.ColorIndex = ramp[i];
            AttachName(face, name);
            var fid = ms.AppendEntity(face);
            tr.AddNewlyCreatedDBObject(face, true);
            if (quantity != null)
            {
                // Each face gets its own clone so setting this face's area does not change the
                // shared record or the other faces.
                var faceQuantity = quantity.Clone();
                faceQuantity.Role = "part";
                faceQuantity.Measure = "face";
                // Each record holds the sloped area of its own triangle, so summing the part
                // records gives the surface area.
                faceQuantity.Value = surface.Area3DAt(i);
                faceQuantity.Basis = "三角面片面积（多片相加 = 曲面坡面面积）";
                QuantityTag.Attach(tr, face, faceQuantity);
            }
            ids.Add(fid);
        }
        tr.Commit();
        return ids;
    }

    /// <summary>
    /// Stores the whole surface as a single SubDMesh with vertices in surface order and triangles
    /// packed by SurfaceMeshCodec.Encode; vertexCount stays 0 on any early return.
    /// </summary>
    public static ObjectId WriteMesh(Document doc, TinSurface surface, string name, double unitScale, string layer, out int vertexCount, QuantityRecord? quantity = null)
    {
        vertexCount = 0;
        if (doc == null || surface == null || surface.Triangles.Count == 0) return ObjectId.Null;
        double inv = unitScale <= 0 ? 1.0 : 1.0 / unitScale;
        var vertices = new Point3dCollection();
        foreach (var v in surface.Vertices) vertices.Add(new Point3d(v.X * inv, v.Y * inv, v.Z * inv));
        var triples = new List<(int A, int B, int C)>(surface.Triangles.Count);
        for (int i = 0; i < surface.Triangles.Count; i++) { var tri = surface.Triangles[i]; triples.Add((tri.A, tri.B, tri.C)); }
        // FromMesh reads the face array back with SurfaceMeshCodec.Decode, so both sides must use
        // the same codec.
        var encoded = SurfaceMeshCodec.Encode(triples);
        var faceArray = new Int32Collection();
        foreach (var x in encoded) faceArray.Add(x);
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var db = doc.Database;
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        Model3DXData.EnsureRegApp(tr, db, AppId);
        ObjectId layerId = EnsureLayer(tr, db, string.IsNullOrWhiteSpace(layer) ? DefaultFaceLayer : layer);
        var mesh = new SubDMesh { LayerId = layerId };
        mesh.SetDatabaseDefaults();
        // Level 0 sets the mesh with no smoothing, so the stored vertices stay the surface
        // vertices.
        mesh.SetSubDMesh(vertices, faceArray, 0);
        AttachName(mesh, name);
        var id = ms.AppendEntity(mesh);
        tr.AddNewlyCreatedDBObject(mesh, true);
        if (quantity != null)
        {
            var meshQuantity = quantity.Clone();
            // The mesh carries a single whole-surface record, unlike the per-triangle part records
            // WriteFaces attaches.
            meshQuantity.Role = "whole";
            if (string.IsNullOrWhiteSpace(meshQuantity.Source)) meshQuantity.Source = "surface";
            QuantityTag.Attach(tr, mesh, meshQuantity);
        }
        tr.Commit();
        vertexCount = vertices.Count;
        return id;
    }

    /// <summary>
    /// Null records are dropped first; the return is how many records were attached, 0 when the id
    /// is not an entity, in which case the transaction is aborted.
    /// </summary>
    public static int AttachQuantities(Document doc, ObjectId id, IEnumerable<QuantityRecord> records)
    {
        if (doc == null || id.IsNull || records == null) return 0;
        var list = records.Where(item => item != null).ToList();
        if (list.Count == 0) return 0;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        if (tr.GetObject(id, OpenMode.ForWrite, false) is not Entity entity) { tr.Abort(); return 0; }
        QuantityTag.AttachMany(tr, entity, list);
        tr.Commit();
        return list.Count;
    }

    /// <summary>
    /// Returns the first mesh in the current space whose stored name matches case-insensitively, or
    /// the first named mesh at all when name is blank; meshes with a blank name are never chosen.
    /// </summary>
    public static TinSurface? ReadMesh(Document doc, string name, out ObjectId meshId, double unitScale = 1.0)
    {
        meshId = ObjectId.Null;
        if (doc == null) return null;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead, false) is not SubDMesh mesh) continue;
            var meshName = NameOf(mesh);
            if (string.IsNullOrWhiteSpace(meshName)) continue;
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(meshName, name, StringComparison.OrdinalIgnoreCase)) continue;
            // A matching mesh ends the search even when it yields no triangles, in which case null
            // is returned with meshId still set.
            var surface = FromMesh(mesh, meshName, unitScale);
            meshId = id;
            return surface;
        }
        return null;
    }

    /// <summary>
    /// Decodes the face array against the vertex count and scales each vertex; a four-sided face is
    /// split along its first-to-third diagonal into (a,b,c) and (a,c,d), and any vertices past the
    /// fourth are not read.
    /// </summary>
    private static TinSurface? FromMesh(SubDMesh mesh, string name, double unitScale)
    {
        int n = mesh.NumberOfVertices;
        if (n < 3) return null;
        var faceArray = mesh.FaceArray;
        var encoded = new int[faceArray.Count];
        for (int i = 0; i < faceArray.Count; i++) encoded[i] = faceArray[i];
        var decoded = SurfaceMeshCodec.Decode(encoded, n);
        var faces = new List<(double, double, double)[]>();
        foreach (var f in decoded)
        {
            var a = mesh.Vertices[f[0]];
            var b = mesh.Vertices[f[1]];
            var c = mesh.Vertices[f[2]];
            faces.Add(new[] { (a.X * unitScale, a.Y * unitScale, a.Z * unitScale), (b.X * unitScale, b.Y * unitScale, b.Z * unitScale), (c.X * unitScale, c.Y * unitScale, c.Z * unitScale) });
            if (f.Length >= 4)
            {
                var dd = mesh.Vertices[f[3]];
                faces.Add(new[] { (a.X * unitScale, a.Y * unitScale, a.Z * unitScale), (c.X * unitScale, c.Y * unitScale, c.Z * unitScale), (dd.X * unitScale, dd.Y * unitScale, dd.Z * unitScale) });
            }
        }
        return faces.Count == 0 ? null : TinSurface.FromTriangles(name ?? "曲面", faces);
    }

    /// <summary>
    /// Applies the same closed-and-at-least-three-vertices rule as IsClosedPolyline to every entity
    /// in the current space.
    /// </summary>
    public static List<ObjectId> FindClosedPolylines(Document doc)
    {
        var result = new List<ObjectId>();
        if (doc == null) return result;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead, false) is not Polyline pl) continue;
            if (!pl.Closed || pl.NumberOfVertices < 3) continue;
            result.Add(id);
        }
        tr.Commit();
        return result;
    }

    public static bool IsMesh(Document doc, ObjectId id)
    {
        if (doc == null || id.IsNull) return false;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        bool ok = tr.GetObject(id, OpenMode.ForRead, false) is SubDMesh;
        tr.Commit();
        return ok;
    }

    /// <summary>
    /// Returns raw scaled triangles from meshes and faces with no name filter; mesh triangles come
    /// already scaled from FromMesh and are copied as they are, so they are not scaled twice.
    /// </summary>
    public static List<(double X, double Y, double Z)[]> ReadTriangles(Document doc, IEnumerable<ObjectId> ids, double unitScale = 1.0)
    {
        var list = new List<(double, double, double)[]>();
        if (doc == null || ids == null) return list;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity is SubDMesh mesh)
            {
                var surf = FromMesh(mesh, "网格", unitScale);
                if (surf == null) continue;
                for (int i = 0; i < surf.Triangles.Count; i++)
                {
                    var tri = surf.Triangles[i];
                    var p = surf.Vertices[tri.A];
                    var q = surf.Vertices[tri.B];
                    var r = surf.Vertices[tri.C];
                    list.Add(new[] { (p.X, p.Y, p.Z), (q.X, q.Y, q.Z), (r.X, r.Y, r.Z) });
                }
                continue;
            }
            if (entity is not Face face) continue;
            var a = face.GetVertexAt(0);
            var b = face.GetVertexAt(1);
            var c = face.GetVertexAt(2);
            var d = face.GetVertexAt(3);
            list.Add(new[] { (a.X * unitScale, a.Y * unitScale, a.Z * unitScale), (b.X * unitScale, b.Y * unitScale, b.Z * unitScale), (c.X * unitScale, c.Y * unitScale, c.Z * unitScale) });
            // A second triangle is added only when the fourth corner differs from the third, so
            // faces written by WriteFaces give one triangle each while true quads give two.
            if (d.DistanceTo(c) >= 1e-9)
                list.Add(new[] { (a.X * unitScale, a.Y * unitScale, a.Z * unitScale), (c.X * unitScale, c.Y * unitScale, c.Z * unitScale), (d.X * unitScale, d.Y * unitScale, d.Z * unitScale) });
        }
        tr.Commit();
        return list;
    }

    /// <summary>
    /// The group holds the application name (code 1001) followed by the surface name as a string
    /// (code 1000); a null name is stored as an empty string.
    /// </summary>
    private static void AttachName(Entity entity, string? name)
    {
        using var buffer = new ResultBuffer(
            new TypedValue(1001, AppId),
            new TypedValue(1000, name ?? string.Empty));
        entity.XData = buffer;
    }

    /// <summary>
    /// Returns the first string value stored for AppId, or null when the entity has none or reading
    /// throws.
    /// </summary>
    public static string? NameOf(Entity entity)
    {
        try
        {
            using var buffer = entity.GetXDataForApplication(AppId);
            if (buffer == null) return null;
            foreach (var tv in buffer)
            {
                if (tv.TypeCode == 1000 && tv.Value is string s) return s;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Looks for a named mesh first and returns it with its id as the only entry; otherwise builds
    /// a surface from the matching named faces, reading three corners of each, with faceIds in the
    /// order the faces are met.
    /// </summary>
    public static TinSurface? ReadSurface(Document doc, string name, out List<ObjectId> faceIds, double unitScale = 1.0)
    {
        faceIds = new List<ObjectId>();
        if (doc == null) return null;
        var mesh = ReadMesh(doc, name, out var meshId, unitScale);
        if (mesh != null) { faceIds.Add(meshId); return mesh; }
        var faces = new List<(double, double, double)[]>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Face face) continue;
                var faceName = NameOf(face);
                // Only faces with no name at all are skipped here, so a face stored with an empty
                // name still matches when the requested name is blank.
                if (faceName == null) continue;
                if (!string.IsNullOrWhiteSpace(name) && !string.Equals(faceName, name, StringComparison.OrdinalIgnoreCase)) continue;
                faceIds.Add(id);
                var a = face.GetVertexAt(0);
                var b = face.GetVertexAt(1);
                var c = face.GetVertexAt(2);
                faces.Add(new[] { (a.X * unitScale, a.Y * unitScale, a.Z * unitScale), (b.X * unitScale, b.Y * unitScale, b.Z * unitScale), (c.X * unitScale, c.Y * unitScale, c.Z * unitScale) });
            }
            tr.Commit();
        }
        return faces.Count == 0 ? null : TinSurface.FromTriangles(name ?? "曲面", faces);
    }

    /// <summary>
    /// Lists each stored surface name once, in the order first met; duplicates are detected with
    /// ordinary case-sensitive string equality, while the read methods compare names ignoring case.
    /// </summary>
    public static List<string> ListSurfaceNames(Document doc)
    {
        var names = new List<string>();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity is not (Face or SubDMesh)) continue;
            var name = NameOf(entity);
            if (string.IsNullOrWhiteSpace(name) || names.Contains(name!)) continue;
            names.Add(name!);
        }
        tr.Commit();
        return names;
    }

    /// <summary>
    /// Maps each triangle's average Z onto the Ramp bands between the surface's minimum and maximum
    /// Z. Example: MinZ 100, MaxZ 116 and an average of 110 give (10/16)*8 = 5, so Ramp[5]; an
    /// average at MaxZ gives 8, clamped to the last band; a flat surface puts every triangle in
    /// band 0.
    /// </summary>
    private static int[] ElevationRamp(TinSurface surface)
    {
        var colors = new int[surface.Triangles.Count];
        double min = surface.Stats.MinZ;
        double range = surface.Stats.MaxZ - min;
        for (int i = 0; i < colors.Length; i++)
        {
            var tri = surface.Triangles[i];
            double z = (surface.Vertices[tri.A].Z + surface.Vertices[tri.B].Z + surface.Vertices[tri.C].Z) / 3.0;
            int index = (int)Math.Floor((range > 1e-12 ? (z - min) / range : 0.0) * Ramp.Length);
            if (index < 0) index = 0;
            if (index >= Ramp.Length) index = Ramp.Length - 1;
            colors[i] = Ramp[index];
        }
        return colors;
    }

    /// <summary>
    /// Colours faces by elevation band, pairing colours and ids by position; a mesh id receives the
    /// most common band.
    /// </summary>
    public static int ColorizeByElevation(Document doc, TinSurface surface, IReadOnlyList<ObjectId> faceIds)
    {
        if (surface == null || faceIds == null || faceIds.Count == 0) return 0;
        var colors = ElevationRamp(surface);
        return ApplyColors(doc, faceIds, colors, faceIds.Count);
    }

    /// <summary>
    /// Compares each triangle's average Z with baseZ using a fixed band of 0.05 in surface units;
    /// with baseZ 100 an average of 100.2 gives a difference of 0.2 and index 1, 99.9 gives index
    /// 5, and 100.03 gives index 2.
    /// </summary>
    public static int ColorizeByCutFill(Document doc, TinSurface surface, IReadOnlyList<ObjectId> faceIds, double baseZ)
    {
        if (surface == null || faceIds == null || faceIds.Count == 0) return 0;
        var colors = new int[surface.Triangles.Count];
        for (int i = 0; i < colors.Length; i++)
        {
            var tri = surface.Triangles[i];
            double diff = (surface.Vertices[tri.A].Z + surface.Vertices[tri.B].Z + surface.Vertices[tri.C].Z) / 3.0 - baseZ;
            colors[i] = diff > 0.05 ? 1 : (diff < -0.05 ? 5 : 2);
        }
        return ApplyColors(doc, faceIds, colors, faceIds.Count);
    }

    /// <summary>
    /// Pairs baseline and design triangles by index, so both surfaces should share the same
    /// triangulation order; baseline triangles beyond the design's count keep a colour of 0.
    /// </summary>
    public static int ColorizeByDifference(Document doc, TinSurface baseline, TinSurface design, IReadOnlyList<ObjectId> faceIds, double tolerance = 0.05)
    {
        if (baseline == null || design == null || faceIds == null || faceIds.Count == 0) return 0;
        var colors = new int[baseline.Triangles.Count];
        for (int i = 0; i < colors.Length && i < design.Triangles.Count; i++)
        {
            var tb = baseline.Triangles[i];
            var td = design.Triangles[i];
            double baseZ = (baseline.Vertices[tb.A].Z + baseline.Vertices[tb.B].Z + baseline.Vertices[tb.C].Z) / 3.0;
            double designZ = (design.Vertices[td.A].Z + design.Vertices[td.B].Z + design.Vertices[td.C].Z) / 3.0;
            double diff = designZ - baseZ;
            colors[i] = diff > tolerance ? 1 : (diff < -tolerance ? 5 : 2);
        }
        return ApplyColors(doc, faceIds, colors, baseline.Triangles.Count);
    }

    /// <summary>
    /// Colours at most min(count, faceIds.Count) entities; every mesh gets the dominant colour of
    /// the whole array, each face gets the colour at its own position, and other entities are
    /// skipped without being counted.
    /// </summary>
    private static int ApplyColors(Document doc, IReadOnlyList<ObjectId> faceIds, int[] colors, int count)
    {
        int colored = 0;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        int n = Math.Min(count, faceIds.Count);
        for (int i = 0; i < n; i++)
        {
            var entity = tr.GetObject(faceIds[i], OpenMode.ForWrite, false) as Entity;
            if (entity is SubDMesh mesh) { mesh.ColorIndex = Dominant(colors); colored++; continue; }
            if (entity is not Face face) continue;
            face.ColorIndex = colors[i];
            colored++;
        }
        tr.Commit();
        return colored;
    }

    /// <summary>
    /// Returns the most frequent colour; on a tie the first one met during enumeration keeps its
    /// place because a later count must be strictly greater, and an empty array gives 7.
    /// </summary>
    private static int Dominant(int[] colors)
    {
        if (colors == null || colors.Length == 0) return 7;
        var counts = new Dictionary<int, int>();
        foreach (var c in colors) counts[c] = counts.TryGetValue(c, out int v) ? v + 1 : 1;
        int best = 7, bestCount = -1;
        foreach (var kv in counts) if (kv.Value > bestCount) { best = kv.Key; bestCount = kv.Value; }
        return best;
    }

    /// <summary>
    /// Draws one line per segment at the segment's Z, all scaled back to drawing units; a colour
    /// index of 0 or less leaves the line's colour unset so the layer governs.
    /// </summary>
    public static int DrawContours(Document doc, IEnumerable<ContourSegment> segments, double unitScale, int colorIndex = 0)
    {
        double inv = unitScale <= 0 ? 1.0 : 1.0 / unitScale;
        int count = 0;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var db = doc.Database;
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        ObjectId layerId = EnsureLayer(tr, db, ContourLayer);
        foreach (var seg in segments)
        {
            var line = new Line(
                new Point3d(seg.X1 * inv, seg.Y1 * inv, seg.Z * inv),
                new Point3d(seg.X2 * inv, seg.Y2 * inv, seg.Z * inv)) { LayerId = layerId };
            if (colorIndex > 0) line.ColorIndex = colorIndex;
            ms.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            count++;
        }
        tr.Commit();
        return count;
    }

    /// <summary>
    /// Every zero line is placed at the single height z, which is in surface units and divided like
    /// the X and Y values.
    /// </summary>
    public static int DrawZeroLines(Document doc, IEnumerable<SurfaceZeroLine> lines, double unitScale, double z = 0)
    {
        double inv = unitScale <= 0 ? 1.0 : 1.0 / unitScale;
        int count = 0;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var db = doc.Database;
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        ObjectId layerId = EnsureLayer(tr, db, ZeroLineLayer);
        foreach (var seg in lines)
        {
            var line = new Line(
                new Point3d(seg.X1 * inv, seg.Y1 * inv, z * inv),
                new Point3d(seg.X2 * inv, seg.Y2 * inv, z * inv)) { LayerId = layerId, ColorIndex = 6 };
            ms.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            count++;
        }
        tr.Commit();
        return count;
    }

    /// <summary>
    /// Draws the ring as one closed lightweight polyline at height z on the given layer, or on the
    /// grading layer when blank; rings with fewer than three points draw nothing and return 0.
    /// </summary>
    public static int DrawRing(Document doc, IReadOnlyList<Point2D> ring, double z, double unitScale, string layer, int colorIndex = 0)
    {
        if (doc == null || ring == null || ring.Count < 3) return 0;
        double inv = unitScale <= 0 ? 1.0 : 1.0 / unitScale;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var db = doc.Database;
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        ObjectId layerId = EnsureLayer(tr, db, string.IsNullOrWhiteSpace(layer) ? GradingLayer : layer);
        var polyline = new Polyline { LayerId = layerId, Closed = true };
        for (int i = 0; i < ring.Count; i++) polyline.AddVertexAt(i, new Point2d(ring[i].X * inv, ring[i].Y * inv), 0, 0, 0);
        polyline.Elevation = z * inv;
        if (colorIndex > 0) polyline.ColorIndex = colorIndex;
        ms.AppendEntity(polyline);
        tr.AddNewlyCreatedDBObject(polyline, true);
        tr.Commit();
        return 1;
    }

    /// <summary>
    /// Places summary text at the scaled-back position; the height is used as given and not divided
    /// by the unit scale, with zero or less replaced by 250. Quantity records are attached before
    /// the text is added to the drawing.
    /// </summary>
    public static ObjectId WriteSummary(Document doc, string text, double x, double y, double z, double height, double unitScale, IEnumerable<QuantityRecord>? quantities = null)
    {
        double inv = unitScale <= 0 ? 1.0 : 1.0 / unitScale;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var db = doc.Database;
        var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        ObjectId layerId = EnsureLayer(tr, db, DefaultFaceLayer);
        var dbtext = new DBText
        {
            Position = new Point3d(x * inv, y * inv, z * inv),
            Height = height <= 0 ? 250 : height,
            TextString = text,
            LayerId = layerId,
            ColorIndex = 7
        };
        var id = ms.AppendEntity(dbtext);
        tr.AddNewlyCreatedDBObject(dbtext, true);
        if (quantities != null) QuantityTag.AttachMany(tr, dbtext, quantities);
        tr.Commit();
        return id;
    }

    /// <summary>
    /// Returns the existing layer id or creates the layer with colour index 3 inside the caller's
    /// transaction, upgrading the layer table to write only when a new layer is needed.
    /// </summary>
    static ObjectId EnsureLayer(Transaction tr, Database db, string name)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return lt[name];
        lt.UpgradeOpen();
        var layer = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, 3) };
        var id = lt.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
        return id;
    }

    /// <summary>
    /// Names the two storage forms a surface can take, matching WriteMesh and WriteFaces.
    /// </summary>
    public enum SurfaceStore { Mesh, Face }

}
