/*
 * Turns a command key into an icon name. Resolve strips an optional CADQTO_ prefix and looks the
 * rest up in a fixed table that ignores case. Only when the table has no entry does it fall back
 * to Guess, which matches fragments of the key in a set order. The static constructor builds the
 * table once, and it is only read afterwards. A null or empty key yields null.
 */
using System;
using System.Collections.Generic;
using CadQuantityTakeoffToolbox;
namespace RibbonCommands;
internal static class BlockKeyResolver
{
    /// <summary>
    /// Keys are compared ignoring case, so "tj_m_zhu" and "TJ_M_ZHU" find the same entry. Several
    /// keys share an icon: every *_SL key maps to IcTakeoff, and AZ_M_SYS, AZ_M_TOPO and AZ_M_SCH
    /// all map to IcSystem.
    /// </summary>
    private static readonly Dictionary<string, string> Map;
    static BlockKeyResolver()
    {
        // Add throws on a key that is already present, and with the OrdinalIgnoreCase comparer
        // that includes keys differing only in case. Such a throw in the static constructor makes
        // the whole type unusable, so each new key must be unique.
        Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        dictionary.Add("TJ_M_ZHU", "IcColumn");
        dictionary.Add("TJ_M_LIANG", "IcBeam");
        dictionary.Add("TJ_M_BAN", "IcSlab");
        dictionary.Add("TJ_M_QIANG", "IcWall");
        dictionary.Add("TJ_M_LOUTI", "IcStair");
        dictionary.Add("TJ_M_DJJC", "IcFoundation");
        dictionary.Add("TJ_M_TXJC", "IcStripFoundation");
        dictionary.Add("TJ_M_CT", "IcPileCap");
        dictionary.Add("TJ_M_ZH", "IcPile");
        dictionary.Add("TJ_M_FB", "IcRaft");
        dictionary.Add("TJ_M_DC", "IcCushion");
        dictionary.Add("TJ_M_GZZ", "IcTieColumn");
        dictionary.Add("TJ_M_QL", "IcRingBeam");
        dictionary.Add("TJ_M_GL", "IcLintel");
        dictionary.Add("TJ_M_NEQ", "IcParapet");
        dictionary.Add("TJ_M_YP", "IcCanopy");
        dictionary.Add("TJ_M_SS", "IcApron");
        dictionary.Add("TJ_M_TJ", "IcStep");
        dictionary.Add("TJ_M_DK", "IcSlabOpening");
        dictionary.Add("TJ_M_JSK", "IcSumpPit");
        dictionary.Add("TJ_M_HJD", "IcPostCastStrip");
        dictionary.Add("TJ_M_TF", "IcEarthwork");
        dictionary.Add("TJ_G_ZHU", "IcRebarColumn");
        dictionary.Add("TJ_G_LIANG", "IcRebarBeam");
        dictionary.Add("TJ_G_BAN", "IcRebarSlab");
        dictionary.Add("TJ_G_QIANG", "IcRebarWall");
        dictionary.Add("TJ_G_PREVIEW", "IcRebarView");
        dictionary.Add("TJ_G_DRAW", "IcRebarSheet");
        dictionary.Add("TJ_M_SL", "IcTakeoff");
        dictionary.Add("AZ_M_PIPE", "IcPipe");
        dictionary.Add("AZ_M_DUCT", "IcDuct");
        dictionary.Add("AZ_M_TRAY", "IcCableTray");
        dictionary.Add("AZ_M_CABLE", "IcCable");
        dictionary.Add("AZ_M_EQUIP", "IcEquipment");
        dictionary.Add("AZ_M_VALVE", "IcValve");
        dictionary.Add("AZ_M_FIXTURE", "IcFixture");
        dictionary.Add("AZ_M_SUPPORT", "IcSupport");
        dictionary.Add("AZ_M_SL", "IcTakeoff");
        dictionary.Add("AZ_M_SYS", "IcSystem");
        dictionary.Add("AZ_M_TOPO", "IcSystem");
        dictionary.Add("AZ_M_SCH", "IcSystem");
        dictionary.Add("SZ_M_ROAD", "IcRoad");
        dictionary.Add("SZ_M_PIPE", "IcPipe");
        dictionary.Add("SZ_M_WELL", "IcManhole");
        dictionary.Add("SZ_M_INLET", "IcInlet");
        dictionary.Add("SZ_M_CURB", "IcCurb");
        dictionary.Add("SZ_M_GUTTER", "IcGutter");
        dictionary.Add("SZ_M_WALK", "IcSidewalk");
        dictionary.Add("SZ_M_PCULV", "IcPipeCulvert");
        dictionary.Add("SZ_M_BCULV", "IcBoxCulvert");
        dictionary.Add("SZ_M_TUNNEL", "IcTunnel");
        dictionary.Add("SZ_M_DECK", "IcBridge");
        dictionary.Add("SZ_M_TREE", "IcTree");
        dictionary.Add("SZ_M_SHRUB", "IcShrub");
        dictionary.Add("SZ_M_LAWN", "IcLawn");
        dictionary.Add("SZ_M_PAVE", "IcPaving");
        dictionary.Add("SZ_M_FENCE", "IcFence");
        dictionary.Add("SZ_M_WALL", "IcLandscapeWall");
        dictionary.Add("SZ_M_ROCK", "IcRockery");
        dictionary.Add("SZ_M_POOLW", "IcPoolWall");
        dictionary.Add("SZ_M_POOLF", "IcPoolFloor");
        dictionary.Add("SZ_M_SL", "IcTakeoff");
        dictionary.Add("ZS_M_FLOOR", "IcFloorFinish");
        dictionary.Add("ZS_M_WALLF", "IcWallFinish");
        dictionary.Add("ZS_M_CEIL", "IcCeiling");
        dictionary.Add("ZS_M_SKIRT", "IcSkirting");
        dictionary.Add("ZS_M_PART", "IcPartition");
        dictionary.Add("ZS_M_DOOR", "IcDoor");
        dictionary.Add("ZS_M_WIN", "IcWindow");
        dictionary.Add("ZS_M_CURTAIN", "IcCurtainWall");
        dictionary.Add("ZS_M_SL", "IcTakeoff");
        dictionary.Add("BIMCSGL", "BimParamManager");
        dictionary.Add("GJK", "ComponentLibrary");
        dictionary.Add("BMAP", "BimPropertyPalette");
        dictionary.Add("GCLQDGL", "BillOfQuantitiesManager");
        dictionary.Add("ZBBZ", "CoordinateLabel");
        dictionary.Add("QDJC", "IndustryLibraryQuery");
        dictionary.Add("BGOCR", "TableOcr");
        dictionary.Add("GKBC", "GapExtend");
        dictionary.Add("PLG", "StandpipeGenerate");
        dictionary.Add("FGWTF", "EarthworkGrid");
        dictionary.Add("FHJS", "CompositeCalculation");
        dictionary.Add("SUMMARY", "XDataSummary");
        dictionary.Add("XEDIT", "XDataEdit");
        dictionary.Add("DUMPXDATA", "DumpXData");
        dictionary.Add("XOF", "XDataOverflow");
        dictionary.Add("QCXDATA", "ClearXData");
        dictionary.Add("QLSXHDATA", "CleanInvalidXData");
        dictionary.Add("FZZJCS", "CostParams");
        dictionary.Add("DUMPDICT", "DumpNamedDict");
        dictionary.Add("LCZCYY", "ListRegApps");
        dictionary.Add("BGWZJZ", "TableTextAlign");
        dictionary.Add("PLHBDWG", "MergeDwgs");
        dictionary.Add("BGBJ", "TableEditor");
        dictionary.Add("ZXPJ", "MergeCollinearLines");
        dictionary.Add("WLGXT", "NetworkDiagram");
        dictionary.Add("GLXDataTY", "HighlightXDataEntities");
        dictionary.Add("AZ_WZZZ", "IcTextMask");
        dictionary.Add("AZ_QCMZ", "IcTextMaskClear");
        Map = dictionary;
    }
    public static string Resolve(string key)
    {
        // A null key becomes empty, which finds no entry, so Guess returns null.
        string text = key ?? string.Empty;
        // Only one leading CADQTO_ is removed, in any case: "cadqto_TJ_M_ZHU" becomes "TJ_M_ZHU"
        // and resolves to IcColumn.
        string bareKey = (text.StartsWith("CADQTO_", StringComparison.OrdinalIgnoreCase) ? text.Substring("CADQTO_".Length) : text);
        if (Map.TryGetValue(bareKey, out var value))
        {
            return value;
        }
        // Guess receives the stripped key, so the prefix never affects which fragment matches.
        return Guess(bareKey);
    }
    private static string Guess(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        // Upper-casing lets the fragment checks below match whatever the input's case.
        string text = key.ToUpperInvariant();
        // Any key containing _G_ is settled inside this branch and never reaches the general
        // checks. For example, "TJ_G_LIANG2" gives IcRebarBeam while "TJ_M_LIANG2" falls through
        // to IcBeam, and an unrecognised rebar key defaults to IcRebarColumn.
        if (text.StartsWith("TJ_G_") || text.Contains("_G_"))
        {
            if (text.Contains("LIANG"))
            {
                return "IcRebarBeam";
            }
            if (text.Contains("BAN"))
            {
                return "IcRebarSlab";
            }
            if (text.Contains("QIANG"))
            {
                return "IcRebarWall";
            }
            return "IcRebarColumn";
        }
        if (text.Contains("LOUTI"))
        {
            return "IcStair";
        }
        if (text.Contains("LADDER"))
        {
            return "IcStair";
        }
        // ZHUANG is tested before ZHU because it contains ZHU. "TJ_M_ZHUANG" must give IcPile, and
        // swapping the two checks would turn it into IcColumn.
        if (text.Contains("ZHUANG") || text.Contains("PILE"))
        {
            return "IcPile";
        }
        if (text.Contains("ZHU"))
        {
            return "IcColumn";
        }
        if (text.Contains("LIANG") || text.Contains("BEAM"))
        {
            return "IcBeam";
        }
        if (text.Contains("BAN") || text.Contains("SLAB"))
        {
            return "IcSlab";
        }
        if (text.Contains("QIANG") || text.Contains("WALL"))
        {
            return "IcWall";
        }
        if (text.Contains("PIPE") || text.Contains("GUAN"))
        {
            return "IcPipe";
        }
        if (text.Contains("DUCT") || text.Contains("FENG"))
        {
            return "IcDuct";
        }
        if (text.Contains("TREE") || text.Contains("QIAO"))
        {
            return "IcTree";
        }
        if (text.Contains("DOOR") || text.Contains("MEN"))
        {
            return "IcDoor";
        }
        if (text.Contains("WIN") || text.Contains("CHUANG"))
        {
            return "IcWindow";
        }
        if (text.Contains("ROAD") || text.Contains("LU"))
        {
            return "IcRoad";
        }
        if (text.Contains("TF") || text.Contains("EARTH"))
        {
            return "IcEarthwork";
        }
        // The first match wins, so the short fragments LU, TF and SL only see keys that every
        // earlier check rejected. "TJ_M_SLAB" contains SL but has already returned IcSlab at the
        // SLAB check, so moving this test up would change its result to IcTakeoff.
        if (text.Contains("SL"))
        {
            return "IcTakeoff";
        }
        // Null means no icon could be derived, the same result an empty key gets.
        return null;
    }
}
