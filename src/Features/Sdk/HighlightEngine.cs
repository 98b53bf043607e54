/*
 * Highlights a set of drawing entities, given as hexadecimal handle strings, by registering a
 * drawable overrule on every Entity and regenerating the editor. Apply opens the handles in one
 * read transaction and sorts them into entities drawn in the highlight color and 3D solids,
 * regions, surfaces and bodies. For the 3D entities it builds down-sampled mesh edge lists keyed
 * by the id that will be drawn. The overrule then paints matched entities green, dims all others
 * gray, and overlays the stored edges as world lines. The static fields hold the one live overrule
 * and Escape message filter; Apply always calls Remove first, and Remove undoes both and
 * regenerates, either on request or after a double Escape.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Surface = Autodesk.AutoCAD.DatabaseServices.Surface;

namespace CadQuantityTakeoffToolbox.Features.Sdk
{
    /// <summary>
    /// Highlight engine based on a DrawableOverrule.
    ///
    /// Architecture:
    ///   - Block references and 2D entities: drawn in the highlight color.
    ///   - 3D Solids/Regions/Surfaces/Bodies (also inside blocks): faceted meshes,
    ///     down-sampled to an edge budget and drawn as WorldLines.
    ///
    /// Mark/clear flow:
    ///   Apply()  - registers the overrule for the given handles and regenerates.
    ///   Remove() - removes the overrule and regenerates.
    /// </summary>
    public static class HighlightEngine
    {
        /// <summary>
        /// The single registered overrule; null whenever no highlight is active, so Remove can run
        /// any number of times.
        /// </summary>
        private static HighlightOverrule _overrule;
        /// <summary>
        /// Created only when this field is null, so at most one filter is registered at a time.
        /// </summary>
        private static EscapeKeyMessageFilter _escapeListener;
        private static bool _active;

        /// <summary>
        /// Set true only after the overrule is registered, and cleared by Remove.
        /// </summary>
        internal static bool IsActive
        {
            get => _active;
            private set => _active = value;
        }

        /// <summary>
        /// Handles that don't parse as hexadecimal, aren't found or aren't entities are skipped
        /// silently. Null or empty input still clears the previous highlight because Remove runs
        /// first.
        /// </summary>
        public static void Apply(HashSet<string> handles)
        {
            Remove();
            if (handles is null || handles.Count == 0)
                return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
                return;

            var db = doc.Database;

            // Handles whose entities get the green color when drawn; uppercased and compared
            // case-insensitively against Handle.ToString() in the overrule.
            var wireframeHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Mesh edges keyed by the id whose drawing triggers them: the 3D entity itself, or the
            // block reference that contains it.
            var wireframePolylines = new Dictionary<ObjectId, List<HighlightGeometry>>();
            // 3D entities awaiting faceting, with the transform from their own coordinates to
            // world: identity for top-level entities, the block transform for block contents.
            var entity3DList = new List<(ObjectId id, Entity e, Matrix3d transform)>();

            // Phase 1: classify handles and resolve blocks
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var handle in handles)
                {
                    try
                    {
                        var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
                            continue;

                        if (entity is BlockReference block)
                        {
                            // The block itself is colored green, and 3D entities in its definition
                            // are queued under the block's id so their edges are drawn where the
                            // block is placed.
                            CollectBlockInstances(block, id, tr, entity3DList);
                            wireframeHandles.Add(handle.ToUpper());
                            continue;
                        }

                        // Solids, Regions, Surfaces, and Bodies use mesh faceting
                        if (entity is Solid3d || entity is Region || entity is Surface || entity is Body)
                        {
                            // Queued only, not added to wireframeHandles; becoming a key in
                            // wireframePolylines after faceting is what marks it in the overrule.
                            entity3DList.Add((id, entity, Matrix3d.Identity));
                            continue;
                        }

                        // Other entities are drawn directly in the highlight color
                        wireframeHandles.Add(handle.ToUpper());
                    }
                    catch { /* skip invalid handles */ }
                }

                var entity3DCount = entity3DList.Count;
                if (entity3DCount > 0)
                {
                    // Facet resolution divisor and total edge budget across all 3D entities.
                    var facetDivisor = entity3DCount == 1 ? 10 : 20;
                    // A single entity is faceted at extents/10 edge length, several at extents/20,
                    // and all of them share this edge budget.
                    var totalEdgeBudget = 1500;

                    // Per-entity edge budget proportional to the squared extents diagonal.
                    var extentsDiagonals = new double[entity3DCount];
                    var diagonalSquareSum = 0.0;
                    for (var i = 0; i < entity3DCount; i++)
                    {
                        var (_, e, _) = entity3DList[i];
                        var ext = e.GeometricExtents;
                        // This is the length of the bounding-box diagonal, not an area; it is squared only
                        // when summed for the budget weights.
                        extentsDiagonals[i] = (ext.MinPoint.GetVectorTo(ext.MaxPoint)).Length;
                        // Example: diagonals 3 and 4 give a sum of 9 + 16 = 25.
                        diagonalSquareSum += extentsDiagonals[i] * extentsDiagonals[i];
                    }

                    for (var i = 0; i < entity3DCount; i++)
                    {
                        var diagonalSquared = extentsDiagonals[i] * extentsDiagonals[i];
                        int perEntityEdges;
                        if (diagonalSquared > 0 && diagonalSquareSum > 0)
                        {
                            // Continuing the example, the entities get 1500*9/25 = 540 and
                            // 1500*16/25 = 960 edges. The floor of 50 lets the total exceed 1500:
                            // diagonals 1 and 10 give 14, raised to 50, plus 1485.
                            perEntityEdges = Math.Max(50,
                                (int)(totalEdgeBudget * diagonalSquared / diagonalSquareSum));
                        }
                        else
                        {
                            // Zero-size extents fall back to an equal share, e.g. three entities
                            // get 500 each.
                            perEntityEdges = Math.Max(50, totalEdgeBudget / entity3DCount);
                        }

                        var (id, entity, transform) = entity3DList[i];
                        Collect3DEntityEdges(entity, id, transform, wireframePolylines, perEntityEdges, facetDivisor, extentsDiagonals[i]);
                    }
                }

                // Only reads were made; committing ends the transaction normally.
                tr.Commit();
            }

            // Nothing resolvable: no overrule is registered and the earlier highlight stays
            // cleared.
            if (wireframeHandles.Count == 0 && wireframePolylines.Count == 0)
                return;

            _overrule = new HighlightOverrule(wireframeHandles, wireframePolylines);
            // Registered on the Entity class, so every entity drawn passes through its WorldDraw,
            // not only the targets.
            Overrule.AddOverrule(RXObject.GetClass(typeof(Entity)), _overrule, false);
            _active = true;

            // Listen for Escape through a Windows message filter to clear the highlight.
            if (_escapeListener is null)
            {
                _escapeListener = new EscapeKeyMessageFilter();
                // Application-wide Windows Forms filter that sees keyboard messages before they
                // are dispatched.
                System.Windows.Forms.Application.AddMessageFilter(_escapeListener);
            }

            // Regenerate so the overrule takes effect.
            doc.Editor.Regen();
        }

        /// <summary>
        /// Can be called when nothing is active; each step is guarded and failures during removal
        /// or regeneration are ignored.
        /// </summary>
        public static void Remove()
        {
            if (_overrule is not null)
            {
                try
                {
                    Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), _overrule);
                    // Dispose sets the flag that makes any later WorldDraw call return at once,
                    // and attempts removal again, ignoring failure.
                    _overrule.Dispose();
                }
                catch { }

                _overrule = null;
            }

            // The field is cleared before removal, so the next Apply installs a fresh filter even
            // if removal throws.
            var esc = _escapeListener;
            if (esc is not null)
            {
                _escapeListener = null;
                try
                {
                    System.Windows.Forms.Application.RemoveMessageFilter(esc);
                }
                catch { }
            }

            _active = false;

            // Regenerate so the normal display is restored.
            try
            {
                // With no active document the null-conditional skips the regeneration.
                Application.DocumentManager.MdiActiveDocument?.Editor.Regen();
            }
            catch { }
        }

        /// <summary>
        /// One batch of mesh edges: Vertices holds 2*EdgeCount points, where points 2k and 2k+1 are
        /// the ends of edge k, in the entity's own coordinates.
        /// </summary>
        private sealed class HighlightGeometry
        {
            public Point3d[] Vertices = null!;
            public int EdgeCount;
            public Matrix3d Transform;

            /// <summary>
            /// Top-level entities carry identity, letting the draw loop skip per-point transforms.
            /// </summary>
            public bool HasTransform => Transform != Matrix3d.Identity;
        }

        /// <summary>
        /// Queues 3D entities found directly in the block's definition, paired with the parent
        /// block's id and BlockTransform; other entities are left to the block's own drawing. Any
        /// failure abandons the rest of this block.
        /// </summary>
        private static void CollectBlockInstances(
            BlockReference block,
            ObjectId parentId,
            Transaction tr,
            List<(ObjectId id, Entity e, Matrix3d transform)> entity3DList)
        {
            try
            {
                var btr = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
                foreach (ObjectId innerId in btr)
                {
                    if (tr.GetObject(innerId, OpenMode.ForRead) is not Entity innerEntity)
                        continue;

                    if (innerEntity is Solid3d || innerEntity is Region || innerEntity is Surface || innerEntity is Body)
                    {
                        entity3DList.Add((parentId, innerEntity, block.BlockTransform));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Facets one 3D entity into a mesh, thins its triangles to about targetEdges, and stores
        /// the unique edges under parentId. A failure drops only this entity.
        /// </summary>
        private static void Collect3DEntityEdges(
            Entity entity,
            ObjectId parentId,
            Matrix3d transform,
            Dictionary<ObjectId, List<HighlightGeometry>> wireframePolylines,
            int targetEdges,
            int facetDivisor,
            double extents)
        {
            try
            {
                // Example: a 100-unit diagonal with divisor 10 gives 10-unit edges and a 1.5
                // surface deviation; small entities are clamped to 0.5-unit edges.
                var maxEdgeLen = Math.Max(0.5, extents / facetDivisor);

                var faceterData = new MeshFaceterData
                {
                    FaceterMeshType = 2,
                    FaceterDevSurface = maxEdgeLen * 0.15,
                    FaceterMaxEdgeLength = maxEdgeLen,
                    FaceterGridRatio = 2.0,
                    FaceterMaxGrid = 64
                };

                // FaceArray is a flat list in which each face is its vertex count followed by that
                // many vertex indices.
                var meshData = SubDMesh.GetObjectMesh(entity, faceterData);
                if (meshData.VertexArray is null || meshData.FaceArray is null)
                    return;

                var meshVertices = meshData.VertexArray;
                var faceArray = meshData.FaceArray;

                // First pass: count fan triangles per face
                var triangleCount = 0;
                var pos = 0;
                // A face with n vertices fans into n-2 triangles, e.g. a quad gives 2.
                while (pos < faceArray.Count)
                {
                    var vertCount = faceArray[pos++];
                    if (vertCount >= 3)
                        triangleCount += vertCount - 2;
                    pos += vertCount;
                }

                // Keeps every skipInterval-th triangle; 6000 triangles with a target of 1500 keep
                // every 4th. The target counts triangles, so each kept triangle adds up to three
                // edges before edges shared between triangles collapse.
                var skipInterval = Math.Max(1, triangleCount / targetEdges);
                var uniqueEdges = new HashSet<(int a, int b)>();
                pos = 0;
                var triangleIndex = 0;

                // Second pass: fan triangulation
                while (pos < faceArray.Count)
                {
                    var vertCount = faceArray[pos++];
                    if (vertCount >= 3)
                    {
                        // Triangle j of the fan is (first vertex, vertex j-1, vertex j); the bound
                        // stops reads past the end of the array.
                        for (var j = 2; j < vertCount && pos + j < faceArray.Count; j++)
                        {
                            // triangleIndex runs across all faces, so thinning is spread over the
                            // whole mesh instead of restarting per face.
                            if ((triangleIndex++ % skipInterval) == 0)
                            {
                                var i0 = faceArray[pos];
                                var i1 = faceArray[pos + j - 1];
                                var i2 = faceArray[pos + j];

                                // Indices outside the vertex array drop the triangle instead of
                                // throwing.
                                if (i0 < meshVertices.Count && i1 < meshVertices.Count && i2 < meshVertices.Count)
                                {
                                    AddUniqueEdge(uniqueEdges, i0, i1);
                                    AddUniqueEdge(uniqueEdges, i1, i2);
                                    AddUniqueEdge(uniqueEdges, i2, i0);
                                }
                            }
                        }

                        pos += vertCount;
                    }
                }

                if (uniqueEdges.Count == 0)
                    return;

                // Flattened into pairs for HighlightGeometry; HashSet enumeration order only
                // affects draw order.
                var edgePoints = new Point3d[uniqueEdges.Count * 2];
                var pointIndex = 0;
                foreach (var (i0, i1) in uniqueEdges)
                {
                    edgePoints[pointIndex++] = meshVertices[i0];
                    edgePoints[pointIndex++] = meshVertices[i1];
                }

                // A block holding several solids accumulates one entry per solid under the block's
                // id.
                if (!wireframePolylines.TryGetValue(parentId, out var list))
                    wireframePolylines[parentId] = list = new List<HighlightGeometry>(1);

                list.Add(new HighlightGeometry
                {
                    Vertices = edgePoints,
                    EdgeCount = uniqueEdges.Count,
                    Transform = transform
                });
            }
            catch { /* skip tessellation failures */ }
        }

        /// <summary>
        /// Stores each edge with the smaller index first, so (5,2) and (2,5) from neighbouring
        /// triangles count once.
        /// </summary>
        private static void AddUniqueEdge(HashSet<(int, int)> set, int a, int b)
        {
            set.Add(a < b ? (a, b) : (b, a));
        }

        // ── Overrule ─────────────────────────────────────────────────────

        private sealed class HighlightOverrule : DrawableOverrule, IDisposable
        {
            /// <summary>
            /// Assigned straight from Apply's collections, which are not changed after
            /// construction.
            /// </summary>
            private readonly HashSet<string> _wireframeHandles;
            private readonly Dictionary<ObjectId, List<HighlightGeometry>> _wireframePolylines;
            /// <summary>
            /// AutoCAD color index values used for highlighted and dimmed drawing.
            /// </summary>
            private const short ColorGreen = 3;
            private const short ColorGray = 8;
            private bool _disposed;

            /// <summary>
            /// Per-thread depth of drawing inside a highlighted entity. While a highlighted block
            /// reference draws its contents, nested entities see a nonzero depth and are painted
            /// green instead of gray. The constructor resets it only on the creating thread.
            /// </summary>
            [ThreadStatic]
            private static int t_innerDraw;

            public HighlightOverrule(HashSet<string> wireframeHandles,
                                     Dictionary<ObjectId, List<HighlightGeometry>> wireframePolylines)
            {
                _wireframeHandles = wireframeHandles;
                _wireframePolylines = wireframePolylines;
                t_innerDraw = 0;
            }

            /// <summary>
            /// Targets, owners of mesh edges and anything drawn inside them are green; everything
            /// else is gray. Mesh edges are drawn after the entity's normal graphics.
            /// </summary>
            public override bool WorldDraw(Drawable drawable, WorldDraw wd)
            {
                if (_disposed)
                    return false;

                if (drawable is not Entity entity)
                    return base.WorldDraw(drawable, wd);

                // Matched against wireframeHandles, whose comparer ignores case.
                var handle = entity.Handle.ToString();
                var isWireframeTarget = _wireframeHandles.Contains(handle);
                var hasWireframePolyline = _wireframePolylines.ContainsKey(entity.ObjectId);

                var innerDraw = t_innerDraw > 0;
                if (!isWireframeTarget && !hasWireframePolyline && !innerDraw)
                {
                    // Dim unrelated entities to gray — intentional distraction-free mode.
                    wd.SubEntityTraits.Color = ColorGray;
                    wd.SubEntityTraits.FillType = FillType.FillAlways;
                    return base.WorldDraw(drawable, wd);
                }

                wd.SubEntityTraits.Color = ColorGreen;
                wd.SubEntityTraits.FillType = FillType.FillAlways;

                // The finally block keeps the depth balanced if the base draw throws; otherwise
                // every later entity on this thread would stay green.
                t_innerDraw++;
                bool result;
                try
                {
                    result = base.WorldDraw(drawable, wd);
                }
                finally
                {
                    t_innerDraw--;
                }

                if (hasWireframePolyline)
                    DrawWireframePolylines(wd, entity);

                return result;
            }

            /// <summary>
            /// Draws each stored edge as a world line, moving points by the block transform when
            /// one is present.
            /// </summary>
            private void DrawWireframePolylines(WorldDraw wd, Entity entity)
            {
                if (!_wireframePolylines.TryGetValue(entity.ObjectId, out var polylines))
                    return;

                wd.SubEntityTraits.Color = ColorGreen;

                foreach (var pl in polylines)
                {
                    var verts = pl.Vertices;
                    var count = pl.EdgeCount;
                    var t = pl.Transform;

                    for (var j = 0; j < count; j++)
                    {
                        var p0 = verts[j * 2];
                        var p1 = verts[j * 2 + 1];

                        if (pl.HasTransform)
                        {
                            p0 = p0.TransformBy(t);
                            p1 = p1.TransformBy(t);
                        }

                        // Length is measured after the transform, so a scaled block changes which
                        // edges are skipped.
                        if (p0.DistanceTo(p1) <= 0.3)
                            continue;

                        wd.Geometry.WorldLine(p0, p1);
                    }
                }
            }

            /// <summary>
            /// Runs its body once; the flag stops WorldDraw from drawing even if removing the
            /// overrule fails.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                    return;

                _disposed = true;

                try
                {
                    Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), this);
                }
                catch { }
            }
        }

        // Windows message filter that clears the highlight when Escape is
        // pressed twice within 1.5 seconds.
        private sealed class EscapeKeyMessageFilter : System.Windows.Forms.IMessageFilter
        {
            /// <summary>
            /// Starts at DateTime.MinValue, so the first Escape only records its time.
            /// </summary>
            private DateTime _lastKeyDownTime;

            public bool PreFilterMessage(ref System.Windows.Forms.Message message)
            {
                if (message.Msg == 0x0100 /*WM_KEYDOWN*/ && (int)message.WParam == 27 /*VK_ESCAPE*/)
                {
                    // Example: presses at 0.0 s and 1.2 s clear the highlight; presses at 0.0 s
                    // and 2.0 s only make the second the new start.
                    if ((DateTime.Now - _lastKeyDownTime).TotalSeconds < 1.5)
                    {
                        // Remove also unregisters this filter from inside its own callback.
                        HighlightEngine.Remove();
                        _lastKeyDownTime = DateTime.MinValue; // reset so next press starts over
                        return true; // swallow the second Escape
                    }
                    _lastKeyDownTime = DateTime.Now;
                }
                return false;
            }
        }
    }
}
