/*
 * Highlights a set of entities, given as hex handle strings, in the active drawing by installing a
 * drawable overrule that paints the chosen entities green and everything else gray. Apply resolves
 * the handles in one transaction. It sorts block references and plain entities into a handle set
 * and collects 3D solids, regions, surfaces and bodies, whether standalone or direct children of a
 * block, for wireframe extraction. Each 3D entity's faceted mesh is reduced to unique edges and
 * stored under its parent's ObjectId, and the overrule reads both collections at draw time.
 * Remove, which Apply also calls first and which a double ESC press triggers, detaches the
 * overrule and key filter and regenerates.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WinApp = System.Windows.Forms.Application;
using Surface = Autodesk.AutoCAD.DatabaseServices.Surface;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

public static class HighlightEngine
{
    /// <summary>
    /// Holds edge endpoints as consecutive pairs: edge i is Vertices[2i] to Vertices[2i+1], and
    /// EdgeCount is the number of pairs.
    /// </summary>
    private sealed class MeshHighlight
    {
        public Point3d[] Vertices;
        public int EdgeCount;
        public Matrix3d Transform;  // Identity for standalone (WCS coords already)
        /// <summary>
        /// When the transform equals Identity, points are drawn as stored without a per-edge
        /// TransformBy.
        /// </summary>
        public bool HasTransform => Transform != Matrix3d.Identity;
    }

    /// <summary>
    /// These are static, so only one highlight set exists at a time; each Apply replaces the
    /// previous one.
    /// </summary>
    private static HighlightOverrule? _rule;
    private static EscKeyFilter? _escFilter;
    internal static bool IsActive { get; private set; }

    public static void Apply(HashSet<string> handles)
    {
        // Clears any previous highlight first, so calling Apply with a null or empty set simply
        // leaves nothing highlighted.
        Remove();
        if (handles == null || handles.Count == 0) return;

        Document doc = AcApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Database db = doc.Database;
        // Handles are stored upper-cased in a case-insensitive set and are matched against
        // Handle.ToString() in WorldDraw.
        HashSet<string> simple = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Key: parent entity ObjectId (block ref or standalone), Value: poly meshes
        Dictionary<ObjectId, List<MeshHighlight>> subdMeshData = new Dictionary<ObjectId, List<MeshHighlight>>();
        // (parentId, entity3D, blockTransform) — Identity for standalone
        List<(ObjectId parentId, Entity entity, Matrix3d xform)> Entity3DList = new();

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (string h in handles)
            {
                try
                {
                    // The string is parsed as base 16, so "2A" becomes handle 42; a malformed
                    // string throws and the catch below skips just that handle.
                    ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0);
                    Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    // A block reference is both highlighted by handle and has its direct 3D
                    // children queued for wireframes, keyed by the block's own id.
                    if (ent is BlockReference br)
                    {
                        CollectNestedSolids(br, id, tr, Entity3DList);
                        simple.Add(h.ToUpper());
                    }
                    else if (ent is Solid3d || ent is Region || ent is Surface || ent is Body)
                    {
                        // A standalone 3D entity is not put in the handle set; it turns green only
                        // if mesh extraction below stores edges under its id.
                        Entity3DList.Add((id, ent, Matrix3d.Identity));
                    }
                    else
                    {
                        simple.Add(h.ToUpper());
                    }
                }
                catch { /* Best effort */ }
            }

            // ── Mesh wireframe extraction ──────────────────────────────────────
            // The triangle budget is shared among the 3D entities by their squared diagonal.
            // Only extract DURING the short highlight period — released on ESC/toggle-off.
            int count = Entity3DList.Count;
            if (count > 0)
            {
                // Sets target edge length: diagonal/10 for a single entity, diagonal/20 when
                // several share the budget.
                int densityDiv = count <= 1 ? 10 : 20;
                double[] diagSizes = new double[count];
                double totalDiagSq = 0;
                for (int i = 0; i < count; i++)
                {
                    var ext = Entity3DList[i].entity.GeometricExtents;
                    diagSizes[i] = ext.MinPoint.GetVectorTo(ext.MaxPoint).Length;
                    totalDiagSq += diagSizes[i] * diagSizes[i];
                }
                for (int i = 0; i < count; i++)
                {
                    double diagSq = diagSizes[i] * diagSizes[i];
                    // A budget of 1500 triangles is split by squared diagonal with a floor of 50:
                    // diagonals 3 and 4 give 1500*9/25=540 and 1500*16/25=960. Zero-size extents
                    // fall back to an even share.
                    int budgetTri = diagSq > 0 && totalDiagSq > 0
                        ? Math.Max(50, (int)(1500.0 * diagSq / totalDiagSq))
                        : Math.Max(50, 1500 / count);
                    var (bid, ent3D, xform) = Entity3DList[i];
                    TryExtractSubDMesh(ent3D, bid, xform, subdMeshData, budgetTri, densityDiv, diagSizes[i]);
                }
            }
            tr.Commit();
        }

        // With nothing to highlight, no overrule or key filter is installed.
        if (simple.Count == 0 && subdMeshData.Count == 0) return;

        _rule = new HighlightOverrule(simple, subdMeshData);
        // Registered against Entity, so WorldDraw runs for every entity drawn, not only the
        // highlighted ones.
        Overrule.AddOverrule(RXObject.GetClass(typeof(Entity)), _rule, false);
        IsActive = true;
        if (_escFilter == null)
        {
            _escFilter = new EscKeyFilter();
            WinApp.AddMessageFilter(_escFilter);
        }
        // Regen forces every entity to redraw through the overrule so the colours take effect.
        doc.Editor.Regen();
    }
    public static void Remove()
    {
        if (_rule != null)
        {
            // Errors are swallowed; Dispose also marks the overrule dead, so it stops drawing even
            // if removal failed.
            try { Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), _rule); _rule.Dispose(); }
            catch { }
            _rule = null;
        }

        // The field is cleared before removing the filter, so a Remove triggered from inside the
        // filter cannot remove it twice.
        var escFilter = _escFilter;
        if (escFilter != null)
        {
            _escFilter = null;
            try { WinApp.RemoveMessageFilter(escFilter); }
            catch { }
        }
        IsActive = false;

        // Regenerates so entities redraw with their normal colours.
        try { AcApp.DocumentManager.MdiActiveDocument?.Editor.Regen(); }
        catch { }
    }

    // ── WorldDraw Overrule ───────────────────────────────────────────────

    private class HighlightOverrule : DrawableOverrule, IDisposable
    {
        private readonly HashSet<string> _simpleH;
        private readonly Dictionary<ObjectId, List<MeshHighlight>> _subDMeshEdges;
        /// <summary>
        /// AutoCAD Color Index values: 3 is green, 8 is gray.
        /// </summary>
        private const short GreenAci = 3, GrayAci = 8;
        private bool _dead = false;

        // Tracks nested draw depth so sub-entities drawn inside a highlighted entity stay green.
        [ThreadStatic] private static int _highlightDepth;

        public HighlightOverrule(HashSet<string> simple, Dictionary<ObjectId, List<MeshHighlight>> meshes)
        { _simpleH = simple; _subDMeshEdges = meshes; _highlightDepth = 0; }

        public override bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            if (_dead) return false;

            Entity? ent = drawable as Entity;
            if (ent == null) return base.WorldDraw(drawable, wd);

            string hand = ent.Handle.ToString();
            bool isSimpleHighlight = _simpleH.Contains(hand);
            bool hasMeshEdgesFlag = _subDMeshEdges.ContainsKey(ent.ObjectId);
            bool inHighlightDepth = _highlightDepth > 0;

            if (!isSimpleHighlight && !hasMeshEdgesFlag && !inHighlightDepth)
            {
                // Normal draw
                wd.SubEntityTraits.Color = GrayAci;
                wd.SubEntityTraits.FillType = FillType.FillAlways;
                return base.WorldDraw(drawable, wd);
            }

            // ACTIVE HIGHLIGHT: force green.
            wd.SubEntityTraits.Color = GreenAci;
            wd.SubEntityTraits.FillType = FillType.FillAlways;

            // The increment and decrement are paired in try/finally so an exception in the base
            // draw cannot leave later entities stuck green.
            _highlightDepth++;
            bool result;
            try
            {
                result = base.WorldDraw(drawable, wd);
            }
            finally
            {
                _highlightDepth--;
            }

            // The wireframe is drawn after the entity's own graphics, only for ids that received
            // mesh edges.
            if (hasMeshEdgesFlag)
                DrawSubDMesh(wd, ent);

            return result;
        }

        private void DrawSubDMesh(WorldDraw wd, Entity entity)
        {
            if (!_subDMeshEdges.TryGetValue(entity.ObjectId, out var meshes)) return;

            wd.SubEntityTraits.Color = GreenAci;

            foreach (var mesh in meshes)
            {
                var verts = mesh.Vertices;
                int n = mesh.EdgeCount;
                var xform = mesh.Transform;

                // The block transform is applied at draw time on each pass, so stored vertices
                // stay in block-local coordinates.
                for (int i = 0; i < n; i++)
                {
                    var p1 = verts[i * 2];
                    var p2 = verts[i * 2 + 1];
                    if (mesh.HasTransform)
                    {
                        p1 = p1.TransformBy(xform);
                        p2 = p2.TransformBy(xform);
                    }
                    var vec = p1.DistanceTo(p2);
                    // Edges of length 0.3 or less, measured after the transform, are skipped.
                    if (vec > 0.3)
                        wd.Geometry.WorldLine(p1, p2);
                }
            }
        }

        /// <summary>
        /// Safe to call twice: the dead flag makes later calls return at once and makes WorldDraw
        /// fall through.
        /// </summary>
        public void Dispose() { if (_dead) return; _dead = true; try { Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), this); } catch { } }
    }

    // ── ESC intercept: call Remove() BEFORE the command starts ──────────

    private class EscKeyFilter : System.Windows.Forms.IMessageFilter
    {
        private DateTime _last = DateTime.MinValue;
        public bool PreFilterMessage(ref System.Windows.Forms.Message message)
        {
            // 0x0100 is WM_KEYDOWN and 27 is the Escape virtual key; other messages pass through
            // untouched.
            if (message.Msg != 0x0100 || (int)message.WParam != 27) return false;
            // The first ESC passes through and records its time; a second within 1.5 seconds
            // clears the highlight and is swallowed. Resetting to MinValue makes a third press
            // start a new pair.
            if ((DateTime.Now - _last).TotalSeconds < 1.5)
            {
                Remove();
                _last = DateTime.MinValue;
                return true;
            }
            _last = DateTime.Now;
            return false;
        }
    }

    private static void CollectNestedSolids(
        BlockReference br, ObjectId brId, Transaction tr,
        List<(ObjectId parentId, Entity e, Matrix3d xform)> list)
    {
        try
        {
            // Only the block definition's direct children are scanned, each paired with the
            // reference's BlockTransform so its edges land at the inserted position.
            var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId oid in btr)
            {
                Entity? child = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                if (child is Solid3d or Region or Surface or Body)
                    list.Add((brId, child, br.BlockTransform)); // parent = block ref, delegate uses parent xform
            }
        }
        catch { /* Nested solid collection failed — non-critical */ }
    }
    /// <summary>
    /// Extract a triangle wireframe for ALL 3D entities (Solid3d, Region, Surface, Body).
    /// Works for standalone entities AND nested inside block references (via parent xform).
    /// </summary>
    private static void TryExtractSubDMesh(
        Entity ent3D, ObjectId id, Matrix3d xform,
        Dictionary<ObjectId, List<MeshHighlight>> meshData,
        int budgetTri, int densityDiv, double diag)
    {
        try
        {
            // Example: diagonal 40 with divisor 20 gives edge size 2 and surface deviation 0.3;
            // the edge size never drops below 0.5.
            double edgeSize = Math.Max(0.5, diag / densityDiv);
            var faceter = new MeshFaceterData
            {
                FaceterMeshType = 2,
                FaceterDevSurface = edgeSize * 0.15,
                FaceterMaxEdgeLength = edgeSize,
                FaceterGridRatio = 2.0,
                FaceterMaxGrid = 64
            };
            // If the faceter yields no vertex or face array, this entity contributes no wireframe.
            MeshDataCollection meshColl = SubDMesh.GetObjectMesh(ent3D, faceter);
            if (meshColl.VertexArray == null || meshColl.FaceArray == null)
                return;

            Point3dCollection verts = meshColl.VertexArray;
            Int32Collection faces = meshColl.FaceArray;

            // Count triangles to derive a sampling step that keeps within the budget
            int triCount = 0;
            int idx = 0;
            while (idx < faces.Count)
            {
                int n = faces[idx++];
                if (n >= 3)
                    triCount += n - 2;
                idx += n;
            }
            // Example: 3000 triangles against a budget of 540 gives step 5, so every fifth
            // triangle contributes edges.
            int step = Math.Max(1, triCount / budgetTri);

            var edges = new HashSet<(int, int)>();
            idx = 0;
            int tri = 0;
            while (idx < faces.Count)
            {
                int n = faces[idx++];
                if (n >= 3)
                {
                    // Fan triangles (v0, v[j-1], v[j]) are numbered across all faces, so sampling
                    // is spread evenly rather than restarting per face.
                    for (int j = 2; j < n && idx + j < faces.Count; j++, tri++)
                    {
                        if (tri % step == 0)
                        {
                            int v0 = faces[idx];
                            int v1 = faces[idx + j - 1];
                            int v2 = faces[idx + j];
                            // Triangles referencing an index outside the vertex array are ignored.
                            if (v0 < verts.Count && v1 < verts.Count && v2 < verts.Count)
                            {
                                AddEdge(edges, v0, v1);
                                AddEdge(edges, v1, v2);
                                AddEdge(edges, v2, v0);
                            }
                        }
                    }
                    idx += n;
                }
            }

            if (edges.Count == 0)
                return;

            // Flattens the unique edges into the paired-endpoint layout that DrawSubDMesh walks.
            var vertBuf = new Point3d[edges.Count * 2];
            int vi = 0;
            foreach (var (a, b) in edges)
            {
                vertBuf[vi++] = verts[a];
                vertBuf[vi++] = verts[b];
            }

            // Several nested solids of one block reference append to the same list under the
            // block's id.
            if (!meshData.TryGetValue(id, out var lines))
                meshData[id] = lines = new List<MeshHighlight>(1);

            lines.Add(new MeshHighlight
            {
                Vertices = vertBuf,
                EdgeCount = edges.Count,
                Transform = xform // Identity for standalone; block xform for nested
            });
        }
        catch { /* Best effort */ }
    }

    private static void AddEdge(HashSet<(int, int)> set, int a, int b)
    {
        // Storing the smaller index first makes (a,b) and (b,a) the same key, so an edge shared by
        // two triangles is drawn once.
        set.Add(a < b ? (a, b) : (b, a));
    }
}
