/*
 * Sets up the add-in's industry modules behind a single entry point and routes API calls to them.
 * Activate wraps the context with a tab router, then activates the five modules in a fixed order.
 * Each module is guarded on its own, so one that throws is only skipped. `_activated` and
 * `_partIds` keep that order and are the only state that SelfTest, ApiOperations and ApiInvoke
 * read. Routes are therefore only reachable after Activate has run, and when two modules declare
 * the same route, the one activated earlier wins.
 */
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Fitout;
using CadQuantityTakeoffToolbox.Features.General;
using CadQuantityTakeoffToolbox.Features.Mep;
using CadQuantityTakeoffToolbox.Features.Municipal;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features;

public sealed class FeaturesEntry : IFeature, IFeatureSelfTest, IFeatureApi
{
    /// <summary>
    /// Only modules whose Activate returned normally are added, so every later lookup sees
    /// successful modules only.
    /// </summary>
    readonly List<IFeature> _activated = new();
    /// <summary>
    /// Holds the lower-cased part id of each entry in `_activated`, at the same index.
    /// </summary>
    readonly List<string> _partIds = new();
    public IReadOnlyList<string> PartIds { get { return _partIds; } }

    public IReadOnlyList<IFeature> Parts { get { return _activated; } }

    public void Activate(FeatureContext context)
    {
        // With a null context nothing is registered or activated, so both lists stay empty and
        // ApiInvoke fails for every route.
        if (context == null) return;
        var ctx = context.WithTabRouter(FamilyTabs.Of);       // 族名 → 主标签（见 FamilyTabs）

        // 登记开口回填所需的模型族规格，并在激活各行业之前启动开口监听。
        Model3DOpeningBinder.Register(FitoutModelKinds.Specs);
        Model3DOpeningWatcher.Start();

        // The order here is the order of `_activated`, which decides which module answers a route
        // that more than one of them declares.
        ActivateOne(ctx, new GeneralFeature());
        ActivateOne(ctx, new CivilFeature());
        ActivateOne(ctx, new MepFeature());
        ActivateOne(ctx, new FitoutFeature());
        ActivateOne(ctx, new MunicipalFeature());

        // Written both to the local debug file and to the host log service.
        Log($"[单入口] 激活完成：{_activated.Count}/5 个行业");
        context.Services.Log($"[Features] 单入口激活完成：{_activated.Count}/5 个行业");
    }

    /// <summary>
    /// 局部 try 包裹：任一行业激活抛异常只跳过它。
    /// feature 实现 IFeatureApi 时，激活之前先把它的每条未填 FeatureId 的路由填成所属 Part（类型名去掉 Feature 后缀的小写形式）。
    /// </summary>
    void ActivateOne(FeatureContext context, IFeature feature)
    {
        // Example: `CivilFeature` gives part name "Civil" and part id "civil"; a type name without
        // the suffix is used whole.
        var t = feature.GetType();
        string name = t.FullName!;
        string partName = t.Name.EndsWith("Feature", System.StringComparison.Ordinal)
            ? t.Name[..^"Feature".Length] : t.Name;
        try
        {
            // Routes are filled in before Activate, so the module already sees its own id while it
            // activates; routes that already carry an id keep it.
            if (feature is IFeatureApi featureApi && featureApi.ApiOperations != null)
                foreach (var op in featureApi.ApiOperations)
                    if (op != null && string.IsNullOrEmpty(op.FeatureId))
                        op.FeatureId = partName.ToLowerInvariant();
            feature.Activate(context);
            // Reached only when Activate did not throw; a failed module is added to neither list,
            // so its routes are never dispatched.
            _activated.Add(feature);
            _partIds.Add(partName.ToLowerInvariant());
        }
        catch (System.Exception ex)
        {
            Log($"[{name}] 激活失败：{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            context.Services.Log($"[Features] {name} 激活失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 把各行业自检文本合成一条摘要，每段前带行业的类型名。
    /// </summary>
    public string SelfTest()
    {
        // Modules that do not implement IFeatureSelfTest add nothing, so if none of the active
        // modules do, the failure text is returned even though some activated.
        var parts = new List<string>();
        foreach (var f in _activated.OfType<IFeatureSelfTest>())
            parts.Add(ShortName(f) + "：" + (f.SelfTest() ?? "(空)"));
        if (parts.Count == 0)
            return "**未通过**：没有任何行业被激活（详见日志）";
        return string.Join(" ｜ ", parts);
    }

    // ===========================================================
    // IFeatureApi 转发：合并每个已激活 part 的路由
    // ===========================================================

    public IReadOnlyList<FeatureApiOperation> ApiOperations =>
        _activated.OfType<IFeatureApi>()
            .SelectMany(a => a.ApiOperations ?? System.Array.Empty<FeatureApiOperation>()).ToList();

    /// <summary>
    /// The route is matched ordinally and case-sensitively against each active module's declared
    /// routes. The first match in activation order gets the call, with argsJson passed on
    /// unchanged. The merged ApiOperations list is rebuilt on every access, so it is not used here.
    /// </summary>
    public FeatureApiResult ApiInvoke(string route, string argsJson)
    {
        if (string.IsNullOrWhiteSpace(route))
            return FeatureApiResult.Fail("route 不能为空");
        foreach (var part in _activated.OfType<IFeatureApi>())
        {
            var ops = part.ApiOperations;
            if (ops is null) continue;
            if (ops.Any(o => string.Equals(o?.Route, route, System.StringComparison.Ordinal)))
                return part.ApiInvoke(route, argsJson);
        }
        return FeatureApiResult.Fail("未知路由：" + route + "（当前已激活：" + string.Join("、", _activated.OfType<IFeatureApi>().Select(ShortName)) + "）");
    }

    // ===========================================================
    // 日志
    // ===========================================================

    private static void Log(string message)
    {
        try
        {
            // Appends a timestamped line to a file under the user's local application-data folder.
            string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CadQto");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "cadqto_debug.log"),
                "[" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message + System.Environment.NewLine);
        }
        catch { }
    }

    private static string ShortName(object o) => o.GetType().Name;
}
