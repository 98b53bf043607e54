/*
 * Holds the add-in's whole menu as one ordered table of MenuEntry values, each made from three
 * strings: a group caption, a display label and the name of the command the entry launches. The
 * table is built once, when the class is first used, and other code reaches it only through
 * Entries. Nothing here runs a command; it only names it.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class MenuData
{
    /// <summary>
    /// Entries of one group sit next to each other. Each label starts with its group number and a
    /// section number (for example 2.3 under group 2) and ends with the command name in
    /// parentheses, which repeats the third argument.
    /// </summary>
    public static readonly MenuEntry[] Entries = {
        new MenuEntry("1.系统设置", "1.1单位设置(UnitSettings)", "UnitSettings"),
        new MenuEntry("1.系统设置", "1.2工程参数(BIMCSGL)", "BIMCSGL"),
        new MenuEntry("2.工程量统计", "2.1计数统计(JSTJ)", "JSTJ"),
        new MenuEntry("2.工程量统计", "2.2长度统计(CDTJ)", "CDTJ"),
        new MenuEntry("2.工程量统计", "2.3面积统计(MJTJ)", "MJTJ"),
        new MenuEntry("2.工程量统计", "2.4体积统计(TJTJ)", "TJTJ"),
        new MenuEntry("2.工程量统计", "2.5数字求和(SZQH)", "SZQH"),
        new MenuEntry("2.工程量统计", "2.6复合计算(FHJS)", "FHJS"),
        new MenuEntry("2.工程量统计", "2.7工程量更新(GCLGX)", "GCLGX"),
        new MenuEntry("2.工程量统计", "2.8一键汇总(HZTJ)", "HZTJ"),
        new MenuEntry("3.构件与属性", "3.1构件库(GJK)", "GJK"),
        new MenuEntry("3.构件与属性", "3.2构件属性(BMAP)", "BMAP"),
        new MenuEntry("3.构件与属性", "3.3图元句柄(TYJB)", "TYJB"),
        new MenuEntry("3.构件与属性", "3.4XData总览(SUMMARY)", "SUMMARY"),
        new MenuEntry("3.构件与属性", "3.5编辑XData(XEDIT)", "XEDIT"),
        new MenuEntry("3.构件与属性", "3.6查看XData(DUMPXDATA)", "DUMPXDATA"),
        new MenuEntry("3.构件与属性", "3.7XData溢出检测(XOF)", "XOF"),
        new MenuEntry("3.构件与属性", "3.8清除XData(QCXDATA)", "QCXDATA"),
        new MenuEntry("3.构件与属性", "3.9清理失效XData(QLSXHDATA)", "QLSXHDATA"),
        new MenuEntry("3.构件与属性", "3.10造价参数(FZZJCS)", "FZZJCS"),
        new MenuEntry("4.数据与总表", "4.1数据导入导出(SJDRYDC)", "SJDRYDC"),
        new MenuEntry("4.数据与总表", "4.2表格编辑(BGBJ)", "BGBJ"),
        new MenuEntry("4.数据与总表", "4.3合并总表(HBZB)", "HBZB"),
        new MenuEntry("4.数据与总表", "4.4查看总表(CKZB)", "CKZB"),
        new MenuEntry("4.数据与总表", "4.5工程量清单(GCLQDGL)", "GCLQDGL"),
        new MenuEntry("4.数据与总表", "4.6查看字典(DUMPDICT)", "DUMPDICT"),
        new MenuEntry("4.数据与总表", "4.7列出注册应用(LCZCYY)", "LCZCYY"),
        new MenuEntry("4.数据与总表", "4.8网络关系图(WLGXT)", "WLGXT"),
        new MenuEntry("4.数据与总表", "4.9高亮XData图元(GLXDataTY)", "GLXDataTY"),
        new MenuEntry("5.图纸整理", "5.1批量导入PDF(PLPDF)", "PLPDF"),
        new MenuEntry("5.图纸整理", "5.2批量合并DWG文件(PLHBDWG)", "PLHBDWG"),
        new MenuEntry("5.图纸整理", "5.3文字居中(BGWZJZ)", "BGWZJZ"),
        new MenuEntry("5.图纸整理", "5.4直线拼接延长(ZXPJ)", "ZXPJ"),
        new MenuEntry("5.图纸整理", "5.5图纸标识(GUID)", "GUID"),
        new MenuEntry("5.图纸整理", "5.6批量提取图纸标识(BATCHGUID)", "BATCHGUID"),
        new MenuEntry("6.校核与工具", "6.1模块自检(MKZJ)", "MKZJ"),
        new MenuEntry("6.校核与工具", "6.2坐标标注(ZBBZ)", "ZBBZ"),
        new MenuEntry("6.校核与工具", "6.3清单检索(QDJC)", "QDJC"),
        new MenuEntry("6.校核与工具", "6.4几何引擎验证(QTOGEOM)", "QTOGEOM"),
        new MenuEntry("6.校核与工具", "6.5几何鲁棒性测试(QTOGEOMTEST)", "QTOGEOMTEST"),
        new MenuEntry("6.校核与工具", "6.6通用夹点验证(QTOGRIP)", "QTOGRIP"),
        new MenuEntry("6.校核与工具", "6.7真实拖动验证(QTOGRIPREAL)", "QTOGRIPREAL"),
        new MenuEntry("6.校核与工具", "6.8碰撞检查(QTOCLASH)", "QTOCLASH"),
        new MenuEntry("6.校核与工具", "6.9算量数据维护(QTOFIX)", "QTOFIX"),
        new MenuEntry("6.校核与工具", "6.10通用建模(MODEL)", "MODEL"),
        new MenuEntry("6.校核与工具", "6.11项目模型树(MXXS)", "MXXS"),
        new MenuEntry("6.校核与工具", "6.12门窗洞同步(QTOSYNC)", "QTOSYNC"),
        new MenuEntry("6.校核与工具", "6.13算量标签验证(QTOTAG)", "QTOTAG"),
    };
}
