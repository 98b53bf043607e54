/*
 * CodeResolver turns a ribbon route name into the SideID of a feature assembly. It first tries an
 * exact, case-insensitive table lookup after dropping an optional "CADQTO_" prefix. If that
 * misses, it falls back to substring keyword rules, and it returns null when nothing matches.
 * PluginRuntime keeps one root ToolboxContext at a time. Start creates it and passes it to the
 * registered start callback, and Stop disposes it.
 */
using System;
using System.Collections.Generic;
using CadQuantityTakeoffToolbox;

namespace RibbonCommands
{

/// <summary>
/// 路由名 → 功能程序集 SideID。
/// </summary>
internal static class CodeResolver
{
    /// <summary>
    /// Keys are matched ignoring case, so "GLXDataTY" also matches "GLXDATATY". Several routes
    /// share one SideID: every "*_SL" route maps to IcTakeoff, AZ_M_SYS, AZ_M_TOPO and AZ_M_SCH all
    /// map to IcSystem, and AZ_M_PIPE and SZ_M_PIPE both map to IcPipe.
    /// </summary>
    private static readonly Dictionary<string, string> RouteToSideId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // ── GCL 建筑土建 ──
        { "TJ_M_ZHU",     "IcColumn" },
        { "TJ_M_LIANG",   "IcBeam" },
        { "TJ_M_BAN",     "IcSlab" },
        { "TJ_M_QIANG",   "IcWall" },
        { "TJ_M_LOUTI",   "IcStair" },
        { "TJ_M_DJJC",    "IcFoundation" },
        { "TJ_M_TXJC",    "IcStripFoundation" },
        { "TJ_M_CT",      "IcPileCap" },
        { "TJ_M_ZH",      "IcPile" },
        { "TJ_M_FB",      "IcRaft" },
        { "TJ_M_DC",      "IcCushion" },
        { "TJ_M_GZZ",     "IcTieColumn" },
        { "TJ_M_QL",      "IcRingBeam" },
        { "TJ_M_GL",      "IcLintel" },
        { "TJ_M_NEQ",     "IcParapet" },
        { "TJ_M_YP",      "IcCanopy" },
        { "TJ_M_SS",      "IcApron" },
        { "TJ_M_TJ",      "IcStep" },
        { "TJ_M_DK",      "IcSlabOpening" },
        { "TJ_M_JSK",     "IcSumpPit" },
        { "TJ_M_HJD",     "IcPostCastStrip" },
        { "TJ_M_TF",      "IcEarthwork" },
        // ── 钢筋 ──
        { "TJ_G_ZHU",     "IcRebarColumn" },
        { "TJ_G_LIANG",   "IcRebarBeam" },
        { "TJ_G_BAN",     "IcRebarSlab" },
        { "TJ_G_QIANG",   "IcRebarWall" },
        { "TJ_G_PREVIEW", "IcRebarView" },
        { "TJ_G_DRAW",    "IcRebarSheet" },
        // ── 统计 ──
        { "TJ_M_SL",      "IcTakeoff" },
        // ── GCL 安装 ──
        { "AZ_M_PIPE",    "IcPipe" },
        { "AZ_M_DUCT",    "IcDuct" },
        { "AZ_M_TRAY",    "IcCableTray" },
        { "AZ_M_CABLE",   "IcCable" },
        { "AZ_M_EQUIP",   "IcEquipment" },
        { "AZ_M_VALVE",   "IcValve" },
        { "AZ_M_FIXTURE", "IcFixture" },
        { "AZ_M_SUPPORT", "IcSupport" },
        { "AZ_M_SL",      "IcTakeoff" },
        { "AZ_M_SYS",     "IcSystem" },
        { "AZ_M_TOPO",    "IcSystem" },
        { "AZ_M_SCH",     "IcSystem" },
        // ── GCL 市政 ──
        { "SZ_M_ROAD",    "IcRoad" },
        { "SZ_M_PIPE",    "IcPipe" },
        { "SZ_M_WELL",    "IcManhole" },
        { "SZ_M_INLET",   "IcInlet" },
        { "SZ_M_CURB",    "IcCurb" },
        { "SZ_M_GUTTER",  "IcGutter" },
        { "SZ_M_WALK",    "IcSidewalk" },
        { "SZ_M_PCULV",   "IcPipeCulvert" },
        { "SZ_M_BCULV",   "IcBoxCulvert" },
        { "SZ_M_TUNNEL",  "IcTunnel" },
        { "SZ_M_DECK",    "IcBridge" },
        { "SZ_M_TREE",    "IcTree" },
        { "SZ_M_SHRUB",   "IcShrub" },
        { "SZ_M_LAWN",    "IcLawn" },
        { "SZ_M_PAVE",    "IcPaving" },
        { "SZ_M_FENCE",   "IcFence" },
        { "SZ_M_WALL",    "IcLandscapeWall" },
        { "SZ_M_ROCK",    "IcRockery" },
        { "SZ_M_POOLW",   "IcPoolWall" },
        { "SZ_M_POOLF",   "IcPoolFloor" },
        { "SZ_M_SL",      "IcTakeoff" },
        // ── GCL 装修 ──
        { "ZS_M_FLOOR",   "IcFloorFinish" },
        { "ZS_M_WALLF",   "IcWallFinish" },
        { "ZS_M_CEIL",    "IcCeiling" },
        { "ZS_M_SKIRT",   "IcSkirting" },
        { "ZS_M_PART",    "IcPartition" },
        { "ZS_M_DOOR",    "IcDoor" },
        { "ZS_M_WIN",     "IcWindow" },
        { "ZS_M_CURTAIN", "IcCurtainWall" },
        { "ZS_M_SL",      "IcTakeoff" },
        // ── 内置功能 ──
        { "BIMCSGL",   "BimParamManager" },
        { "GJK",       "ComponentLibrary" },
        { "BMAP",      "BimPropertyPalette" },
        { "GCLQDGL",   "BillOfQuantitiesManager" },
        { "ZBBZ",      "CoordinateLabel" },
        { "QDJC",      "IndustryLibraryQuery" },
        { "BGOCR",     "TableOcr" },
        { "GKBC",      "GapExtend" },
        { "PLG",       "StandpipeGenerate" },
        { "FGWTF",     "EarthworkGrid" },
        { "FHJS",      "CompositeCalculation" },
        { "SUMMARY",   "XDataSummary" },
        { "XEDIT",     "XDataEdit" },
        { "DUMPXDATA", "DumpXData" },
        { "XOF",       "XDataOverflow" },
        { "QCXDATA",   "ClearXData" },
        { "QLSXHDATA", "CleanInvalidXData" },
        { "FZZJCS",    "CostParams" },
        { "DUMPDICT",  "DumpNamedDict" },
        { "LCZCYY",    "ListRegApps" },
        { "BGWZJZ",    "TableTextAlign" },
        { "PLHBDWG",   "MergeDwgs" },
        { "BGBJ",      "TableEditor" },
        { "ZXPJ",      "MergeCollinearLines" },
        { "WLGXT",     "NetworkDiagram" },
        { "GLXDataTY", "HighlightXDataEntities" },
        { "AZ_WZZZ",   "IcTextMask" },
        { "AZ_QCMZ",   "IcTextMaskClear" },
    };

