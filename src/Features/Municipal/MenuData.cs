using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>市政专业菜单。</summary>
internal static class MenuData
{
    /// <summary>
    /// Each entry pairs a menu group, a display label and a command name; the label repeats the
    /// command name in brackets, so renaming a command means editing both strings. Groups 7 to 12
    /// restart their label numbering at 1 rather than carrying the group prefix, unlike groups 1 to
    /// 6.
    /// </summary>
    public static readonly MenuEntry[] Entries =
    [
        // 1.市政算量 / 2.市政规则 / 3.市政校核
        new MenuEntry("1.市政算量", "1.1从选中算量(SZ_XZ)", "SZ_XZ"),
        new MenuEntry("1.市政算量", "1.2全图算量(SZ_QT)", "SZ_QT"),
        new MenuEntry("2.市政规则", "2.1规则库(SZ_GZ)", "SZ_GZ"),
        new MenuEntry("2.市政规则", "2.2拉黑图层(SZ_LH)", "SZ_LH"),
        new MenuEntry("3.市政校核", "3.1自检(SZ_ZJ)", "SZ_ZJ"),
        // 4.市政建模
        new MenuEntry("4.市政建模", "4.1道路(SZ_M_ROAD)", "SZ_M_ROAD"),
        new MenuEntry("4.市政建模", "4.2管道(SZ_M_PIPE)", "SZ_M_PIPE"),
        new MenuEntry("4.市政建模", "4.3检查井(SZ_M_WELL)", "SZ_M_WELL"),
        new MenuEntry("4.市政建模", "4.4雨水口(SZ_M_INLET)", "SZ_M_INLET"),
        new MenuEntry("4.市政建模", "4.5路缘石(SZ_M_CURB)", "SZ_M_CURB"),
        new MenuEntry("4.市政建模", "4.6排水沟(SZ_M_GUTTER)", "SZ_M_GUTTER"),
        new MenuEntry("4.市政建模", "4.7人行道(SZ_M_WALK)", "SZ_M_WALK"),
        new MenuEntry("4.市政建模", "4.8管涵(SZ_M_PCULV)", "SZ_M_PCULV"),
        new MenuEntry("4.市政建模", "4.9箱涵(SZ_M_BCULV)", "SZ_M_BCULV"),
        new MenuEntry("4.市政建模", "4.10隧道(SZ_M_TUNNEL)", "SZ_M_TUNNEL"),
        new MenuEntry("4.市政建模", "4.11桥面铺装(SZ_M_DECK)", "SZ_M_DECK"),
        // 5.园林建模
        new MenuEntry("5.园林建模", "5.1乔木(SZ_M_TREE)", "SZ_M_TREE"),
        new MenuEntry("5.园林建模", "5.2灌木(SZ_M_SHRUB)", "SZ_M_SHRUB"),
        new MenuEntry("5.园林建模", "5.3草坪(SZ_M_LAWN)", "SZ_M_LAWN"),
        new MenuEntry("5.园林建模", "5.4园路铺装(SZ_M_PAVE)", "SZ_M_PAVE"),
        new MenuEntry("5.园林建模", "5.5围栏(SZ_M_FENCE)", "SZ_M_FENCE"),
        new MenuEntry("5.园林建模", "5.6景墙(SZ_M_WALL)", "SZ_M_WALL"),
        new MenuEntry("5.园林建模", "5.7假山(SZ_M_ROCK)", "SZ_M_ROCK"),
        new MenuEntry("5.园林建模", "5.8水池池壁(SZ_M_POOLW)", "SZ_M_POOLW"),
        new MenuEntry("5.园林建模", "5.9水池池底(SZ_M_POOLF)", "SZ_M_POOLF"),
        // 6.市政模型（模型算量）
        new MenuEntry("6.市政模型", "6.1模型算量(SZ_M_SL)", "SZ_M_SL"),
        // 7.桥梁建模
        new MenuEntry("7.桥梁建模", "1.桥梁桩基(SZ_M_QPILE)", "SZ_M_QPILE"),
        new MenuEntry("7.桥梁建模", "2.桥墩(SZ_M_PIER)", "SZ_M_PIER"),
        new MenuEntry("7.桥梁建模", "3.盖梁(SZ_M_PCAP)", "SZ_M_PCAP"),
        new MenuEntry("7.桥梁建模", "4.梁体(SZ_M_GIRDER)", "SZ_M_GIRDER"),
        new MenuEntry("7.桥梁建模", "5.支座(SZ_M_BEARING)", "SZ_M_BEARING"),
        new MenuEntry("7.桥梁建模", "6.伸缩缝(SZ_M_EJOINT)", "SZ_M_EJOINT"),
        new MenuEntry("7.桥梁建模", "7.桥梁护栏(SZ_M_BPARA)", "SZ_M_BPARA"),
        // 8.隧道建模
        new MenuEntry("8.隧道建模", "1.洞门(SZ_M_TPORTAL)", "SZ_M_TPORTAL"),
        new MenuEntry("8.隧道建模", "2.初支(SZ_M_TSUP)", "SZ_M_TSUP"),
        new MenuEntry("8.隧道建模", "3.二衬(SZ_M_TLINING)", "SZ_M_TLINING"),
        new MenuEntry("8.隧道建模", "4.仰拱(SZ_M_TINVERT)", "SZ_M_TINVERT"),
        // 9.涵洞建模
        new MenuEntry("9.涵洞建模", "1.拱涵(SZ_M_ACULV)", "SZ_M_ACULV"),
        new MenuEntry("9.涵洞建模", "2.涵洞洞口(SZ_M_CHEAD)", "SZ_M_CHEAD"),
        // 10.市政土方
        new MenuEntry("10.市政土方", "1.方格网土方(SZFGW)", "SZFGW"),
        new MenuEntry("10.市政土方", "2.三角网土方(SZTIN)", "SZTIN"),
        new MenuEntry("10.市政土方", "3.管道沟槽土方(GWTWF)", "GWTWF"),
        // 11.线路设计
        new MenuEntry("11.线路设计", "1.线路参数(XLCX)", "XLCX"),
        new MenuEntry("11.线路设计", "2.平曲线(HPQX)", "HPQX"),
        new MenuEntry("11.线路设计", "3.纵断面(ZQX)", "ZQX"),
        new MenuEntry("11.线路设计", "4.重建线路(XLREB)", "XLREB"),
        new MenuEntry("11.线路设计", "5.导出线路表(XLDC)", "XLDC"),
        new MenuEntry("11.线路设计", "6.桩号偏距(ZHPC)", "ZHPC"),
        new MenuEntry("11.线路设计", "7.规范检查(GFJC)", "GFJC"),
        // 12.线路出图与土方
        new MenuEntry("12.线路出图与土方", "1.地面模型(DMTJ)", "DMTJ"),
        new MenuEntry("12.线路出图与土方", "2.纵断面图(ZDMX)", "ZDMX"),
        new MenuEntry("12.线路出图与土方", "3.横断面图(DMTX)", "DMTX"),
        new MenuEntry("12.线路出图与土方", "4.路基土方(LDTF)", "LDTF"),
        new MenuEntry("12.线路出图与土方", "5.线路自检(XLZJ)", "XLZJ"),
    ];
}
