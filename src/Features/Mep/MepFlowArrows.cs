/*
 * 回路流向箭头（检查回路用）：按 MepFlow 推出的流向，在回路每段管的中点画一个小三角箭头
 * （闭合多段线，图层 CADQTO-FlowArrow）；Erase 删掉该图层上的全部箭头。
 * 拓扑坐标是米，画图时按图纸单位（INSUNITS）换回图纸坐标。
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// Draw and Erase are linked only by LayerName. Erase removes everything on that layer in the
/// current space, whatever created it.
/// </summary>
public static class MepFlowArrows
{
    /// <summary>箭头所在的辅助图层。</summary>
    public const string LayerName = "CADQTO-FlowArrow";

    /// <summary>画一条回路的流向箭头，返回画出的个数（立管等平面上无方向的段不画）。</summary>
    public static int Draw(Document doc, MepTopology topology, MepCircuit circuit, int colorIndex)
    {
        if (doc is null || topology is null || circuit is null) return 0;
        // Each key is an edge index. A positive value runs from StartNode to EndNode, and any
        // other value runs the opposite way. An empty result returns before the document is
        // locked.
        var directions = MepFlow.Directions(topology, circuit, out _);
        if (directions.Count == 0) return 0;
        var db = doc.Database;
        // 拓扑坐标（米）÷ 每图纸单位的米数 = 图纸坐标
        var unitsPerMeter = 1.0 / TakeoffUnits.MetersPerUnit((int)db.Insunits);
        var count = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layerId = AuxLayerHelper.EnsureAuxLayer(db, tr, LayerName, (short)colorIndex);
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            foreach (var pair in directions)
            {
                var edge = topology.Edges[pair.Key];
                var from = topology.Nodes[pair.Value > 0 ? edge.StartNode : edge.EndNode];
                var to = topology.Nodes[pair.Value > 0 ? edge.EndNode : edge.StartNode];
                var dx = (to.X - from.X) * unitsPerMeter;
                var dy = (to.Y - from.Y) * unitsPerMeter;
                var planLength = Math.Sqrt(dx * dx + dy * dy);
                // Vertical runs such as risers have no plan length; they are skipped and not
                // counted.
                if (planLength < 1e-6) continue;
                // 箭头长取段长的 1/5，最多 0.3 m；宽为长的一半
                var size = Math.Min(planLength * 0.2, 0.3 * unitsPerMeter);
                double ux = dx / planLength, uy = dy / planLength;
                var mx = (from.X + to.X) / 2 * unitsPerMeter;
                var my = (from.Y + to.Y) / 2 * unitsPerMeter;
                var arrow = new Polyline();
                // The tip sits size/2 ahead of the midpoint along (ux, uy). The two base corners
                // sit size/2 behind it, each size/4 to either side along the perpendicular (−uy,
                // ux), which centres the triangle on the midpoint.
                arrow.AddVertexAt(0, new Point2d(mx + ux * size / 2, my + uy * size / 2), 0, 0, 0);
                arrow.AddVertexAt(1, new Point2d(mx - ux * size / 2 - uy * size / 4, my - uy * size / 2 + ux * size / 4), 0, 0, 0);
                arrow.AddVertexAt(2, new Point2d(mx - ux * size / 2 + uy * size / 4, my - uy * size / 2 - ux * size / 4), 0, 0, 0);
                arrow.Closed = true;
                // The flat polyline is raised to the segment's mean height, converted to drawing
                // units.
                arrow.Elevation = (from.Z + to.Z) / 2 * unitsPerMeter;
                arrow.LayerId = layerId;
                arrow.ColorIndex = colorIndex;
                space.AppendEntity(arrow);
                tr.AddNewlyCreatedDBObject(arrow, true);
                count++;
            }
            tr.Commit();
        }
        return count;
    }

    /// <summary>删掉当前空间里箭头图层上的全部图元，返回删除的个数。</summary>
    public static int Erase(Document doc)
    {
        if (doc is null) return 0;
        var db = doc.Database;
        var victims = new List<ObjectId>();
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            // Matching entities are only collected here and erased in a second pass once
            // enumeration has finished. The layer name is compared ignoring case, and only the
            // current space is searched.
            foreach (ObjectId id in space)
                if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Entity entity
                    && string.Equals(entity.Layer, LayerName, StringComparison.OrdinalIgnoreCase))
                    victims.Add(id);
            foreach (var id in victims)
                tr.GetObject(id, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        return victims.Count;
    }
}
