/*
 * Lists the menu entries for the fit-out feature. Entries with the same first string fall under
 * one numbered heading, and the third string repeats the command shown in parentheses in the
 * second. The modeling command names match the dialog keys passed to Input in
 * FitoutModelingCommands.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

internal static class MenuData
{
    /// <summary>
    /// The order of this array is the order the entries appear within each heading.
    /// </summary>
    public static readonly MenuEntry[] Entries =
    {
        // 图纸提量（读图层 + 规则库）
        new("1.装饰算量", "1.1从选中算量(ZS_XZ)", "ZS_XZ"),
        new("1.装饰算量", "1.2全图算量(ZS_QT)", "ZS_QT"),
        new("2.装饰规则", "2.1规则库(ZS_GZ)", "ZS_GZ"),
        new("2.装饰规则", "2.2拉黑图层(ZS_LH)", "ZS_LH"),
        new("3.装饰校核", "3.1自检(ZS_ZJ)", "ZS_ZJ"),
        // 建模（装饰专属构件：构件编号 / 饰面面层厚度）
        new("4.装饰建模", "4.1楼地面(ZS_M_FLOOR)", "ZS_M_FLOOR"),
        new("4.装饰建模", "4.2墙面(ZS_M_WALLF)", "ZS_M_WALLF"),
        new("4.装饰建模", "4.3天棚(ZS_M_CEIL)", "ZS_M_CEIL"),
        new("4.装饰建模", "4.4踢脚线(ZS_M_SKIRT)", "ZS_M_SKIRT"),
        new("4.装饰建模", "4.5隔断(ZS_M_PART)", "ZS_M_PART"),
        new("4.装饰建模", "4.6门(ZS_M_DOOR)", "ZS_M_DOOR"),
        new("4.装饰建模", "4.7窗(ZS_M_WIN)", "ZS_M_WIN"),
        new("4.装饰建模", "4.8幕墙(ZS_M_CURTAIN)", "ZS_M_CURTAIN"),
        // 建模汇总
        new("5.装饰模型", "5.1模型算量(ZS_M_SL)", "ZS_M_SL"),
    };
}