    /// <summary>路由名 → SideID；查不到也归不了类时返回 null。</summary>
    public static string Resolve(string route)
    {
        // A null route becomes an empty string. No key in the table is empty, so it misses the
        // table, and ResolveByKeyword then returns null.
        string s = route ?? string.Empty;
        // The prefix is stripped ignoring case, for example "cadqto_TJ_M_ZHU" becomes "TJ_M_ZHU"
        // and resolves to IcColumn.
        string concept = s.StartsWith("CADQTO_", StringComparison.OrdinalIgnoreCase) ? s.Substring("CADQTO_".Length) : s;
        if (RouteToSideId.TryGetValue(concept, out string sideId)) return sideId;
        // The keyword fallback only runs when the exact table lookup misses.
        return ResolveByKeyword(concept);
    }

    // ─── 通用回退：按大写关键词归类 ───
    private static string ResolveByKeyword(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Uppercasing once makes all of the ordinal Contains checks below case-insensitive.
        string u = name.ToUpperInvariant();
        // Any name containing "_G_" counts as rebar. For example, "XX_G_LIANG2" gives IcRebarBeam,
        // and a rebar name with no known member keyword defaults to IcRebarColumn.
        if (u.StartsWith("TJ_G_") || u.Contains("_G_"))
        {
            if (u.Contains("LIANG")) return "IcRebarBeam";
            if (u.Contains("BAN"))   return "IcRebarSlab";
            if (u.Contains("QIANG")) return "IcRebarWall";
            return "IcRebarColumn";
        }
        // The first match wins, so the order of these checks matters. "ZHUANG" is tested before
        // "ZHU", so "XX_ZHUANG" gives IcPile rather than IcColumn.
        if (u.Contains("LOUTI"))  return "IcStair";
        if (u.Contains("LADDER")) return "IcStair";
        if (u.Contains("ZHUANG") || u.Contains("PILE")) return "IcPile";
        if (u.Contains("ZHU"))  return "IcColumn";
        if (u.Contains("LIANG") || u.Contains("BEAM")) return "IcBeam";
        if (u.Contains("BAN")   || u.Contains("SLAB")) return "IcSlab";
        if (u.Contains("QIANG") || u.Contains("WALL")) return "IcWall";
        // Worked example: for "AZ_M_GUANDAO" none of the earlier keywords match, and GUAN gives
        // IcPipe.
        if (u.Contains("PIPE") || u.Contains("GUAN")) return "IcPipe";
        if (u.Contains("DUCT") || u.Contains("FENG")) return "IcDuct";
        if (u.Contains("TREE") || u.Contains("QIAO")) return "IcTree";
        if (u.Contains("DOOR") || u.Contains("MEN"))  return "IcDoor";
        if (u.Contains("WIN")  || u.Contains("CHUANG")) return "IcWindow";
        if (u.Contains("ROAD") || u.Contains("LU")) return "IcRoad";
        if (u.Contains("TF")   || u.Contains("EARTH")) return "IcEarthwork";
        // This is reached only when no earlier keyword matched. For example, "XX_SL" gives
        // IcTakeoff.
        if (u.Contains("SL")) return "IcTakeoff";
        return null;
    }
}

