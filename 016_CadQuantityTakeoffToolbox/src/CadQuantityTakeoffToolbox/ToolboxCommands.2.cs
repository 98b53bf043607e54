using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Licensing;
using RibbonCommands;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// CAD算量工具箱-通用 的 AutoCAD 命令入口。
    ///
    /// 命令处理函数一律是薄壳：只调一次 <c>FeatureRoute.Run("CADQTO_XXX")</c>，由路由完成实际业务。
    /// 另含开发期功能包装载/卸载/重载、宿主冒烟自检、登录授权、自检报告与 Ribbon 页签切换。
    /// </summary>
    public static class ToolboxCommands
    {
        /// <summary>表格 OCR 识别——可选功能包的路由名。</summary>
        public const string OcrFeatureCommand = "CADQTO_BGOCR";
        public const string DevFeatureLoadCommand = "CADQTO_DEV_LOAD";
        public const string DevFeatureUnloadCommand = "CADQTO_DEV_UNLOAD";
        public const string DevFeatureReloadCommand = "CADQTO_DEV_RELOAD";
        public const string FeatureManagerSelfTestCommand = "CADQTO_FEATURES_SELFTEST";
        /// <summary>官网、下载页与个人中心地址。</summary>
        public const string HomeUrl = "https://takeoff-toolbox.example";
        public const string DownloadPageUrl = "https://takeoff-toolbox.example/download.php";
        public const string ProfileUrl = "https://takeoff-toolbox.example/dashboard.php";
        public const string SelfTestReportCommand = "CADQTO_SELFTEST_REPORT";
        public const string UiTabCommand = "CADQTO_UI_TAB";

        /// <summary>
        /// `CADQTO_RUN` ——「输入路由名」通用入口：缺少 `CADQTO_` 前缀时自动补上，再经
        /// <see cref="FeatureRoute.Run"/> 执行。
        /// </summary>
        [CommandMethod("CADQTO_RUN")]
        public static void Cmd_Run()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var pso = new PromptStringOptions("\n输入路由名（如 CADQTO_TJ_GJT，回车执行）: ")
            {
                AllowSpaces = false, UseDefaultValue = false
            };
            var r = ed.GetString(pso);
            if (r.Status != PromptStatus.OK) return;
            string name = (r.StringResult ?? "").Trim();
            if (name.Length == 0) return;
            if (!name.StartsWith("CADQTO_", StringComparison.OrdinalIgnoreCase)) name = "CADQTO_" + name;
            FeatureRoute.Run(name);
        }

        /// <summary>简称命令：只调 FeatureRoute.Run 转发到对应的 `CADQTO_*` 路由。</summary>
        [CommandMethod("UnitSettings")] public static void Cmd_UnitSettings() { FeatureRoute.Run("CADQTO_UnitSettings"); }
        [CommandMethod("BIMCSGL")]    public static void Cmd_BIMCSGL()    { FeatureRoute.Run("CADQTO_BIMCSGL"); }
        [CommandMethod("JSTJ")]       public static void Cmd_JSTJ()       { FeatureRoute.Run("CADQTO_JSTJ"); }
        [CommandMethod("CDTJ")]       public static void Cmd_CDTJ()       { FeatureRoute.Run("CADQTO_CDTJ"); }
        [CommandMethod("MJTJ")]       public static void Cmd_MJTJ()       { FeatureRoute.Run("CADQTO_MJTJ"); }
        [CommandMethod("TJTJ")]       public static void Cmd_TJTJ()       { FeatureRoute.Run("CADQTO_TJTJ"); }
        [CommandMethod("SZQH")]       public static void Cmd_SZQH()       { FeatureRoute.Run("CADQTO_SZQH"); }
        [CommandMethod("FHJS")]       public static void Cmd_FHJS()       { FeatureRoute.Run("CADQTO_FHJS"); }
        [CommandMethod("GCLGX")]      public static void Cmd_GCLGX()      { FeatureRoute.Run("CADQTO_GCLGX"); }
        [CommandMethod("GJK")]        public static void Cmd_GJK()        { FeatureRoute.Run("CADQTO_GJK"); }
        [CommandMethod("TYJB")]       public static void Cmd_TYJB()       { FeatureRoute.Run("CADQTO_TYJB"); }
        [CommandMethod("SUMMARY")]   public static void Cmd_SUMMARY()   { FeatureRoute.Run("CADQTO_SUMMARY"); }
        [CommandMethod("XEDIT")]     public static void Cmd_XEDIT()     { FeatureRoute.Run("CADQTO_XEDIT"); }
        [CommandMethod("DUMPXDATA")] public static void Cmd_DUMPXDATA() { FeatureRoute.Run("CADQTO_DUMPXDATA"); }
        [CommandMethod("XOF")]        public static void Cmd_XOF()        { FeatureRoute.Run("CADQTO_XOF"); }
        [CommandMethod("QCXDATA")]    public static void Cmd_QCXDATA()    { FeatureRoute.Run("CADQTO_QCXDATA"); }
        [CommandMethod("QLSXHDATA")]  public static void Cmd_QLSXHDATA()  { FeatureRoute.Run("CADQTO_QLSXHDATA"); }
        [CommandMethod("FZZJCS")]     public static void Cmd_FZZJCS()     { FeatureRoute.Run("CADQTO_FZZJCS"); }
        [CommandMethod("BMAP")]       public static void Cmd_BMAP()       { FeatureRoute.Run("CADQTO_BMAP"); }
        [CommandMethod("DUMPDICT")]   public static void Cmd_DUMPDICT()   { FeatureRoute.Run("CADQTO_DUMPDICT"); }
        [CommandMethod("LCZCYY")]     public static void Cmd_LCZCYY()     { FeatureRoute.Run("CADQTO_LCZCYY"); }
        [CommandMethod("SJDRYDC")]    public static void Cmd_SJDRYDC()    { FeatureRoute.Run("CADQTO_SJDRYDC"); }
        [CommandMethod("BGWZJZ")]     public static void Cmd_BGWZJZ()     { FeatureRoute.Run("CADQTO_BGWZJZ"); }
        [CommandMethod("PLPDF")]      public static void Cmd_PLPDF()      { FeatureRoute.Run("CADQTO_PLPDF"); }
        [CommandMethod("PLHBDWG")]    public static void Cmd_PLHBDWG()    { FeatureRoute.Run("CADQTO_PLHBDWG"); }
        [CommandMethod("BGBJ")]       public static void Cmd_BGBJ()       { FeatureRoute.Run("CADQTO_BGBJ"); }
        [CommandMethod("ZXPJ")]       public static void Cmd_ZXPJ()       { FeatureRoute.Run("CADQTO_ZXPJ"); }
        [CommandMethod("GUID")]       public static void Cmd_GUID()       { FeatureRoute.Run("CADQTO_GUID"); }
        [CommandMethod("BATCHGUID")]  public static void Cmd_BATCHGUID()  { FeatureRoute.Run("CADQTO_BATCHGUID"); }
        [CommandMethod("HBZB")]       public static void Cmd_HBZB()       { FeatureRoute.Run("CADQTO_HBZB"); }
        [CommandMethod("CKZB")]       public static void Cmd_CKZB()       { FeatureRoute.Run("CADQTO_CKZB"); }
        [CommandMethod("GCLQDGL")]    public static void Cmd_GCLQDGL()    { FeatureRoute.Run("CADQTO_GCLQDGL"); }
        [CommandMethod("WLGXT")]      public static void Cmd_WLGXT()      { FeatureRoute.Run("CADQTO_WLGXT"); }
        [CommandMethod("GLXDataTY")]  public static void Cmd_GLXDataTY()  { FeatureRoute.Run("CADQTO_GLXDataTY"); }
        [CommandMethod("MKZJ")]       public static void Cmd_MKZJ()       { FeatureRoute.Run("CADQTO_MKZJ"); }
        [CommandMethod("ZBBZ")]       public static void Cmd_ZBBZ()       { FeatureRoute.Run("CADQTO_ZBBZ"); }
        [CommandMethod("QDJC")]       public static void Cmd_QDJC()       { FeatureRoute.Run("CADQTO_QDJC"); }
        [CommandMethod("BGOCR")]      public static void Cmd_BGOCR()      { FeatureRoute.Run(OcrFeatureCommand); }
        [CommandMethod("MXXS")]       public static void Cmd_MXXS()       { FeatureRoute.Run("CADQTO_MXXS"); }

        [CommandMethod("TJ_XZ")] public static void Cmd_TJ_XZ() { FeatureRoute.Run("CADQTO_TJ_XZ"); }
        [CommandMethod("TJ_QT")] public static void Cmd_TJ_QT() { FeatureRoute.Run("CADQTO_TJ_QT"); }
        [CommandMethod("TJ_GJT")]public static void Cmd_TJ_GJT() { FeatureRoute.Run("CADQTO_TJ_GJT"); }

        [CommandMethod("TJ_GZ")] public static void Cmd_TJ_GZ() { FeatureRoute.Run("CADQTO_TJ_GZ"); }
        [CommandMethod("TJ_LH")] public static void Cmd_TJ_LH() { FeatureRoute.Run("CADQTO_TJ_LH"); }
        [CommandMethod("TJ_ZJ")] public static void Cmd_TJ_ZJ() { FeatureRoute.Run("CADQTO_TJ_ZJ"); }

        [CommandMethod("TJ_M_ZHU")]    public static void Cmd_TJ_M_ZHU()    { FeatureRoute.Run("CADQTO_TJ_M_ZHU"); }
        [CommandMethod("TJ_M_LIANG")]  public static void Cmd_TJ_M_LIANG()  { FeatureRoute.Run("CADQTO_TJ_M_LIANG"); }
        [CommandMethod("TJ_M_BAN")]    public static void Cmd_TJ_M_BAN()    { FeatureRoute.Run("CADQTO_TJ_M_BAN"); }
        [CommandMethod("TJ_M_QIANG")]  public static void Cmd_TJ_M_QIANG()  { FeatureRoute.Run("CADQTO_TJ_M_QIANG"); }
        [CommandMethod("TJ_M_LOUTI")]  public static void Cmd_TJ_M_LOUTI()  { FeatureRoute.Run("CADQTO_TJ_M_LOUTI"); }
        [CommandMethod("TJ_M_DJJC")]   public static void Cmd_TJ_M_DJJC()   { FeatureRoute.Run("CADQTO_TJ_M_DJJC"); }
        [CommandMethod("TJ_M_TXJC")]   public static void Cmd_TJ_M_TXJC()   { FeatureRoute.Run("CADQTO_TJ_M_TXJC"); }
        [CommandMethod("TJ_M_CT")]     public static void Cmd_TJ_M_CT()     { FeatureRoute.Run("CADQTO_TJ_M_CT"); }
        [CommandMethod("TJ_M_ZH")]     public static void Cmd_TJ_M_ZH()     { FeatureRoute.Run("CADQTO_TJ_M_ZH"); }
        [CommandMethod("TJ_M_FB")]     public static void Cmd_TJ_M_FB()     { FeatureRoute.Run("CADQTO_TJ_M_FB"); }
        [CommandMethod("TJ_M_DC")]     public static void Cmd_TJ_M_DC()     { FeatureRoute.Run("CADQTO_TJ_M_DC"); }
        [CommandMethod("TJ_M_GZZ")]    public static void Cmd_TJ_M_GZZ()    { FeatureRoute.Run("CADQTO_TJ_M_GZZ"); }
        [CommandMethod("TJ_M_QL")]     public static void Cmd_TJ_M_QL()     { FeatureRoute.Run("CADQTO_TJ_M_QL"); }
        [CommandMethod("TJ_M_GL")]     public static void Cmd_TJ_M_GL()     { FeatureRoute.Run("CADQTO_TJ_M_GL"); }
        [CommandMethod("TJ_M_NEQ")]    public static void Cmd_TJ_M_NEQ()    { FeatureRoute.Run("CADQTO_TJ_M_NEQ"); }
        [CommandMethod("TJ_M_YP")]     public static void Cmd_TJ_M_YP()     { FeatureRoute.Run("CADQTO_TJ_M_YP"); }
        [CommandMethod("TJ_M_SS")]     public static void Cmd_TJ_M_SS()     { FeatureRoute.Run("CADQTO_TJ_M_SS"); }
        [CommandMethod("TJ_M_TJ")]     public static void Cmd_TJ_M_TJ()     { FeatureRoute.Run("CADQTO_TJ_M_TJ"); }
        [CommandMethod("TJ_M_DK")]     public static void Cmd_TJ_M_DK()     { FeatureRoute.Run("CADQTO_TJ_M_DK"); }
        [CommandMethod("TJ_M_JSK")]    public static void Cmd_TJ_M_JSK()    { FeatureRoute.Run("CADQTO_TJ_M_JSK"); }
        [CommandMethod("TJ_M_HJD")]    public static void Cmd_TJ_M_HJD()    { FeatureRoute.Run("CADQTO_TJ_M_HJD"); }
        [CommandMethod("TJ_M_TF")]     public static void Cmd_TJ_M_TF()     { FeatureRoute.Run("CADQTO_TJ_M_TF"); }
        [CommandMethod("FGWTF")]       public static void Cmd_FGWTF()       { FeatureRoute.Run("CADQTO_FGWTF"); }

        [CommandMethod("TJ_G_ZHU")]    public static void Cmd_TJ_G_ZHU()    { FeatureRoute.Run("CADQTO_TJ_G_ZHU"); }
        [CommandMethod("TJ_G_LIANG")]  public static void Cmd_TJ_G_LIANG()  { FeatureRoute.Run("CADQTO_TJ_G_LIANG"); }
        [CommandMethod("TJ_G_BAN")]    public static void Cmd_TJ_G_BAN()    { FeatureRoute.Run("CADQTO_TJ_G_BAN"); }
        [CommandMethod("TJ_G_QIANG")]  public static void Cmd_TJ_G_QIANG()  { FeatureRoute.Run("CADQTO_TJ_G_QIANG"); }

        [CommandMethod("TJ_G_PREVIEW")]  public static void Cmd_TJ_G_PREVIEW()  { FeatureRoute.Run("CADQTO_TJ_G_PREVIEW"); }
        [CommandMethod("TJ_G_DRAW")]     public static void Cmd_TJ_G_DRAW()     { FeatureRoute.Run("CADQTO_TJ_G_DRAW"); }
        [CommandMethod("TJ_M_SL")]     public static void Cmd_TJ_M_SL()     { FeatureRoute.Run("CADQTO_TJ_M_SL"); }
        [CommandMethod("TJ_M_GZ")]     public static void Cmd_TJ_M_GZ()     { FeatureRoute.Run("CADQTO_TJ_M_GZ"); }
        [CommandMethod("TJ_M_GLIANG")] public static void Cmd_TJ_M_GLIANG() { FeatureRoute.Run("CADQTO_TJ_M_GLIANG"); }
        [CommandMethod("TJ_M_GZC")]    public static void Cmd_TJ_M_GZC()    { FeatureRoute.Run("CADQTO_TJ_M_GZC"); }
        [CommandMethod("TJ_M_LT")]     public static void Cmd_TJ_M_LT()     { FeatureRoute.Run("CADQTO_TJ_M_LT"); }
        [CommandMethod("TJ_G_SL")]     public static void Cmd_TJ_G_SL()     { FeatureRoute.Run("CADQTO_TJ_G_SL"); }

        // ========== 安装 ==========
        [CommandMethod("AZ_XZ")]       public static void Cmd_AZ_XZ()       { FeatureRoute.Run("CADQTO_AZ_XZ"); }
        [CommandMethod("AZ_QT")]       public static void Cmd_AZ_QT()       { FeatureRoute.Run("CADQTO_AZ_QT"); }
        [CommandMethod("AZ_WZZZ")]     public static void Cmd_AZ_WZZZ()     { FeatureRoute.Run("CADQTO_AZ_WZZZ"); }
        [CommandMethod("AZ_SMZDK")]    public static void Cmd_AZ_SMZDK()    { FeatureRoute.Run("CADQTO_AZ_SMZDK"); }
        [CommandMethod("AZ_QCMZ")]     public static void Cmd_AZ_QCMZ()     { FeatureRoute.Run("CADQTO_AZ_QCMZ"); }
        [CommandMethod("GKBC")]        public static void Cmd_GKBC()        { FeatureRoute.Run("CADQTO_GKBC"); }
        [CommandMethod("AZ_GZ")]       public static void Cmd_AZ_GZ()       { FeatureRoute.Run("CADQTO_AZ_GZ"); }
        [CommandMethod("AZ_LH")]       public static void Cmd_AZ_LH()       { FeatureRoute.Run("CADQTO_AZ_LH"); }
        [CommandMethod("AZ_ZJ")]       public static void Cmd_AZ_ZJ()       { FeatureRoute.Run("CADQTO_AZ_ZJ"); }
        [CommandMethod("AZ_M_PIPE")]   public static void Cmd_AZ_M_PIPE()   { FeatureRoute.Run("CADQTO_AZ_M_PIPE"); }
        [CommandMethod("AZ_M_DUCT")]   public static void Cmd_AZ_M_DUCT()   { FeatureRoute.Run("CADQTO_AZ_M_DUCT"); }
        [CommandMethod("AZ_M_TRAY")]   public static void Cmd_AZ_M_TRAY()   { FeatureRoute.Run("CADQTO_AZ_M_TRAY"); }
        [CommandMethod("AZ_M_CABLE")]  public static void Cmd_AZ_M_CABLE()  { FeatureRoute.Run("CADQTO_AZ_M_CABLE"); }
        [CommandMethod("AZ_M_EQUIP")]  public static void Cmd_AZ_M_EQUIP()  { FeatureRoute.Run("CADQTO_AZ_M_EQUIP"); }
        [CommandMethod("AZ_M_VALVE")]  public static void Cmd_AZ_M_VALVE()  { FeatureRoute.Run("CADQTO_AZ_M_VALVE"); }
        [CommandMethod("AZ_M_FIXTURE")]public static void Cmd_AZ_M_FIXTURE(){ FeatureRoute.Run("CADQTO_AZ_M_FIXTURE"); }
        [CommandMethod("AZ_M_SUPPORT")]public static void Cmd_AZ_M_SUPPORT(){ FeatureRoute.Run("CADQTO_AZ_M_SUPPORT"); }
        [CommandMethod("PLG")]          public static void Cmd_PLG()          { FeatureRoute.Run("CADQTO_PLG"); }
        [CommandMethod("AZ_M_SL")]     public static void Cmd_AZ_M_SL()     { FeatureRoute.Run("CADQTO_AZ_M_SL"); }
        [CommandMethod("AZ_M_SYS")]    public static void Cmd_AZ_M_SYS()    { FeatureRoute.Run("CADQTO_AZ_M_SYS"); }
        [CommandMethod("AZ_M_TOPO")]   public static void Cmd_AZ_M_TOPO()   { FeatureRoute.Run("CADQTO_AZ_M_TOPO"); }
        [CommandMethod("AZ_M_SCH")]    public static void Cmd_AZ_M_SCH()    { FeatureRoute.Run("CADQTO_AZ_M_SCH"); }

        // ========== 装饰 ==========
        [CommandMethod("ZS_XZ")]       public static void Cmd_ZS_XZ()       { FeatureRoute.Run("CADQTO_ZS_XZ"); }
        [CommandMethod("ZS_QT")]       public static void Cmd_ZS_QT()       { FeatureRoute.Run("CADQTO_ZS_QT"); }
        [CommandMethod("ZS_GZ")]       public static void Cmd_ZS_GZ()       { FeatureRoute.Run("CADQTO_ZS_GZ"); }
        [CommandMethod("ZS_LH")]       public static void Cmd_ZS_LH()       { FeatureRoute.Run("CADQTO_ZS_LH"); }
        [CommandMethod("ZS_ZJ")]       public static void Cmd_ZS_ZJ()       { FeatureRoute.Run("CADQTO_ZS_ZJ"); }
        [CommandMethod("ZS_M_FLOOR")]  public static void Cmd_ZS_M_FLOOR()  { FeatureRoute.Run("CADQTO_ZS_M_FLOOR"); }
        [CommandMethod("ZS_M_WALLF")]  public static void Cmd_ZS_M_WALLF()  { FeatureRoute.Run("CADQTO_ZS_M_WALLF"); }
        [CommandMethod("ZS_M_CEIL")]   public static void Cmd_ZS_M_CEIL()   { FeatureRoute.Run("CADQTO_ZS_M_CEIL"); }
        [CommandMethod("ZS_M_SKIRT")]  public static void Cmd_ZS_M_SKIRT()  { FeatureRoute.Run("CADQTO_ZS_M_SKIRT"); }
        [CommandMethod("ZS_M_PART")]   public static void Cmd_ZS_M_PART()   { FeatureRoute.Run("CADQTO_ZS_M_PART"); }
        [CommandMethod("ZS_M_DOOR")]   public static void Cmd_ZS_M_DOOR()   { FeatureRoute.Run("CADQTO_ZS_M_DOOR"); }
        [CommandMethod("ZS_M_WIN")]    public static void Cmd_ZS_M_WIN()    { FeatureRoute.Run("CADQTO_ZS_M_WIN"); }
        [CommandMethod("ZS_M_CURTAIN")]public static void Cmd_ZS_M_CURTAIN(){ FeatureRoute.Run("CADQTO_ZS_M_CURTAIN"); }
        [CommandMethod("ZS_M_SL")]     public static void Cmd_ZS_M_SL()     { FeatureRoute.Run("CADQTO_ZS_M_SL"); }

        // ========== 市政 道路 ==========
        [CommandMethod("SZ_XZ")]       public static void Cmd_SZ_XZ()       { FeatureRoute.Run("CADQTO_SZ_XZ"); }
        [CommandMethod("SZ_QT")]       public static void Cmd_SZ_QT()       { FeatureRoute.Run("CADQTO_SZ_QT"); }
        [CommandMethod("SZ_GZ")]       public static void Cmd_SZ_GZ()       { FeatureRoute.Run("CADQTO_SZ_GZ"); }
        [CommandMethod("SZ_LH")]       public static void Cmd_SZ_LH()       { FeatureRoute.Run("CADQTO_SZ_LH"); }
        [CommandMethod("SZ_ZJ")]       public static void Cmd_SZ_ZJ()       { FeatureRoute.Run("CADQTO_SZ_ZJ"); }
        [CommandMethod("SZ_M_ROAD")]   public static void Cmd_SZ_M_ROAD()   { FeatureRoute.Run("CADQTO_SZ_M_ROAD"); }
        [CommandMethod("SZ_M_PIPE")]   public static void Cmd_SZ_M_PIPE()   { FeatureRoute.Run("CADQTO_SZ_M_PIPE"); }
        [CommandMethod("SZ_M_WELL")]   public static void Cmd_SZ_M_WELL()   { FeatureRoute.Run("CADQTO_SZ_M_WELL"); }
        [CommandMethod("SZ_M_INLET")]  public static void Cmd_SZ_M_INLET()  { FeatureRoute.Run("CADQTO_SZ_M_INLET"); }
        [CommandMethod("SZ_M_CURB")]   public static void Cmd_SZ_M_CURB()   { FeatureRoute.Run("CADQTO_SZ_M_CURB"); }
        [CommandMethod("SZ_M_GUTTER")] public static void Cmd_SZ_M_GUTTER() { FeatureRoute.Run("CADQTO_SZ_M_GUTTER"); }
        [CommandMethod("SZ_M_WALK")]   public static void Cmd_SZ_M_WALK()   { FeatureRoute.Run("CADQTO_SZ_M_WALK"); }
        [CommandMethod("SZ_M_PCULV")]  public static void Cmd_SZ_M_PCULV()  { FeatureRoute.Run("CADQTO_SZ_M_PCULV"); }
        [CommandMethod("SZ_M_BCULV")]  public static void Cmd_SZ_M_BCULV()  { FeatureRoute.Run("CADQTO_SZ_M_BCULV"); }
        [CommandMethod("SZ_M_TUNNEL")] public static void Cmd_SZ_M_TUNNEL() { FeatureRoute.Run("CADQTO_SZ_M_TUNNEL"); }
        [CommandMethod("SZ_M_DECK")]  public static void Cmd_SZ_M_DECK()  { FeatureRoute.Run("CADQTO_SZ_M_DECK"); }

        // ========== 市政 园林 ==========
        [CommandMethod("SZ_M_TREE")]   public static void Cmd_SZ_M_TREE()   { FeatureRoute.Run("CADQTO_SZ_M_TREE"); }
        [CommandMethod("SZ_M_SHRUB")]  public static void Cmd_SZ_M_SHRUB()  { FeatureRoute.Run("CADQTO_SZ_M_SHRUB"); }
        [CommandMethod("SZ_M_LAWN")]   public static void Cmd_SZ_M_LAWN()   { FeatureRoute.Run("CADQTO_SZ_M_LAWN"); }
        [CommandMethod("SZ_M_PAVE")]   public static void Cmd_SZ_M_PAVE()   { FeatureRoute.Run("CADQTO_SZ_M_PAVE"); }
        [CommandMethod("SZ_M_FENCE")]  public static void Cmd_SZ_M_FENCE()  { FeatureRoute.Run("CADQTO_SZ_M_FENCE"); }
        [CommandMethod("SZ_M_WALL")]   public static void Cmd_SZ_M_WALL()   { FeatureRoute.Run("CADQTO_SZ_M_WALL"); }
        [CommandMethod("SZ_M_ROCK")]   public static void Cmd_SZ_M_ROCK()   { FeatureRoute.Run("CADQTO_SZ_M_ROCK"); }
        [CommandMethod("SZ_M_POOLW")]  public static void Cmd_SZ_M_POOLW()  { FeatureRoute.Run("CADQTO_SZ_M_POOLW"); }
        [CommandMethod("SZ_M_POOLF")]  public static void Cmd_SZ_M_POOLF()  { FeatureRoute.Run("CADQTO_SZ_M_POOLF"); }
        [CommandMethod("SZ_M_SL")]     public static void Cmd_SZ_M_SL()     { FeatureRoute.Run("CADQTO_SZ_M_SL"); }

        // ========== 市政 桥梁 / 隧道 / 涵洞 ==========
        [CommandMethod("SZ_M_QPILE")]  public static void Cmd_SZ_M_QPILE()  { FeatureRoute.Run("CADQTO_SZ_M_QPILE"); }
        [CommandMethod("SZ_M_PIER")]   public static void Cmd_SZ_M_PIER()   { FeatureRoute.Run("CADQTO_SZ_M_PIER"); }
        [CommandMethod("SZ_M_PCAP")]   public static void Cmd_SZ_M_PCAP()   { FeatureRoute.Run("CADQTO_SZ_M_PCAP"); }
        [CommandMethod("SZ_M_GIRDER")] public static void Cmd_SZ_M_GIRDER() { FeatureRoute.Run("CADQTO_SZ_M_GIRDER"); }
        [CommandMethod("SZ_M_BEARING")] public static void Cmd_SZ_M_BEARING(){ FeatureRoute.Run("CADQTO_SZ_M_BEARING"); }
        [CommandMethod("SZ_M_EJOINT")] public static void Cmd_SZ_M_EJOINT() { FeatureRoute.Run("CADQTO_SZ_M_EJOINT"); }
        [CommandMethod("SZ_M_BPARA")]  public static void Cmd_SZ_M_BPARA()  { FeatureRoute.Run("CADQTO_SZ_M_BPARA"); }
        [CommandMethod("SZ_M_TPORTAL")]public static void Cmd_SZ_M_TPORTAL(){ FeatureRoute.Run("CADQTO_SZ_M_TPORTAL"); }
        [CommandMethod("SZ_M_TSUP")]   public static void Cmd_SZ_M_TSUP()   { FeatureRoute.Run("CADQTO_SZ_M_TSUP"); }
        [CommandMethod("SZ_M_TLINING")]public static void Cmd_SZ_M_TLINING(){ FeatureRoute.Run("CADQTO_SZ_M_TLINING"); }
        [CommandMethod("SZ_M_TINVERT")] public static void Cmd_SZ_M_TINVERT(){ FeatureRoute.Run("CADQTO_SZ_M_TINVERT"); }
        [CommandMethod("SZ_M_ACULV")] public static void Cmd_SZ_M_ACULV() { FeatureRoute.Run("CADQTO_SZ_M_ACULV"); }
        [CommandMethod("SZ_M_CHEAD")] public static void Cmd_SZ_M_CHEAD() { FeatureRoute.Run("CADQTO_SZ_M_CHEAD"); }

        /// <summary>
        /// 表格 OCR 识别——可选功能包。宿主装了功能包 → 经网关转发到路由 <see cref="OcrFeatureCommand"/>；
        /// 没装或转发失败 → 记日志并提示安装方式。
        /// </summary>
        [CommandMethod("TableOcr")]
        public static void TableOcr()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                var host = Host.AutoCAD.FeatureHostBootstrap.Current;
                if (host != null && host.GatewayInvoke(OcrFeatureCommand))
                {
                    AppEntry.WriteDebugLog("[TableOcr] 已转发到功能包路由 " + OcrFeatureCommand);
                    return;
                }
            }
            catch (Exception ex) { AppEntry.WriteDebugLog("[TableOcr] 转发失败: " + ex.GetType().Name + ": " + ex.Message); }
            AppEntry.WriteDebugLog("[TableOcr] 功能包未安装（路由 " + OcrFeatureCommand + " 不存在）→ 已提示安装方式");
            ed?.WriteMessage("\n[表格OCR识别] 这是**可选功能包**，当前未安装。\n" +
                "  安装：打开桌面端「CAD 算量工具箱 → 功能包」→ 选中「表格 OCR 识别」→ 安装，运行中的 CAD 会自动生效（约 1 秒）。\n");
        }

        // ========== 开发期：功能包装载 / 卸载 / 重载 ==========
        // 从任意目录装载 = 在 CAD 里执行任意代码：默认关闭，设环境变量 `CADQTO_DEV=1` 启用。

        /// <summary>已由本会话 CADQTO_DEV_LOAD 装载的功能包（按 id）。</summary>
        private static readonly Dictionary<string, CadQuantityTakeoffToolbox.PluginKit.LoadedFeature> devFeatures =
            new Dictionary<string, CadQuantityTakeoffToolbox.PluginKit.LoadedFeature>(StringComparer.OrdinalIgnoreCase);

        /// <summary>`CADQTO_DEV` 为 1 / true / yes 时启用开发重载机；未设置或其余值一律禁用。</summary>
        private static bool DevFeaturesEnabled
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("CADQTO_DEV");
                if (string.IsNullOrWhiteSpace(v)) return false;
                v = v.Trim();
                return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>CADQTO_DEV_LOAD —— 装载一个功能包（按目录或 id）。会弹输入框。</summary>
        [CommandMethod("CADQTO_DEV_LOAD")]
        public static void DevLoadFeature()
        {
            if (!RequireDevFeatures()) return;
            string arg = PromptForFeature("要装载的功能包");
            if (arg == null) return;
            DoDevLoad(arg);
        }

        /// <summary>CADQTO_DEV_UNLOAD —— 卸载一个功能包（按 id 或目录）。</summary>
        [CommandMethod("CADQTO_DEV_UNLOAD")]
        public static void DevUnloadFeature()
        {
            if (!RequireDevFeatures()) return;
            string id = PromptForFeature("要卸载的功能 id");
            if (id == null) return;
            DoDevUnload(id);
        }

        /// <summary>CADQTO_DEV_RELOAD —— 卸载已装载的同 id 功能包再装载（按目录或 id）。</summary>
        [CommandMethod("CADQTO_DEV_RELOAD")]
        public static void DevReloadFeature()
        {
            if (!RequireDevFeatures()) return;
            string arg = PromptForFeature("要重载的功能包");
            if (arg == null) return;
            DoDevReload(arg);
        }

        /// <summary>按参数（去掉首尾空白）重载功能包；空参数不做任何事。</summary>
        internal static void ReloadTrimmed(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return;
            if (!RequireDevFeatures()) return;
            DoDevReload(arg.Trim());
        }

        // ----- 实现 -----

        private static void DoDevLoad(string arg)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                var host = Host.AutoCAD.FeatureHostBootstrap.Ensure(null, CreateLicenseGate(),
                    null, CatalogAuthSource());
                if (host == null) { Notify(ed, ""); return; }
                ResolvedFeature pkg;
                try
                {
                    pkg = ResolveFeature(arg, host.Host.HostYear);
                }
                catch (Exception ex)
                {
                    Notify(ed, "\n[开发加载] 解析失败：" + ex.Message);
                    PrintKnownPackages(ed);
                    return;
                }
                var fp = new CadQuantityTakeoffToolbox.PluginKit.FeaturePackage(pkg.Manifest, pkg.AssemblyPath);
                if (host.Features.IsLoaded(fp.Id))
                {
                    Notify(ed, "\n[开发加载] " + fp.Id + " 已装载（v" + host.Features.GetLoadedVersion(fp.Id) + "）" +
                               "\n  改完代码请用 CADQTO_DEV_RELOAD 重载，或先 CADQTO_DEV_UNLOAD");
                    return;
                }
                var adapter = Host.AutoCAD.FeatureHostBootstrap.Adapter;
                int routeBefore = adapter?.Commands.Count ?? 0;
                int menuBefore = adapter?.MenuCount ?? 0;
                var loaded = host.Features.Load(fp, true);
                devFeatures[fp.Id] = loaded;
                bool activated = host.Features.Activate(fp.Id);
                int routeAfter = adapter?.Commands.Count ?? 0;
                int menuAfter = adapter?.MenuCount ?? 0;
                AppEntry.WriteDebugLog($"[开发加载] {fp.Id} v{fp.Manifest.Version} " +
                             $"active={activated} 路由 {routeBefore}->{routeAfter} 菜单 {menuBefore}->{menuAfter} " +
                             $"dll={pkg.AssemblyPath}");
                Notify(ed, "\n[开发加载] ✓ " + fp.Id + " v" + fp.Manifest.Version +
                           "\n  入口      : " + fp.Manifest.EntryType +
                           "\n  装配件    : " + pkg.AssemblyPath +
                           "\n  来源      : " + pkg.Source +
                           "\n  状态      : " + (activated ? "已激活（仅本会话，重启 CAD 后消失）" : "已装载但未激活（依赖未满足？）") +
                           $"\n  新增注册  : 命令路由 +{routeAfter - routeBefore}，菜单项 +{menuAfter - menuBefore}");
            }
            catch (Exception ex)
            {
                AppEntry.WriteDebugLog("[开发加载] 失败 " + ex.GetType().Name + ": " + ex.Message);
                Notify(ed, "\n[开发加载] 失败：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>卸载一个功能包：`Deactivate` → `Unload`，并探测其装载上下文是否已被回收。
        /// 没装载 → 列出已装载的 id。</summary>
        private static void DoDevUnload(string idArg)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                var host = Host.AutoCAD.FeatureHostBootstrap.Ensure(null, CreateLicenseGate(),
                    null, CatalogAuthSource());
                if (host == null) { Notify(ed, ""); return; }
                string id = ResolveLoadedId(idArg, host);
                if (string.IsNullOrEmpty(id) || !host.Features.IsLoaded(id))
                {
                    Notify(ed, "\n[开发卸载] 未装载：" + (string.IsNullOrEmpty(id) ? idArg : id) +
                               "\n  已装载：" + DescribeLoadedFeatures(host));
                    return;
                }
                var a = Host.AutoCAD.FeatureHostBootstrap.Adapter;
                int cmdBefore = a?.Commands.Count ?? 0; int menuBefore = a?.MenuCount ?? 0;
                // 装载时登记的 ALC 弱引用（按 id）——用于可观测的内存回收探测
                var weak = ReleaseDevFeature(host, id);
                int cmdAfter = a?.Commands.Count ?? 0; int menuAfter = a?.MenuCount ?? 0;
                string collected = weak != null ? (IsCollected(weak) ? "已回收（内存干净）" : "未回收 —— 引用 acdbmgd 的包在平台上就回收不掉（架构 §19.22.8b）。\n              逻辑卸载已完成，可以继续装载新版本；但反复重载会累积内存，\n              连续开发几小时后重启一次 CAD。") : "无法探测 —— 这个包不是本次会话用 CADQTO_DEV_LOAD 装的（弱引用不在手上）";
                AppEntry.WriteDebugLog($"[开发卸载] {id} 路由 {cmdBefore}->{cmdAfter} " +
                             $"菜单 {menuBefore}->{menuAfter} ALC探测={collected.Split('（')[0]}");
                Notify(ed, "\n[开发卸载] ✓ " + id +
                           $"\n  撤销注册  : 命令路由 -{cmdBefore - cmdAfter}，菜单项 -{menuBefore - menuAfter}" +
                           "\n  ALC 回收  : " + collected);
            }
            catch (Exception ex)
            {
                AppEntry.WriteDebugLog("[开发卸载] 失败 " + ex.GetType().Name + ": " + ex.Message);
                Notify(ed, "\n[开发卸载] 失败：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>重载：同 id 已装载则先卸载并报告回收情况，再按原参数装载。</summary>
        private static void DoDevReload(string arg)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                var host = Host.AutoCAD.FeatureHostBootstrap.Ensure(null, CreateLicenseGate(),
                    null, CatalogAuthSource());
                if (host == null) { Notify(ed, ""); return; }
                var pkg = ResolveFeature(arg, host.Host.HostYear);
                if (host.Features.IsLoaded(pkg.Manifest.Id))
                {
                    Notify(ed, "");
                    var weak = ReleaseDevFeature(host, pkg.Manifest.Id);
                    Notify(ed, weak == null
                        ? "\n  ALC 回收  : 无法探测（不是本会话用 CADQTO_DEV_LOAD 装的）"
                        : IsCollected(weak)
                            ? "\n  ALC 回收  : 已回收"
                            : "\n  ALC 回收  : 未回收（平台限制，§19.22.8b —— 逻辑卸载已完成）");
                }
                DoDevLoad(arg);
            }
            catch (Exception ex)
            {
                AppEntry.WriteDebugLog("[开发重载] 失败 " + ex.GetType().Name + ": " + ex.Message);
                Notify(ed, "\n[开发重载] 失败：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>从登记表取出该 id 的 ALC 弱引用，再停用并卸载。单独成方法（不内联），
        /// 以免调用方的局部变量把已卸载的上下文当作根留住。</summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static WeakReference ReleaseDevFeature(
            CadQuantityTakeoffToolbox.PluginKit.FeatureHost host, string id)
        {
            WeakReference weak = null;
            if (devFeatures.TryGetValue(id, out var loaded))
            {
                weak = loaded.ContextRef;
                devFeatures.Remove(id);
            }
            host.Features.Deactivate(id);
            host.Features.Unload(id);
            return weak;
        }

        private static bool IsCollected(WeakReference weak)
        {
            if (weak == null) return false;
            for (int i = 0; i < 8; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                if (!weak.IsAlive) return true;
                System.Threading.Thread.Sleep(30);
            }
            return !weak.IsAlive;
        }

        /// <summary>找功能包目录、编译输出与清单，并校验装配件存在且与当前宿主兼容。</summary>
        private static ResolvedFeature ResolveFeature(string arg, int hostYear)
        {
            string dir = ResolveFeatureDirectory(arg, hostYear);
            string featureDir = ResolveBuildOutput(dir, hostYear);
            if (featureDir == null)
                throw new InvalidOperationException("找不到编译输出目录（先 build 一下这个功能包）：" + dir);
            string manifestPath = FindManifest(featureDir, hostYear);
            if (manifestPath == null)
                throw new InvalidOperationException("找不到可用的清单（manifest.json / manifest.template.json）：" + featureDir);

            var manifest = CadQuantityTakeoffToolbox.PluginKit.FeatureManifest.FromFile(manifestPath);
            string dll = string.IsNullOrWhiteSpace(manifest.EntryAssembly)
                ? manifest.Id.Split('.').Last() + ".dll"
                : manifest.EntryAssembly;
            string dllPath = Path.Combine(featureDir, dll);
            if (!File.Exists(dllPath))
                throw new InvalidOperationException("清单声明的装配件不存在：" + dllPath + "（entryAssembly=" + manifest.EntryAssembly + "）");
            if (!manifest.IsCompatibleWithHost(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString(), hostYear, null))
                throw new InvalidOperationException($"清单与当前宿主不兼容：需 {manifest.MinHostYear}+（当前 AutoCAD {hostYear}）：{manifestPath}");

            return new ResolvedFeature
            {
                Manifest = manifest,
                AssemblyPath = dllPath,
                Source = Path.GetFileName(manifestPath) + " @ " + Path.GetFileName(featureDir.TrimEnd('\\', '/'))
            };
        }

        /// <summary>「目录或 id」→ 功能包目录，按优先级：
        /// ① 已存在的文件 → 取其所在目录；② 已存在的目录；
        /// ③ 在各源码树根下找名称包含该参数（大小写不敏感）的子目录。</summary>
        private static string ResolveFeatureDirectory(string arg, int hostYear)
        {
            string a = (arg ?? string.Empty).Trim().Trim('"');
            if (a.Length == 0) throw new InvalidOperationException("没有给出目录或功能 id");

            if (File.Exists(a)) return Path.GetDirectoryName(a);
            if (Directory.Exists(a)) return a;

            foreach (var root in CandidateFeatureRoots())
            {
                if (!Directory.Exists(root)) continue;
                foreach (var sub in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(sub);
                    if (name.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) return sub;
                }
            }
            throw new InvalidOperationException("既不是存在的目录/文件，也不像已知的功能 id：" + a);
        }

        /// <summary>功能包源码树根（已去重）：环境变量 `CADQTO_DEV_FEATURES_SRC`（分号分隔）
        /// + `CADQTO_DEV_SRC\CadQuantityTakeoffToolbox.PluginKit\features` + 装载配置的 `featuresRoot`。</summary>
        private static IEnumerable<string> CandidateFeatureRoots()
        {
            var roots = new List<string>();
            string srcEnv = Environment.GetEnvironmentVariable("CADQTO_DEV_FEATURES_SRC");
            if (!string.IsNullOrWhiteSpace(srcEnv))
                roots.AddRange(srcEnv.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)));
            string devSrc = Environment.GetEnvironmentVariable("CADQTO_DEV_SRC");
            if (!string.IsNullOrWhiteSpace(devSrc))
                roots.Add(Path.Combine(devSrc, "CadQuantityTakeoffToolbox.PluginKit", "features"));
            var cfgRoot = Host.AutoCAD.FeatureHostBootstrap.Config?.FeaturesRoot;
            if (!string.IsNullOrWhiteSpace(cfgRoot)) roots.Add(cfgRoot);
            return roots.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>功能包目录 → 编译输出目录：目录本身已有 DLL 则直接用；否则按宿主版本选目标框架
        /// （2027+ 选 net10.0-windows，其余 net8.0-windows），在 bin\Release / bin\Debug 下取有 DLL 且最近写入的那份。</summary>
        private static string? ResolveBuildOutput(string featureDir, int hostYear)
        {
            if (HasDlls(featureDir)) return featureDir;

            string tfm = hostYear >= 2027 ? "net10.0-windows" : "net8.0-windows";
            var candidates = new List<string>
            {
                Path.Combine(featureDir, "bin", "Release", tfm),
                Path.Combine(featureDir, "bin", "Debug", tfm),
                Path.Combine(featureDir, "bin", "Release", tfm.Replace("-windows", string.Empty)),
                Path.Combine(featureDir, "bin", "Debug", tfm.Replace("-windows", string.Empty))
            };
            return candidates
                .Where(d => Directory.Exists(d) && Directory.GetFiles(d, "*.dll").Length > 0)
                .Select(d => new DirectoryInfo(d))
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .ToList()
                .FirstOrDefault()?.FullName;
        }

        private static bool HasDlls(string dir)
        {
            return Directory.Exists(dir) && Directory.GetFiles(dir, "*.dll").Length != 0;
        }

        /// <summary>从给定目录向上最多 4 层，找与当前宿主兼容的清单。候选文件顺序按宿主版本：
        /// 2027+ 为 manifest.json → manifest.template.json → manifest.template.net8.json，
        /// 其余为 manifest.json → manifest.template.net8.json → manifest.template.json；
        /// 解析失败或不兼容的清单跳过。</summary>
        private static string? FindManifest(string dllCwd, int hostYear)
        {
            string[] names = hostYear >= 2027
                ? new[] { "manifest.json", "manifest.template.json", "manifest.template.net8.json" }
                : new[] { "manifest.json", "manifest.template.net8.json", "manifest.template.json" };
            var dir = new DirectoryInfo(dllCwd);
            for (int up = 0; up < 4 && dir != null; up++, dir = dir.Parent)
            {
                foreach (var name in names)
                {
                    string path = Path.Combine(dir.FullName, name);
                    if (!File.Exists(path)) continue;
                    try
                    {
                        var mf = CadQuantityTakeoffToolbox.PluginKit.FeatureManifest.FromFile(path);
                        if (mf.IsCompatibleWithHost(
                                Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString(), hostYear, null))
                            return path;
                    }
                    catch { /* 跳过解析失败的清单继续找 */ }
                }
            }
            return null;
        }

        /// <summary>CADQTO_DEV_UNLOAD 的参数解析：空 → null；已装载的 id 原样返回；
        /// 否则按目录解出清单里的 id；解析不出则原样返回。</summary>
        private static string? ResolveLoadedId(string? idOrDirArg, CadQuantityTakeoffToolbox.PluginKit.FeatureHost host)
        {
            string a = (idOrDirArg ?? string.Empty).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(a)) return null;
            if (host.Features.IsLoaded(a)) return a;
            try
            {
                string featureDir = ResolveFeatureDirectory(a, host.Host.HostYear);
                string build = ResolveBuildOutput(featureDir, host.Host.HostYear) ?? featureDir;
                string manifestPath = FindManifest(build, host.Host.HostYear);
                if (manifestPath != null)
                {
                    string id = CadQuantityTakeoffToolbox.PluginKit.FeatureManifest.FromFile(manifestPath).Id;
                    return id;
                }
            }
            catch { /* 解析失败按 id 原样处理 */ }
            return a;
        }

        /// <summary>当前已装载的功能包 id（诊断 / 提示用）。</summary>
        private static string DescribeLoadedFeatures(CadQuantityTakeoffToolbox.PluginKit.FeatureHost host)
        {
            var ids = host.Features.LoadedIds;
            return ids.Count == 0 ? "(无)" : string.Join(", ", ids);
        }

        /// <summary>打印「可按 id 装载」的功能包源码目录。</summary>
        private static void PrintKnownPackages(Editor? ed)
        {
            try
            {
                var names = new List<string>();
                foreach (var root in CandidateFeatureRoots())
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (var sub in Directory.GetDirectories(root))
                    {
                        string name = Path.GetFileName(sub);
                        if (name.StartsWith("CadQuantityTakeoffToolbox.Features.", StringComparison.OrdinalIgnoreCase))
                        {
                            names.Add("  · " + name.Substring("CadQuantityTakeoffToolbox.Features.".Length)
                                      + "   (" + sub + ")");
                        }
                    }
                }
                if (names.Count == 0) { Notify(ed, ""); return; }
                Notify(ed, "\n  可用功能包（按 id 装载）：\n" + string.Join("\n", names));
            }
            catch { /* 枚举失败不影响主报错路径 */ }
        }

        /// <summary>弹输入框要目录或功能 id；默认值为上次输入（没有则 "civil"），非空输入会被记住。</summary>
        private static string PromptForFeature(string label)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return null;
            var pso = new PromptStringOptions("\n" + label + "（目录 / 功能 id）")
            {
                AllowSpaces = true, UseDefaultValue = true, DefaultValue = ReadLastFeatureArg() ?? "civil"
            };
            var r = ed.GetString(pso);
            if (r.Status != PromptStatus.OK) return null;
            string arg = r.StringResult;
            if (!string.IsNullOrWhiteSpace(arg)) SaveLastFeatureArg(arg);
            return arg;
        }

        private static string LastFeatureArgPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto", "dev-feature-last.txt");

        private static string ReadLastFeatureArg()
        {
            try
            {
                string path = LastFeatureArgPath;
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch { return null; }
        }

        private static void SaveLastFeatureArg(string arg)
        {
            try
            {
                string path = LastFeatureArgPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                File.WriteAllText(path, arg);
            }
            catch { }
        }

        private static void Notify(Editor? ed, string message)
        {
            try { ed?.WriteMessage(message); } catch { }
        }

        /// <summary>开发重载机被禁用时提示并返回 false。</summary>
        private static bool RequireDevFeatures()
        {
            if (DevFeaturesEnabled) return true;
            Notify(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor,
                "\n[开发加载] 已禁用（需设环境变量 CADQTO_DEV=1）。发布版不提供从任意目录装载未签名代码的入口。");
            return false;
        }

        /// <summary>宿主冒烟自检：全局注册的 Stop/Start 可逆性，以及示例 / 真实功能包的安装、
        /// 停用、启用、卸载、重装全生命周期。</summary>
        [CommandMethod("CADQTO_FEATURES_SELFTEST")]
        public static void FeatureManagerSelfTest()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            int fails = 0;
            void Log(string msg)
            {
                AppEntry.WriteDebugLog(msg);
                try { ed?.WriteMessage("\n" + msg); } catch { }
            }
            void Check(bool ok, string name)
            {
                if (!ok) fails++;
                Log((ok ? "[PASS] " : "[FAIL] ") + name);
            }

            // 冒烟期间暂停热插拔，结束后恢复
            Host.AutoCAD.FeatureHostBootstrap.PauseHotplug();
            try
            {
                CadQuantityTakeoffToolbox.PluginKit.FeatureRow sample;
                CadQuantityTakeoffToolbox.PluginKit.FeatureRow realPackage;
                Log("=== HOST-SMOKE START ===");
                var cfg = Host.AutoCAD.FeatureHostBootstrap.LoadConfig(null);
                Log("featuresRoot = " + cfg.FeaturesRoot);
                Log("catalogUrl   = " + cfg.CatalogUrl);
                Log($"publicKey    = {cfg.PublicKeyPath} (exists={File.Exists(cfg.PublicKeyPath ?? "")})");

                // ---------- 宿主全局状态可逆性：Stop 全撤、Start 原样重建 ----------
                Log($"--- 宿主全局注册（可逆性）--- effectCount={PluginRuntime.GetEffectCount()} " +
                    $"startCount={PluginRuntime.GetStartCount()} " +
                    $"running={PluginRuntime.IsRunning()}");
                int countBaseline = PluginRuntime.GetEffectCount();
                Check(countBaseline > 0, "宿主应已登记若干全局注册（实际 " + countBaseline + "）");
                if (CountCadQtoRibbonTabs() == 0)
                {
                    Log("[INFO] Ribbon 尚未构建，先构建一次");
                    RibbonBuilder.BuildRibbon();
                }
                Check(CountCadQtoRibbonTabs() >= 1, "Stop 之前：本插件的 Ribbon 选项卡应存在");
                Check(Host.AutoCAD.FeatureHostBootstrap.Current != null, "Stop 之前：宿主运行时应在");

                // 重复 Start 不得累积注册
                PluginRuntime.Start();
                Check(PluginRuntime.GetEffectCount() == countBaseline,
                    $"重复 Start 不应累积（{countBaseline} → {PluginRuntime.GetEffectCount()}）");

                Log("--- Stop：撤销全局注册 + 释放宿主运行时 ---");
                PluginRuntime.Stop();
                Check(PluginRuntime.GetEffectCount() == 0,
                    $"Stop 应回收全部全局注册（实际 {PluginRuntime.GetEffectCount()}）");
                Check(CountCadQtoRibbonTabs() == 0, "Stop 之后：本插件的 Ribbon 选项卡应被移除");
                Check(Host.AutoCAD.FeatureHostBootstrap.Current == null, "Stop 之后：宿主运行时应已释放（功能包全部停用卸载）");

                Log("--- Start：原样重建 ---");
                PluginRuntime.Start();
                Check(PluginRuntime.GetEffectCount() == countBaseline,
                    $"Stop→Start 应**原样重建**（期望 {countBaseline}，实际 {PluginRuntime.GetEffectCount()}）");
                Check(CountCadQtoRibbonTabs() >= 1, "Start 之后：Ribbon 选项卡应重建");
                Check(Host.AutoCAD.FeatureHostBootstrap.Current != null, "Start 之后：宿主运行时应重建");

                var host = Host.AutoCAD.FeatureHostBootstrap.Ensure(cfg,
                    CreateLicenseGate(), null, CatalogAuthSource());
                var testPanel = new CadQuantityTakeoffToolbox.PluginKit.FeaturePanelController(host, null);
                try { testPanel.LoadCatalog(cfg.CatalogUrl); }
                catch (Exception ex) { Log("[WARN] 加载目录失败: " + ex.Message); }
                Check(testPanel.Rows.Count > 0, "目录应有条目（实际 " + testPanel.Rows.Count + "）");

                // ---------- 阶段 1：示例功能包全生命周期 ----------
                sample = testPanel.Rows.FirstOrDefault(
                        r => string.Equals(r.Id, "cadqto.sample.ac", StringComparison.OrdinalIgnoreCase))
                    ?? testPanel.Rows.FirstOrDefault(r => r.CanInstall);
                if (sample == null)
                {
                    Check(false, "目录里应有「可安装且授权允许」的条目");
                }
                else
                {
                    Log("目标功能: " + sample.Id + " " + sample.Version);
                    int ribbonBaseline = CountAppRibbonItems();
                    int ribbonTabBaseline = CountCadQtoRibbonTabs();
                    Log($"Ribbon 基线: 按钮 {ribbonBaseline}，同名选项卡 {ribbonTabBaseline}");
                    var install = testPanel.Install(sample.Id, null);
                    Check(install.Ok, "安装成功（" + install.Message + "）");
                    Check(host.Features.IsActive(sample.Id), "安装后已激活");
                    if (sample.Id.StartsWith("cadqto.sample", StringComparison.OrdinalIgnoreCase))
                        Check((Host.AutoCAD.FeatureHostBootstrap.Adapter?.LogText ?? "").Contains("已注册 WinForms 消息过滤器"),
                            "功能包应能注册并注销外部静态表（WinForms 消息过滤器）");
                    int afterInstall = CountAppRibbonItems();
                    Check(afterInstall > ribbonBaseline,
                        $"安装后宿主选项卡按钮应变多（基线 {ribbonBaseline} → {afterInstall}）");
                    Check(CountCadQtoRibbonTabs() == ribbonTabBaseline,
                        $"功能项**不得**另建同名选项卡（基线 {ribbonTabBaseline} → {CountCadQtoRibbonTabs()}）");

                    var sampleRow = testPanel.Rows.FirstOrDefault(r => string.Equals(r.Id, sample.Id, StringComparison.OrdinalIgnoreCase));
                    Check(sampleRow != null && !sampleRow.SelfTestSupported, "示例功能未实现自检 → 不应自称支持");
                    Check(sampleRow != null && sampleRow.SelfTestText == "—",
                        $"不支持自检时列应为「—」（实际「{sampleRow?.SelfTestText}」）");
                    var skipped = testPanel.RunSelfTest(sample.Id);
                    Check(skipped != null && skipped.Contains("未实现自检"), $"手动自检应说明未实现（实际「{skipped}」）");

                    Check(testPanel.Disable(sample.Id), "停用成功");
                    Check(!host.Features.IsActive(sample.Id), "停用后未激活");
                    Check(testPanel.Enable(sample.Id), "启用成功");
                    Check(host.Features.IsActive(sample.Id), "启用后已激活");

                    Check(testPanel.Uninstall(sample.Id), "卸载成功");
                    Check(!host.Features.IsLoaded(sample.Id), "卸载后未装载");
                    Check(CountAppRibbonItems() == ribbonBaseline, "卸载后宿主选项卡按钮应回到基线（基线 " + ribbonBaseline + " → " + CountAppRibbonItems() + "）");
                }

                // ---------- 阶段 2：可选真实功能包——安装 → 自检 → 卸载 → 再安装 ----------
                realPackage = testPanel.Rows.FirstOrDefault(
                    r => r.CanInstall && !r.Required
                        && !r.Id.StartsWith("cadqto.sample", StringComparison.OrdinalIgnoreCase));
                if (realPackage == null)
                {
                    Log("[SKIP] 目录里没有「可安装且非必装」的真实功能包（阶段 2 跳过）");
                }
                else
                {
                    Log("目标功能(阶段2): " + realPackage.Id + " " + realPackage.Version);
                    int realBefore = CountAppRibbonItems();
                    var realInstall = testPanel.Install(realPackage.Id, null);
                    Check(realInstall.Ok, "真实功能包安装成功（" + realInstall.Message + "）");
                    Check(host.Features.IsActive(realPackage.Id), "真实功能包安装后已激活");
                    Check(CountAppRibbonItems() >= realBefore, $"安装后按钮数不应减少（{realBefore} → {CountAppRibbonItems()}）");

                    var realRow = testPanel.Rows.FirstOrDefault(r => string.Equals(r.Id, realPackage.Id, StringComparison.OrdinalIgnoreCase));
                    if (realRow != null && realRow.SelfTestSupported)
                    {
                        var pass = testPanel.RunSelfTest(realPackage.Id);
                        Check(pass != null && pass.Contains("PASS"), $"功能包自检应 PASS（实际「{pass}」）");
                    }
                    else Log("[SKIP] 该功能包未实现自检（IFeatureSelfTest）");

                    Check(testPanel.Uninstall(realPackage.Id), "真实功能包卸载成功");
                    Check(!host.Features.IsLoaded(realPackage.Id), "卸载后未装载");
                    Check(CountAppRibbonItems() == realBefore, $"卸载后按钮应回基线（{realBefore} → {CountAppRibbonItems()}）");

                    var realRowAfter = testPanel.Rows.FirstOrDefault(r => string.Equals(r.Id, realPackage.Id, StringComparison.OrdinalIgnoreCase));
                    Check(realRowAfter != null && realRowAfter.CanInstall, "卸载后该模块应仍可安装");

                    var reinstall = testPanel.Install(realPackage.Id, null);
                    Check(reinstall.Ok, "卸载后**重新安装**应成功（" + reinstall.Message + "）");
                    Check(host.Features.IsActive(realPackage.Id), "重装后已激活");
                    Check(testPanel.Uninstall(realPackage.Id), "收尾卸载成功");
                }
            }
            catch (Exception ex) { Check(false, "自检异常: " + ex); }
            finally
            {
                Host.AutoCAD.FeatureHostBootstrap.ResumeHotplug();
            }

            Log(fails == 0 ? "HOST-SMOKE ALL PASS" : $"HOST-SMOKE FAILED: {fails}");
            Log("=== HOST-SMOKE DONE ===");
        }

        /// <summary>宿主 Ribbon 选项卡 CADQTO_RIBBON_TAB 下的按钮数（冒烟的定量锚点）；取不到为 -1。</summary>
        private static int CountAppRibbonItems()
        {
            try
            {
                return Host.AutoCAD.FeatureHostBootstrap.Adapter?.InspectRibbonItemCount("CADQTO_RIBBON_TAB") ?? -1;
            }
            catch { return -1; }
        }

        /// <summary>标题为「CAD算量工具箱-通用」的 Ribbon 选项卡个数；取不到为 -1。</summary>
        private static int CountCadQtoRibbonTabs()
        {
            try
            {
                int n = 0;
                foreach (Autodesk.Windows.RibbonTab t in Autodesk.Windows.ComponentManager.Ribbon.Tabs)
                {
                    if (string.Equals(t.Title, "CAD算量工具箱-通用", StringComparison.Ordinal)) n++;
                }
                return n;
            }
            catch { return -1; }
        }

        /// <summary>显示登录与授权状态，并可打开桌面端、下载页或官网。</summary>
        [CommandMethod("LoginAuthorize")]
        public static void LoginAuthorize()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            var status = CadQuantityTakeoffToolbox.PluginKit.LicenseGate.Inspect();
            ed.WriteMessage("\n--- 登录与授权 ---\n");
            switch (status.Kind)
            {
                case CadQuantityTakeoffToolbox.PluginKit.GateStatusKind.Licensed:
                    var state = status.State;
                    string expiry = state.ExpiresAt.HasValue
                        ? $"到期 {state.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}"
                        : "永久授权";
                    ed.WriteMessage($"✅ 已授权\u3000账号：{(string.IsNullOrEmpty(state.Username) ? "—" : state.Username)}\u3000" +
                                    $"版本：{(string.IsNullOrEmpty(state.Edition) ? "standard" : state.Edition)}\u3000{expiry}\n");
                    break;
                case CadQuantityTakeoffToolbox.PluginKit.GateStatusKind.Expired:
                    ed.WriteMessage("⏰ 授权已过期\u3000" + status.Message + "\n");
                    break;
                default:
                    ed.WriteMessage("❌ 未登录\u3000" + status.Message + "\n");
                    break;
            }
            if (CadQuantityTakeoffToolbox.PluginKit.LicenseGate.DevBypassEnabled)
            {
                ed.WriteMessage("⚠\uFE0F 开发模式：已跳过授权检查（环境变量 CADQTO_DEV_UNLICENSED=1），无需登录桌面端。发版验证前请取消该环境变量。\n");
                return;
            }
            ed.WriteMessage("授权在桌面端「CAD 算量工具箱」完成：登录一次，AutoCAD / WPS / Excel 共用。\n");
            string desktop = CadQuantityTakeoffToolbox.PluginKit.DesktopLocator.Find();
            if (desktop != null) ed.WriteMessage("桌面端：" + desktop + "\n");
            else ed.WriteMessage("未找到桌面端 —— 可选「下载页」安装。\n");

            var pko = new PromptKeywordOptions("\n[打开桌面端(O)/下载页(D)/官网(W)/关闭(C)]") { AllowNone = true };
            pko.Keywords.Add("O", "O", "打开桌面端");
            pko.Keywords.Add("D", "D", "下载页");
            pko.Keywords.Add("W", "W", "官网");
            pko.Keywords.Add("C", "C", "关闭");
            pko.Keywords.Default = "C";
            var res = ed.GetKeywords(pko);
            if (res.Status != PromptStatus.OK) return;
            switch (res.StringResult)
            {
                case "O":
                    if (CadQuantityTakeoffToolbox.PluginKit.DesktopLocator.TryLaunch(out string error))
                        ed.WriteMessage("已启动桌面端，请在其中登录；完成后执行 CADQTO_LICENSE 复核状态。\n");
                    else
                        ed.WriteMessage("无法打开桌面端：" + error + "\n");
                    break;
                case "D":
                    OpenUrl(DownloadPageUrl);
                    break;
                case "W":
                    OpenUrl(HomeUrl);
                    break;
            }
        }

        /// <summary>旧命令名兼容。</summary>
        [CommandMethod("SoftwareLicense")]
        public static void SoftwareLicenseCompat()
        {
            LoginAuthorize();
        }

        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>功能包授权门：`CADQTO_SMOKE_GRANT_VIP=1` 时全部放行（冒烟用），否则按当前授权状态。</summary>
        internal static CadQuantityTakeoffToolbox.PluginKit.ILicenseGate CreateLicenseGate()
        {
            if (Environment.GetEnvironmentVariable("CADQTO_SMOKE_GRANT_VIP") == "1")
                return new CadQuantityTakeoffToolbox.PluginKit.DelegateLicenseGate(id => true);
            return new CadQuantityTakeoffToolbox.PluginKit.DelegateLicenseGate(id => LicenseGuard.IsLicensed);
        }

        /// <summary>目录访问凭据：取已保存的登录令牌与设备 id；没有令牌或读取失败时为 null。</summary>
        internal static Func<CadQuantityTakeoffToolbox.PluginKit.CatalogAuth> CatalogAuthSource()
        {
            return () =>
            {
                try
                {
                    var state = LicenseClient.LoadState();
                    if (state == null || string.IsNullOrEmpty(state.Token)) return null;
                    return new CadQuantityTakeoffToolbox.PluginKit.CatalogAuth
                    {
                        Token = state.Token,
                        DeviceId = string.IsNullOrEmpty(state.DeviceId) ? LicenseClient.GetOrCreateDeviceId() : state.DeviceId
                    };
                }
                catch { return null; }
            };
        }

        public static string[] CommandRegistry = new string[]
        {
            "LISTCMDS|列出本 DLL 所有可用命令|系统",
            "LISTFILES|枚举工具目录下的 LISP 文件|系统"
        };

        [CommandMethod("LISTCMDS")]
        public static void ListCommands()
        {
            if (!LicenseGuard.RequireVip("")) return;
            Write("\n--- CAD_Toolbox 命令清单 ---\n");
            foreach (string cmd in CommandRegistry) Write("\n  " + cmd);
            Write("\n");
        }

        [CommandMethod("EXPORTCMDS")]
        public static void ExportCmds()
        {
            if (!LicenseGuard.RequireVip("")) return;
            string path = Path.GetTempPath() + "_cad_tb_cmdlist.txt";
            File.WriteAllLines(path, CommandRegistry);
            Write("\n📄 " + path);
        }

        [CommandMethod("LISTFILES")]
        public static void ListFiles()
        {
            if (!LicenseGuard.RequireVip("")) return;
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var files = new List<string>();
            try
            {
                foreach (string f in Directory.GetFiles(dir, "*.lsp")) files.Add(Path.GetFileName(f));
                foreach (string f in Directory.GetFiles(dir, "*.fas")) files.Add(Path.GetFileName(f));
            }
            catch (Exception ex)
            {
                Write("\n❌ " + ex.Message);
                return;
            }
            files.RemoveAll(f => f.StartsWith("0.OpenToolBox", StringComparison.OrdinalIgnoreCase));
            files.RemoveAll(f => f.StartsWith("ModuleList", StringComparison.OrdinalIgnoreCase));
            string path = Path.GetTempPath() + "_cad_tb_filelist.txt";
            File.WriteAllLines(path, files);
            Write("\n📄 " + path);
        }

        private static void Write(string message)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(message);
        }

        /// <summary>对所有已激活、实现了 IFeatureSelfTest 的功能包跑自检，汇总写入报告文件并打印。</summary>
        [CommandMethod("CADQTO_SELFTEST_REPORT")]
        public static void SelfTestReport()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            var sb = new System.Text.StringBuilder();
            int pass = 0;
            int fail = 0;
            int skip = 0;
            sb.AppendLine("=== CADQTO 功能自检报告 ===");
            sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            try
            {
                var host = Host.AutoCAD.FeatureHostBootstrap.Ensure(null, null, null, null);
                foreach (string id in host.Features.LoadedIds.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    if (!host.Features.IsActive(id))
                    {
                        sb.AppendLine($"[SKIP] {id}：未激活");
                        skip++;
                        continue;
                    }
                    var test = host.Features.GetInstance(id) as CadQuantityTakeoffToolbox.PluginKit.IFeatureSelfTest;
                    if (test == null)
                    {
                        sb.AppendLine($"[----] {id}：未实现 IFeatureSelfTest");
                        skip++;
                        continue;
                    }
                    string result;
                    try { result = test.SelfTest() ?? string.Empty; }
                    catch (Exception ex) { result = "FAIL：抛异常 " + ex.GetType().Name + ": " + ex.Message; }
                    bool ok = (result.StartsWith("通过", StringComparison.Ordinal) || result.StartsWith("自检 PASS", StringComparison.Ordinal))
                              && !result.Contains("未通过") && !result.Contains("FAIL", StringComparison.OrdinalIgnoreCase);
                    if (ok) pass++; else fail++;
                    sb.AppendLine($"[{(ok ? "PASS" : "FAIL")}] {id}：{result}");
                }
                sb.AppendLine();
                sb.AppendLine($"合计：PASS {pass} ｜ FAIL {fail} ｜ SKIP {skip}");
                sb.AppendLine(fail == 0 ? "结论：全部通过" : "结论：**存在失败项**");
            }
            catch (Exception ex)
            {
                sb.AppendLine("报告生成失败：" + ex.GetType().Name + ": " + ex.Message);
                sb.AppendLine("结论：**存在失败项**");
                fail++;
            }
            string text = sb.ToString();
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto", "selftest_report.txt");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
                text += "\n报告：" + path;
            }
            catch (Exception ex)
            {
                text += "\n（报告写入失败：" + ex.Message + "）";
            }
            try
            {
                foreach (string line in text.Split('\n'))
                    ed?.WriteMessage("\n" + line.TrimEnd('\r'));
            }
            catch { }
            AppEntry.WriteDebugLog($"[SELFTEST-REPORT] pass={pass} fail={fail} skip={skip} path={path}");
        }

        /// <summary>待切换页签的请求文件：存在时读出标题片段并删除。</summary>
        private static string UiTabRequestPath => Path.Combine(Path.GetTempPath(), "cadqto_ui_tab.txt");

        /// <summary>切换 Ribbon 页签：有请求文件时切到标题含该片段的页签，否则切到下一个页签。</summary>
        [CommandMethod("CADQTO_UI_TAB")]
        public static void UiTab()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                string request = null;
                try
                {
                    if (File.Exists(UiTabRequestPath))
                    {
                        request = File.ReadAllText(UiTabRequestPath).Trim();
                        File.Delete(UiTabRequestPath);
                    }
                }
                catch { }
                if (!string.IsNullOrEmpty(request)) ActivateRibbonTabByTitle(request, ed);
                else CycleRibbonTab(ed);
            }
            catch (Exception ex)
            {
                AppEntry.WriteDebugLog("[UI] 失败: " + ex.GetType().Name + ": " + ex.Message);
                ed?.WriteMessage("\n[UI] 切换失败: " + ex.Message);
            }
        }

        internal static void ActivateRibbonTabByTitle(string titleFragment, Editor ed)
        {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null)
            {
                ed?.WriteMessage("\n[UI] Ribbon 未就绪");
                return;
            }
            var tabs = ribbon.Tabs.Cast<Autodesk.Windows.RibbonTab>().ToList();
            var target = tabs.FirstOrDefault(t => !string.IsNullOrEmpty(t.Title)
                && t.Title.IndexOf(titleFragment, StringComparison.OrdinalIgnoreCase) >= 0);
            if (target == null)
            {
                ed?.WriteMessage("\n[UI] 没找到页签：" + titleFragment + "\n     现有：" + string.Join(" / ", tabs.Select(t => t.Title)));
                return;
            }
            ribbon.ActiveTab = target;
            ed?.WriteMessage("\n[UI] 已切到：" + target.Title);
            AppEntry.WriteDebugLog("[UI] ActiveTab -> " + target.Title);
        }

        internal static void CycleRibbonTab(Editor ed)
        {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null)
            {
                ed?.WriteMessage("\n[UI] Ribbon 未就绪");
                return;
            }
            var tabs = ribbon.Tabs.Cast<Autodesk.Windows.RibbonTab>().ToList();
            if (tabs.Count == 0) return;
            var active = ribbon.ActiveTab;
            int index = active == null ? -1 : tabs.IndexOf(active);
            var next = tabs[(index + 1) % tabs.Count];
            ribbon.ActiveTab = next;
            ed?.WriteMessage("\n[UI] 已切到：" + next.Title);
            AppEntry.WriteDebugLog("[UI] ActiveTab -> " + next.Title);
        }

        private sealed class ResolvedFeature
        {
            public CadQuantityTakeoffToolbox.PluginKit.FeatureManifest Manifest { get; set; }
            public string AssemblyPath { get; set; }
            public string Source { get; set; }
        }
    }
}
