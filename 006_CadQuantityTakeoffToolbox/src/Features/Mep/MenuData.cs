/*
 * Holds a fixed table of menu entries for the installation discipline. Each entry pairs a group
 * heading, a display title and the command string to run, and the table is built once when the
 * class is first used.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>
    /// 安装专业菜单数据源：分组、菜单标题与对应命令。
    /// 仅含菜单快捷命令，无双语别名。
    /// </summary>
    internal static class MenuData
    {
        /// <summary>
        /// Twenty-two entries in six groups are listed group by group, and each title's number
        /// prefix sets its visible order. Every title repeats its command in parentheses, so a
        /// title and its third argument must be edited together.
        /// </summary>
        public static readonly MenuEntry[] Entries = new[]
        {
            new MenuEntry("1.安装算量", "1.1从选中算量(AZ_XZ)", "AZ_XZ"),
            new MenuEntry("1.安装算量", "1.2全图算量(AZ_QT)", "AZ_QT"),
            new MenuEntry("1.安装算量", "1.3文字遮罩(AZ_WZZZ)", "AZ_WZZZ"),
            new MenuEntry("1.安装算量", "1.4扫描文字断口(AZ_SMZDK)", "AZ_SMZDK"),
            new MenuEntry("1.安装算量", "1.5清除遮罩(AZ_QCMZ)", "AZ_QCMZ"),
            new MenuEntry("1.安装算量", "1.6断口补长(GKBC)", "GKBC"),
            new MenuEntry("2.安装规则", "2.1规则库(AZ_GZ)", "AZ_GZ"),
            new MenuEntry("2.安装规则", "2.2拉黑图层(AZ_LH)", "AZ_LH"),
            new MenuEntry("3.安装校核", "3.1自检(AZ_ZJ)", "AZ_ZJ"),
            new MenuEntry("4.安装建模", "4.1管道(AZ_M_PIPE)", "AZ_M_PIPE"),
            new MenuEntry("4.安装建模", "4.2风管(AZ_M_DUCT)", "AZ_M_DUCT"),
            new MenuEntry("4.安装建模", "4.3桥架(AZ_M_TRAY)", "AZ_M_TRAY"),
            new MenuEntry("4.安装建模", "4.4线缆(AZ_M_CABLE)", "AZ_M_CABLE"),
            new MenuEntry("4.安装建模", "4.5设备(AZ_M_EQUIP)", "AZ_M_EQUIP"),
            new MenuEntry("4.安装建模", "4.6阀门(AZ_M_VALVE)", "AZ_M_VALVE"),
            new MenuEntry("4.安装建模", "4.7卫生器具(AZ_M_FIXTURE)", "AZ_M_FIXTURE"),
            new MenuEntry("4.安装建模", "4.8支吊架(AZ_M_SUPPORT)", "AZ_M_SUPPORT"),
            new MenuEntry("4.安装建模", "4.9批量立管(PLG)", "PLG"),
            new MenuEntry("5.安装模型", "5.1模型算量(AZ_M_SL)", "AZ_M_SL"),
            new MenuEntry("6.安装系统", "6.1系统识别(AZ_M_SYS)", "AZ_M_SYS"),
            new MenuEntry("6.安装系统", "6.2系统拓扑(AZ_M_TOPO)", "AZ_M_TOPO"),
            new MenuEntry("6.安装系统", "6.3生成系统图(AZ_M_SCH)", "AZ_M_SCH"),
        };
    }
}