/// <summary>
/// 插件运行时。挂载时建一个根 ToolboxContext 并交给启动回调注册全局效果；
/// 卸载时整体 Dispose，回收全部全局注册。
/// </summary>
internal static class PluginRuntime
{
    /// <summary>
    /// A non-null value marks the runtime as running. It is the single root that Stop disposes.
    /// </summary>
    private static CadQuantityTakeoffToolbox.PluginKit.ToolboxContext _root;
    private static Action<CadQuantityTakeoffToolbox.PluginKit.ToolboxContext> _onStart;
    /// <summary>
    /// Counts every mount attempt that created a root, including ones whose callback threw.
    /// </summary>
    private static int _startCount;

    public static bool IsRunning() => _root != null;
    public static int GetEffectCount() => _root?.EffectCount ?? 0;
    public static int GetStartCount() => _startCount;

    /// <summary>
    /// Replaces any previous callback. It only affects later Start calls, not a root that is
    /// already mounted.
    /// </summary>
    public static void RegisterStartCallback(Action<CadQuantityTakeoffToolbox.PluginKit.ToolboxContext> callback) { _onStart = callback; }

    public static void Start()
    {
        // Repeated Start calls are no-ops until Stop clears the root.
        if (_root != null)
        {
            AppEntry.WriteDebugLog("PluginRuntime.Start：已在运行，跳过重复挂载");
            return;
        }
        _root = new CadQuantityTakeoffToolbox.PluginKit.ToolboxContext(null, "plugin-host");
        _startCount++;
        try
        {
            // A throwing callback is logged and swallowed. The root stays set, so IsRunning still
            // reports true and Stop still disposes whatever it holds.
            _onStart?.Invoke(_root);
        }
        catch (System.Exception ex)
        {
            AppEntry.WriteDebugLog("PluginRuntime.Start ✗ " + ex.GetType().Name + ": " + ex.Message);
        }
        // EffectCount is read after the callback, so the log shows how many effects that mount
        // left on the root.
        AppEntry.WriteDebugLog($"PluginRuntime.Start（第 {_startCount} 次，effectCount={_root.EffectCount}）");
    }

    public static void Stop()
    {
        // Stop is a no-op when the runtime is not running.
        var root = _root;
        if (root == null) return;
        // The field is cleared before Dispose. If Dispose throws, IsRunning already reports false
        // and a later Start builds a fresh root.
        _root = null;
        root.Dispose();
        AppEntry.WriteDebugLog("PluginRuntime.Stop：已逆序回收全部全局注册");
    }
}
}
