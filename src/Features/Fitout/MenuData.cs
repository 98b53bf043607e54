/*
 * Menu entries for the fitout takeoff commands and the fitout component recipes, in two groups.
 * Each entry carries a group heading, a caption that repeats the command, and the command string.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>装饰算量与装饰构件菜单项。</summary>
internal static class MenuData
{
    /// <summary>
    /// The ZS_M_* strings equal the Command values in FitoutModelRecipes, so a renamed recipe
    /// command must change here too.
    /// </summary>
    public static readonly MenuEntry[] Entries =
    {
        new("2.建筑装饰算量", "2.1从选中算量(ZS_XZ)", "ZS_XZ"),
        new("2.建筑装饰算量", "2.2全图算量(ZS_QT)", "ZS_QT"),
        new("2.建筑装饰算量", "2.3规则库(ZS_GZ)", "ZS_GZ"),
        new("2.建筑装饰算量", "2.4拉黑图层(ZS_LH)", "ZS_LH"),
        new("2.建筑装饰算量", "2.5自检(ZS_ZJ)", "ZS_ZJ"),
        new("2.建筑装饰算量", "2.6模型算量(ZS_M_SL)", "ZS_M_SL"),
        new("5.建筑装饰构件", "5.1楼地面(ZS_M_FLOOR)", "ZS_M_FLOOR"),
        new("5.建筑装饰构件", "5.2墙面(ZS_M_WALLF)", "ZS_M_WALLF"),
        new("5.建筑装饰构件", "5.3天棚(ZS_M_CEIL)", "ZS_M_CEIL"),
        new("5.建筑装饰构件", "5.4踢脚线(ZS_M_SKIRT)", "ZS_M_SKIRT"),
        new("5.建筑装饰构件", "5.5隔断(ZS_M_PART)", "ZS_M_PART"),
        new("5.建筑装饰构件", "5.6门(ZS_M_DOOR)", "ZS_M_DOOR"),
        new("5.建筑装饰构件", "5.7窗(ZS_M_WIN)", "ZS_M_WIN"),
        new("5.建筑装饰构件", "5.8幕墙(ZS_M_CURTAIN)", "ZS_M_CURTAIN")
    };
}
