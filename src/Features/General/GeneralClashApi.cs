/*
 * The general package's clash route (general.clash.check), which the MCP server's clash_check tool
 * calls: the same pairwise contact solver as the QTOCLASH menu, over the model-space solids picked
 * by handle or layer, answered with the pairs and the solver's counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class GeneralClashApi
{
    public static readonly FeatureApiOperation Operation = new()
    {
        Route = "general.clash.check",
        Title = "三维实体碰撞检查",
        Description = "模型空间三维实体两两求接触（贴合面积）与相交（穿透深度），与菜单「碰撞检查」同一求解器。只读。",
        ArgsSchema = "{\"type\":\"object\",\"properties\":{"
            + "\"layers\":{\"type\":\"array\"},\"handles\":{\"type\":\"array\"},\"tolerance\":{\"type\":\"number\"},"
            + "\"verify\":{\"type\":\"boolean\"},\"minPenetration\":{\"type\":\"number\"},\"minArea\":{\"type\":\"number\"},"
            + "\"limit\":{\"type\":\"integer\"}}}",
        ReadOnly = true,
        ReplacesRoutes = new[] { "CADQTO_QTOCLASH" }
    };

    public static FeatureApiResult Invoke(JsonElement args)
    {
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return FeatureApiResult.Fail("没有活动图纸");
        var db = doc.Database;
        var handles = FeatureApiArgs.Array(args, "handles").Select(h => h.ToString()).ToList();
        var layers = new HashSet<string>(FeatureApiArgs.Array(args, "layers").Select(l => l.ToString()), StringComparer.OrdinalIgnoreCase);
        int limit = FeatureApiArgs.Int(args, "limit", 200);
        var options = new ContactSolveOptions
        {
            Tolerance = FeatureApiArgs.Double(args, "tolerance", 1.0),
            VerifyInterpenetration = FeatureApiArgs.Bool(args, "verify", true),
            MinPenetration = FeatureApiArgs.Double(args, "minPenetration", 0),
            MinArea = FeatureApiArgs.Double(args, "minArea", 0),
        };
        using var tr = db.TransactionManager.StartTransaction();
        var solids = new List<Solid3d>();
        if (handles.Count > 0)
        {
            foreach (var h in handles)
            {
                var id = XDataManager.ResolveHandle(db, h);
                if (!id.IsNull && tr.GetObject(id, OpenMode.ForRead) is Solid3d s) solids.Add(s);
            }
        }
        else
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is Solid3d s && (layers.Count == 0 || layers.Contains(s.Layer)))
                    solids.Add(s);
        }
        var r = SolidContactIndex.Solve(solids, options);
        var pairs = r.Pairs.Take(limit <= 0 ? int.MaxValue : limit).Select(p => new Dictionary<string, object?>
        {
            ["a"] = p.A.Handle.ToString(), ["b"] = p.B.Handle.ToString(), ["kind"] = p.Kind.ToString(),
            ["area"] = p.Area, ["penetrationDepth"] = p.PenetrationDepth, ["verified"] = p.Verified,
            ["overlap"] = new[] { p.OverlapX, p.OverlapY, p.OverlapZ },
        }).ToList();
        tr.Commit();
        return FeatureApiResult.Success(new Dictionary<string, object?>
        {
            ["count"] = r.Pairs.Count, ["pairs"] = pairs, ["solids"] = r.Solids, ["naivePairs"] = r.NaivePairs,
            ["testedPairs"] = r.TestedPairs, ["verifiedPairs"] = r.VerifiedPairs, ["refuted"] = r.Refuted,
            ["kernelCalls"] = r.KernelCalls, ["truncated"] = pairs.Count < r.Pairs.Count, ["unit"] = db.Insunits.ToString(),
        });
    }
}
