/*
 * Holds a static table of menu entries. Each entry names a numbered category, a display label and
 * a command name string. Each label ends with its command name in parentheses, and that name
 * matches the third argument.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// The entries are listed group by group in numbered order. Each group's category string is
/// repeated exactly on every entry, and "6.7b" sits between 6.7 and 6.8.
/// </summary>
internal static class MenuData
{
    /// <summary>
    /// Because the field is readonly, the array reference cannot be reassigned, but its elements
    /// can still be replaced at runtime.
    /// </summary>
    public static readonly MenuEntry[] Entries =
    {
        new("1.系统设置", "1.1单位设置(UnitSettings)", "UnitSettings"),
        new("1.系统设置", "1.2工程参数(BIMCSGL)", "BIMCSGL"),

        new("2.工程量统计", "2.1计数统计(JSTJ)", "JSTJ"),
        new("2.工程量统计", "2.2长度统计(CDTJ)", "CDTJ"),
        new("2.工程量统计", "2.3面积统计(MJTJ)", "MJTJ"),
        new("2.工程量统计", "2.4体积统计(TJTJ)", "TJTJ"),
        new("2.工程量统计", "2.5数字求和(SZQH)", "SZQH"),
        new("2.工程量统计", "2.6复合计算(FHJS)", "FHJS"),
        new("2.工程量统计", "2.7工程量更新(GCLGX)", "GCLGX"),

        new("3.构件库", "3.1构件库(GJK)", "GJK"),

        new("4.XData工具", "4.1图元句柄(TYJB)", "TYJB"),
        new("4.XData工具", "4.2XData总览(SUMMARY)", "SUMMARY"),
        new("4.XData工具", "4.3编辑XData(XEDIT)", "XEDIT"),
        new("4.XData工具", "4.4查看XData(DUMPXDATA)", "DUMPXDATA"),
        new("4.XData工具", "4.5XData溢出检测(XOF)", "XOF"),
        new("4.XData工具", "4.6清除XData(QCXDATA)", "QCXDATA"),
        new("4.XData工具", "4.7清理失效XData(QLSXHDATA)", "QLSXHDATA"),
        new("4.XData工具", "4.8造价参数(FZZJCS)", "FZZJCS"),
        new("4.XData工具", "4.9属性面板(BMAP)", "BMAP"),

        new("5.字典工具", "5.1查看字典(DUMPDICT)", "DUMPDICT"),
        new("5.字典工具", "5.2列出注册应用(LCZCYY)", "LCZCYY"),

        new("6.数据中心", "6.1数据导入导出(SJDRYDC)", "SJDRYDC"),
        new("6.数据中心", "6.2文字居中(BGWZJZ)", "BGWZJZ"),
        new("6.数据中心", "6.3批量导入PDF(PLPDF)", "PLPDF"),
        new("6.数据中心", "6.4批量合并DWG文件(PLHBDWG)", "PLHBDWG"),
        new("6.数据中心", "6.5表格编辑(BGBJ)", "BGBJ"),
        new("6.数据中心", "6.6直线拼接延长(ZXPJ)", "ZXPJ"),
        new("6.数据中心", "6.7图纸标识(GUID)", "GUID"),
        new("6.数据中心", "6.7b批量提取图纸标识(BATCHGUID)", "BATCHGUID"),
        new("6.数据中心", "6.8合并总表(HBZB)", "HBZB"),
        new("6.数据中心", "6.9查看总表(CKZB)", "CKZB"),
        new("6.数据中心", "6.10工程量清单(GCLQDGL)", "GCLQDGL"),

        new("7.数据可视化", "7.1网络关系图(WLGXT)", "WLGXT"),
        new("7.数据可视化", "7.2高亮XData图元(GLXDataTY)", "GLXDataTY"),

        new("8.通用校核", "8.1模块自检(MKZJ)", "MKZJ"),

        new("9.工具", "9.1坐标标注(ZBBZ)", "ZBBZ"),
        new("9.工具", "9.2清单检索(QDJC)", "QDJC"),

        new("10.模型树", "10.1项目模型树(MXXS)", "MXXS"),
    };
}
