/*
 * Registers the plugin's AutoCAD commands, almost all of which hand a fixed route name to
 * FeatureRoute.Run so that an installed feature pack does the work. A few commands work directly
 * against the feature runtime: TableOcr asks the current runtime's gateway and explains how to
 * install the pack when nothing answers, while the two self-test commands load the runtime with
 * Ensure, query its parts and write results to the editor, the log and a report file. The host
 * self-test also stops and restarts PluginRuntime and counts ribbon tabs and buttons through
 * ComponentManager.Ribbon, so it changes live UI state. The remaining commands show licence state
 * through LicenseGate, list or export command and script names to the temp folder, and switch
 * ribbon tabs, optionally steered by a one-shot request file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using CadQuantityTakeoffToolbox.Licensing;
using RibbonCommands;
using Exception = System.Exception;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// 工具箱 .NET 命令入口。
    /// </summary>
    public static class ToolboxCommands
    {
        /// <summary>表格 OCR 的功能包路由名。</summary>
        public const string OcrFeatureCommand = "CADQTO_BGOCR";

        /// <summary>
        /// Holds the same text as the CommandMethod name on FeatureManagerSelfTest; the attribute
        /// does not read this constant, so renaming one means changing both by hand.
        /// </summary>
        public const string FeatureManagerSelfTestCommand = "CADQTO_FEATURES_SELFTEST";

        /// <summary>
        /// Passed to OpenUrl when the user picks W at the LoginAuthorize keyword prompt.
        /// </summary>
        public const string HomeUrl = "https://vendor.example";
        public const string DownloadPageUrl = "https://vendor.example/download.php";
        public const string ProfileUrl = "https://vendor.example/dashboard.php";
        /// <summary>
        /// Same text as the CommandMethod name on SelfTestReport; the two are not linked by the
        /// compiler and must be kept equal by hand.
        /// </summary>
        public const string SelfTestReportCommand = "CADQTO_SELFTEST_REPORT";

        /// <summary>
        /// Same text as the CommandMethod name on UiTab, which reads its tab request from the file
        /// named by UiTabFile.
        /// </summary>
        public const string UiTabCommand = "CADQTO_UI_TAB";

        // ── 功能入口：全部转发到功能包路由 ────

        /// <summary>输入路由名后转发到功能包路由。</summary>
        [CommandMethod("CADQTO_RUN")]
        public static void Cmd_Run()
        {
            // Without an active document there is no editor to prompt with, so the command ends
            // quietly instead of throwing.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // AllowSpaces is off, so pressing space ends the input just as Enter does, and no
            // default is offered, so empty input must be handled below.
            PromptStringOptions pso = new PromptStringOptions("\n输入路由名（如 CADQTO_TJ_GJT，回车执行）: ")
            { AllowSpaces = false, UseDefaultValue = false };
            PromptResult pr = ed.GetString(pso);
            // Escape or any other non-OK status cancels without a message.
            if (pr.Status != PromptStatus.OK) return;
            // The null guard lets Trim run safely; input that is blank after trimming ends the
            // command with nothing routed.
            string name = (pr.StringResult ?? "").Trim();
            if (name.Length == 0) return;
            // The prefix test ignores case, so "TJ_GJT" becomes "CADQTO_TJ_GJT", while
            // "cadqto_tj_gjt" is passed on unchanged in the case it was typed.
            if (!name.StartsWith("CADQTO_", StringComparison.OrdinalIgnoreCase)) name = "CADQTO_" + name;
            // Any route name is forwarded as typed; this method does not check it against the
            // commands registered below.
            FeatureRoute.Run(name);
        }
        /// <summary>
        /// Each command from here down to DMTX passes the CADQTO_ prefix plus its own command name
        /// to FeatureRoute.Run and does nothing else, so any licence check, missing-pack message or
        /// error handling is FeatureRoute's.
        /// </summary>
        [CommandMethod("UnitSettings")]  public static void Cmd_UnitSettings() { FeatureRoute.Run("CADQTO_UnitSettings"); }
        [CommandMethod("BIMCSGL")]  public static void Cmd_BIMCSGL() { FeatureRoute.Run("CADQTO_BIMCSGL"); }
        [CommandMethod("JSTJ")]   public static void Cmd_JSTJ()   { FeatureRoute.Run("CADQTO_JSTJ"); }
        [CommandMethod("CDTJ")]   public static void Cmd_CDTJ()   { FeatureRoute.Run("CADQTO_CDTJ"); }
        [CommandMethod("MJTJ")]   public static void Cmd_MJTJ()   { FeatureRoute.Run("CADQTO_MJTJ"); }
        [CommandMethod("TJTJ")]   public static void Cmd_TJTJ()   { FeatureRoute.Run("CADQTO_TJTJ"); }
        [CommandMethod("SZQH")]   public static void Cmd_SZQH()   { FeatureRoute.Run("CADQTO_SZQH"); }
        [CommandMethod("FHJS")]   public static void Cmd_FHJS()   { FeatureRoute.Run("CADQTO_FHJS"); }
        [CommandMethod("GCLGX")]  public static void Cmd_GCLGX()  { FeatureRoute.Run("CADQTO_GCLGX"); }
        [CommandMethod("HZTJ")]   public static void Cmd_HZTJ()   { FeatureRoute.Run("CADQTO_HZTJ"); }
        [CommandMethod("GJK")]    public static void Cmd_GJK()    { FeatureRoute.Run("CADQTO_GJK"); }
        [CommandMethod("BMAP")]   public static void Cmd_BMAP()   { FeatureRoute.Run("CADQTO_BMAP"); }
        [CommandMethod("TYJB")]   public static void Cmd_TYJB()   { FeatureRoute.Run("CADQTO_TYJB"); }
        [CommandMethod("SUMMARY")] public static void Cmd_SUMMARY() { FeatureRoute.Run("CADQTO_SUMMARY"); }
        [CommandMethod("XEDIT")]   public static void Cmd_XEDIT()   { FeatureRoute.Run("CADQTO_XEDIT"); }
        [CommandMethod("DUMPXDATA")] public static void Cmd_DUMPXDATA() { FeatureRoute.Run("CADQTO_DUMPXDATA"); }
        [CommandMethod("XOF")]     public static void Cmd_XOF()     { FeatureRoute.Run("CADQTO_XOF"); }
        [CommandMethod("QCXDATA")] public static void Cmd_QCXDATA() { FeatureRoute.Run("CADQTO_QCXDATA"); }
        [CommandMethod("QLSXHDATA")] public static void Cmd_QLSXHDATA() { FeatureRoute.Run("CADQTO_QLSXHDATA"); }
        [CommandMethod("FZZJCS")]  public static void Cmd_FZZJCS()  { FeatureRoute.Run("CADQTO_FZZJCS"); }
        [CommandMethod("SJDRYDC")] public static void Cmd_SJDRYDC() { FeatureRoute.Run("CADQTO_SJDRYDC"); }
        [CommandMethod("BGBJ")]  public static void Cmd_BGBJ()  { FeatureRoute.Run("CADQTO_BGBJ"); }
        [CommandMethod("HBZB")]  public static void Cmd_HBZB()  { FeatureRoute.Run("CADQTO_HBZB"); }
        [CommandMethod("CKZB")]  public static void Cmd_CKZB()  { FeatureRoute.Run("CADQTO_CKZB"); }
        [CommandMethod("GCLQDGL")] public static void Cmd_GCLQDGL() { FeatureRoute.Run("CADQTO_GCLQDGL"); }
        [CommandMethod("DUMPDICT")]   public static void Cmd_DUMPDICT()   { FeatureRoute.Run("CADQTO_DUMPDICT"); }
        [CommandMethod("LCZCYY")] public static void Cmd_LCZCYY() { FeatureRoute.Run("CADQTO_LCZCYY"); }
        [CommandMethod("WLGXT")] public static void Cmd_WLGXT() { FeatureRoute.Run("CADQTO_WLGXT"); }
        [CommandMethod("GLXDataTY")]    public static void Cmd_GLXDataTY()    { FeatureRoute.Run("CADQTO_GLXDataTY"); }

        [CommandMethod("PLPDF")]   public static void Cmd_PLPDF()   { FeatureRoute.Run("CADQTO_PLPDF"); }
        [CommandMethod("PLHBDWG")] public static void Cmd_PLHBDWG() { FeatureRoute.Run("CADQTO_PLHBDWG"); }
        [CommandMethod("BGWZJZ")]  public static void Cmd_BGWZJZ()  { FeatureRoute.Run("CADQTO_BGWZJZ"); }
        [CommandMethod("ZXPJ")]   public static void Cmd_ZXPJ()   { FeatureRoute.Run("CADQTO_ZXPJ"); }
        [CommandMethod("GUID")] public static void Cmd_GUID() { FeatureRoute.Run("CADQTO_GUID"); }
        [CommandMethod("BATCHGUID")] public static void Cmd_BATCHGUID() { FeatureRoute.Run("CADQTO_BATCHGUID"); }
        [CommandMethod("MKZJ")] public static void Cmd_MKZJ() { FeatureRoute.Run("CADQTO_MKZJ"); }
        [CommandMethod("ZBBZ")]  public static void Cmd_ZBBZ()  { FeatureRoute.Run("CADQTO_ZBBZ"); }
        [CommandMethod("QDJC")]  public static void Cmd_QDJC()  { FeatureRoute.Run("CADQTO_QDJC"); }
        [CommandMethod("QTOGEOM")]     public static void Cmd_QTOGEOM()     { FeatureRoute.Run("CADQTO_QTOGEOM"); }
        [CommandMethod("QTOGEOMTEST")] public static void Cmd_QTOGEOMTEST() { FeatureRoute.Run("CADQTO_QTOGEOMTEST"); }
        [CommandMethod("QTOGRIP")]     public static void Cmd_QTOGRIP()     { FeatureRoute.Run("CADQTO_QTOGRIP"); }
        [CommandMethod("QTOGRIPREAL")] public static void Cmd_QTOGRIPREAL() { FeatureRoute.Run("CADQTO_QTOGRIPREAL"); }
        [CommandMethod("QTOCLASH")]    public static void Cmd_QTOCLASH()    { FeatureRoute.Run("CADQTO_QTOCLASH"); }
        [CommandMethod("QTOFIX")]      public static void Cmd_QTOFIX()      { FeatureRoute.Run("CADQTO_QTOFIX"); }
        [CommandMethod("MODEL")]       public static void Cmd_MODEL()       { FeatureRoute.Run("CADQTO_MODEL"); }
        [CommandMethod("MXXS")]  public static void Cmd_MXXS()  { FeatureRoute.Run("CADQTO_MXXS"); }
        /// <summary>
        /// Uses the shared OcrFeatureCommand constant, the same route that TableOcr sends through
        /// the runtime gateway; here it goes through FeatureRoute like every other forwarder.
        /// </summary>
        [CommandMethod("BGOCR")] public static void Cmd_BGOCR() { FeatureRoute.Run(OcrFeatureCommand); }
        [CommandMethod("QTOSYNC")] public static void Cmd_QTOSYNC() { FeatureRoute.Run("CADQTO_QTOSYNC"); }
        [CommandMethod("QTOTAG")] public static void Cmd_QTOTAG() { FeatureRoute.Run("CADQTO_QTOTAG"); }

        [CommandMethod("TJ_XZ")]   public static void Cmd_TJ_XZ()   { FeatureRoute.Run("CADQTO_TJ_XZ"); }
        [CommandMethod("TJ_QT")]   public static void Cmd_TJ_QT()   { FeatureRoute.Run("CADQTO_TJ_QT"); }
        [CommandMethod("TJ_GJT")]  public static void Cmd_TJ_GJT()  { FeatureRoute.Run("CADQTO_TJ_GJT"); }
        [CommandMethod("TJ_GZ")]   public static void Cmd_TJ_GZ()   { FeatureRoute.Run("CADQTO_TJ_GZ"); }
        [CommandMethod("TJ_LH")]  public static void Cmd_TJ_LH()  { FeatureRoute.Run("CADQTO_TJ_LH"); }
        [CommandMethod("TJ_ZJ")]  public static void Cmd_TJ_ZJ()  { FeatureRoute.Run("CADQTO_TJ_ZJ"); }
        [CommandMethod("TJ_M_SL")]  public static void Cmd_TJ_M_SL()  { FeatureRoute.Run("CADQTO_TJ_M_SL"); }
        [CommandMethod("ZS_XZ")]  public static void Cmd_ZS_XZ()  { FeatureRoute.Run("CADQTO_ZS_XZ"); }
        [CommandMethod("ZS_QT")]  public static void Cmd_ZS_QT()  { FeatureRoute.Run("CADQTO_ZS_QT"); }
        [CommandMethod("ZS_GZ")]  public static void Cmd_ZS_GZ()  { FeatureRoute.Run("CADQTO_ZS_GZ"); }
        [CommandMethod("ZS_LH")]  public static void Cmd_ZS_LH()  { FeatureRoute.Run("CADQTO_ZS_LH"); }
        [CommandMethod("ZS_ZJ")]  public static void Cmd_ZS_ZJ()  { FeatureRoute.Run("CADQTO_ZS_ZJ"); }
        [CommandMethod("ZS_M_SL")] public static void Cmd_ZS_M_SL() { FeatureRoute.Run("CADQTO_ZS_M_SL"); }
        [CommandMethod("TJ_M_ZHU")] public static void Cmd_TJ_M_ZHU() { FeatureRoute.Run("CADQTO_TJ_M_ZHU"); }
        [CommandMethod("TJ_M_LIANG")] public static void Cmd_TJ_M_LIANG() { FeatureRoute.Run("CADQTO_TJ_M_LIANG"); }
        [CommandMethod("TJ_M_BAN")] public static void Cmd_TJ_M_BAN() { FeatureRoute.Run("CADQTO_TJ_M_BAN"); }
        [CommandMethod("TJ_M_QIANG")] public static void Cmd_TJ_M_QIANG() { FeatureRoute.Run("CADQTO_TJ_M_QIANG"); }
        [CommandMethod("TJ_M_LOUTI")] public static void Cmd_TJ_M_LOUTI() { FeatureRoute.Run("CADQTO_TJ_M_LOUTI"); }
        [CommandMethod("TJ_M_GZZ")] public static void Cmd_TJ_M_GZZ() { FeatureRoute.Run("CADQTO_TJ_M_GZZ"); }
        [CommandMethod("TJ_M_QL")] public static void Cmd_TJ_M_QL() { FeatureRoute.Run("CADQTO_TJ_M_QL"); }
        [CommandMethod("TJ_M_GL")] public static void Cmd_TJ_M_GL() { FeatureRoute.Run("CADQTO_TJ_M_GL"); }
        [CommandMethod("TJ_M_NEQ")] public static void Cmd_TJ_M_NEQ() { FeatureRoute.Run("CADQTO_TJ_M_NEQ"); }
        [CommandMethod("TJ_M_YP")] public static void Cmd_TJ_M_YP() { FeatureRoute.Run("CADQTO_TJ_M_YP"); }
        [CommandMethod("TJ_M_SS")] public static void Cmd_TJ_M_SS() { FeatureRoute.Run("CADQTO_TJ_M_SS"); }
        [CommandMethod("TJ_M_TJ")] public static void Cmd_TJ_M_TJ() { FeatureRoute.Run("CADQTO_TJ_M_TJ"); }
        [CommandMethod("TJ_M_DK")] public static void Cmd_TJ_M_DK() { FeatureRoute.Run("CADQTO_TJ_M_DK"); }
        [CommandMethod("TJ_M_JSK")] public static void Cmd_TJ_M_JSK() { FeatureRoute.Run("CADQTO_TJ_M_JSK"); }
        [CommandMethod("TJ_M_HJD")] public static void Cmd_TJ_M_HJD() { FeatureRoute.Run("CADQTO_TJ_M_HJD"); }
        /// <summary>
        /// The route name has no suffix after TJ_M, unlike its neighbours, and is forwarded as
        /// CADQTO_TJ_M.
        /// </summary>
        [CommandMethod("TJ_M")]     public static void Cmd_TJ_M() { FeatureRoute.Run("CADQTO_TJ_M"); }
        [CommandMethod("TJ_M_DJJC")] public static void Cmd_TJ_M_DJJC() { FeatureRoute.Run("CADQTO_TJ_M_DJJC"); }
        [CommandMethod("TJ_M_TXJC")] public static void Cmd_TJ_M_TXJC() { FeatureRoute.Run("CADQTO_TJ_M_TXJC"); }
        [CommandMethod("TJ_M_CT")] public static void Cmd_TJ_M_CT() { FeatureRoute.Run("CADQTO_TJ_M_CT"); }
        [CommandMethod("TJ_M_ZH")] public static void Cmd_TJ_M_ZH() { FeatureRoute.Run("CADQTO_TJ_M_ZH"); }
        [CommandMethod("TJ_M_FB")] public static void Cmd_TJ_M_FB() { FeatureRoute.Run("CADQTO_TJ_M_FB"); }
        [CommandMethod("TJ_M_DC")] public static void Cmd_TJ_M_DC() { FeatureRoute.Run("CADQTO_TJ_M_DC"); }
        [CommandMethod("ZS_M_FLOOR")]  public static void Cmd_ZS_M_FLOOR()  { FeatureRoute.Run("CADQTO_ZS_M_FLOOR"); }
        [CommandMethod("ZS_M_WALLF")]  public static void Cmd_ZS_M_WALLF()  { FeatureRoute.Run("CADQTO_ZS_M_WALLF"); }
        [CommandMethod("ZS_M_CEIL")]   public static void Cmd_ZS_M_CEIL()   { FeatureRoute.Run("CADQTO_ZS_M_CEIL"); }
        [CommandMethod("ZS_M_SKIRT")]  public static void Cmd_ZS_M_SKIRT()  { FeatureRoute.Run("CADQTO_ZS_M_SKIRT"); }
        [CommandMethod("ZS_M_PART")]   public static void Cmd_ZS_M_PART()   { FeatureRoute.Run("CADQTO_ZS_M_PART"); }
        [CommandMethod("ZS_M_DOOR")]   public static void Cmd_ZS_M_DOOR()   { FeatureRoute.Run("CADQTO_ZS_M_DOOR"); }
        [CommandMethod("ZS_M_WIN")]    public static void Cmd_ZS_M_WIN()    { FeatureRoute.Run("CADQTO_ZS_M_WIN"); }
        [CommandMethod("ZS_M_CURTAIN")] public static void Cmd_ZS_M_CURTAIN() { FeatureRoute.Run("CADQTO_ZS_M_CURTAIN"); }
        [CommandMethod("TJ_G_ZHU")] public static void Cmd_TJ_G_ZHU() { FeatureRoute.Run("CADQTO_TJ_G_ZHU"); }
        [CommandMethod("TJ_G_LIANG")] public static void Cmd_TJ_G_LIANG() { FeatureRoute.Run("CADQTO_TJ_G_LIANG"); }
        [CommandMethod("TJ_G_BAN")] public static void Cmd_TJ_G_BAN() { FeatureRoute.Run("CADQTO_TJ_G_BAN"); }
        [CommandMethod("TJ_G_QIANG")] public static void Cmd_TJ_G_QIANG() { FeatureRoute.Run("CADQTO_TJ_G_QIANG"); }
        [CommandMethod("TJ_G_PREVIEW")] public static void Cmd_TJ_G_PREVIEW() { FeatureRoute.Run("CADQTO_TJ_G_PREVIEW"); }
        [CommandMethod("TJ_G_DRAW")] public static void Cmd_TJ_G_DRAW() { FeatureRoute.Run("CADQTO_TJ_G_DRAW"); }
        [CommandMethod("TJ_M_GZ")] public static void Cmd_TJ_M_GZ() { FeatureRoute.Run("CADQTO_TJ_M_GZ"); }
        [CommandMethod("TJ_M_GLIANG")] public static void Cmd_TJ_M_GLIANG() { FeatureRoute.Run("CADQTO_TJ_M_GLIANG"); }
        [CommandMethod("TJ_M_GZC")] public static void Cmd_TJ_M_GZC() { FeatureRoute.Run("CADQTO_TJ_M_GZC"); }
        [CommandMethod("TJ_M_LT")] public static void Cmd_TJ_M_LT() { FeatureRoute.Run("CADQTO_TJ_M_LT"); }
        [CommandMethod("TJ_G_SL")] public static void Cmd_TJ_G_SL() { FeatureRoute.Run("CADQTO_TJ_G_SL"); }
        [CommandMethod("SZ_M_QPILE")] public static void Cmd_SZ_M_QPILE() { FeatureRoute.Run("CADQTO_SZ_M_QPILE"); }
        [CommandMethod("SZ_M_PIER")] public static void Cmd_SZ_M_PIER() { FeatureRoute.Run("CADQTO_SZ_M_PIER"); }
        [CommandMethod("SZ_M_PCAP")] public static void Cmd_SZ_M_PCAP() { FeatureRoute.Run("CADQTO_SZ_M_PCAP"); }
        [CommandMethod("SZ_M_GIRDER")] public static void Cmd_SZ_M_GIRDER() { FeatureRoute.Run("CADQTO_SZ_M_GIRDER"); }
        [CommandMethod("SZ_M_BEARING")] public static void Cmd_SZ_M_BEARING() { FeatureRoute.Run("CADQTO_SZ_M_BEARING"); }
        [CommandMethod("SZ_M_EJOINT")] public static void Cmd_SZ_M_EJOINT() { FeatureRoute.Run("CADQTO_SZ_M_EJOINT"); }
        [CommandMethod("SZ_M_BPARA")] public static void Cmd_SZ_M_BPARA() { FeatureRoute.Run("CADQTO_SZ_M_BPARA"); }
        [CommandMethod("SZ_M_TUNNEL")] public static void Cmd_SZ_M_TUNNEL() { FeatureRoute.Run("CADQTO_SZ_M_TUNNEL"); }
        [CommandMethod("SZ_M_TPORTAL")] public static void Cmd_SZ_M_TPORTAL() { FeatureRoute.Run("CADQTO_SZ_M_TPORTAL"); }
        [CommandMethod("SZ_M_TSUP")] public static void Cmd_SZ_M_TSUP() { FeatureRoute.Run("CADQTO_SZ_M_TSUP"); }
        [CommandMethod("SZ_M_TLINING")] public static void Cmd_SZ_M_TLINING() { FeatureRoute.Run("CADQTO_SZ_M_TLINING"); }
        [CommandMethod("SZ_M_TINVERT")] public static void Cmd_SZ_M_TINVERT() { FeatureRoute.Run("CADQTO_SZ_M_TINVERT"); }
        [CommandMethod("SZ_M_ACULV")] public static void Cmd_SZ_M_ACULV() { FeatureRoute.Run("CADQTO_SZ_M_ACULV"); }
        [CommandMethod("SZ_M_CHEAD")] public static void Cmd_SZ_M_CHEAD() { FeatureRoute.Run("CADQTO_SZ_M_CHEAD"); }
        [CommandMethod("SZ_M_PCULV")] public static void Cmd_SZ_M_PCULV() { FeatureRoute.Run("CADQTO_SZ_M_PCULV"); }
        [CommandMethod("SZ_M_BCULV")] public static void Cmd_SZ_M_BCULV() { FeatureRoute.Run("CADQTO_SZ_M_BCULV"); }
        [CommandMethod("SZ_M_DECK")] public static void Cmd_SZ_M_DECK() { FeatureRoute.Run("CADQTO_SZ_M_DECK"); }
        [CommandMethod("AZ_XZ")]  public static void Cmd_AZ_XZ()  { FeatureRoute.Run("CADQTO_AZ_XZ"); }
        [CommandMethod("AZ_QT")]  public static void Cmd_AZ_QT()  { FeatureRoute.Run("CADQTO_AZ_QT"); }
        [CommandMethod("AZ_WZZZ")] public static void Cmd_AZ_WZZZ() { FeatureRoute.Run("CADQTO_AZ_WZZZ"); }
        [CommandMethod("AZ_SMZDK")] public static void Cmd_AZ_SMZDK() { FeatureRoute.Run("CADQTO_AZ_SMZDK"); }
        [CommandMethod("AZ_QCMZ")] public static void Cmd_AZ_QCMZ() { FeatureRoute.Run("CADQTO_AZ_QCMZ"); }
        [CommandMethod("GKBC")] public static void Cmd_GKBC() { FeatureRoute.Run("CADQTO_GKBC"); }
        [CommandMethod("AZ_GZ")]  public static void Cmd_AZ_GZ()  { FeatureRoute.Run("CADQTO_AZ_GZ"); }
        [CommandMethod("AZ_LH")] public static void Cmd_AZ_LH() { FeatureRoute.Run("CADQTO_AZ_LH"); }
        [CommandMethod("AZ_ZJ")] public static void Cmd_AZ_ZJ() { FeatureRoute.Run("CADQTO_AZ_ZJ"); }
        [CommandMethod("AZ_M_SL")] public static void Cmd_AZ_M_SL() { FeatureRoute.Run("CADQTO_AZ_M_SL"); }
        [CommandMethod("AZ_M_PIPE")] public static void Cmd_AZ_M_PIPE() { FeatureRoute.Run("CADQTO_AZ_M_PIPE"); }
        [CommandMethod("AZ_M_DUCT")] public static void Cmd_AZ_M_DUCT() { FeatureRoute.Run("CADQTO_AZ_M_DUCT"); }
        [CommandMethod("AZ_M_TRAY")] public static void Cmd_AZ_M_TRAY() { FeatureRoute.Run("CADQTO_AZ_M_TRAY"); }
        [CommandMethod("AZ_M_CABLE")] public static void Cmd_AZ_M_CABLE() { FeatureRoute.Run("CADQTO_AZ_M_CABLE"); }
        [CommandMethod("AZ_M_SUPPORT")] public static void Cmd_AZ_M_SUPPORT() { FeatureRoute.Run("CADQTO_AZ_M_SUPPORT"); }
        [CommandMethod("PLG")] public static void Cmd_PLG() { FeatureRoute.Run("CADQTO_PLG"); }
        [CommandMethod("SZ_M_PIPE")] public static void Cmd_SZ_M_PIPE() { FeatureRoute.Run("CADQTO_SZ_M_PIPE"); }
        [CommandMethod("AZ_M_EQUIP")] public static void Cmd_AZ_M_EQUIP() { FeatureRoute.Run("CADQTO_AZ_M_EQUIP"); }
        [CommandMethod("AZ_M_VALVE")] public static void Cmd_AZ_M_VALVE() { FeatureRoute.Run("CADQTO_AZ_M_VALVE"); }
        [CommandMethod("AZ_M_FIXTURE")] public static void Cmd_AZ_M_FIXTURE() { FeatureRoute.Run("CADQTO_AZ_M_FIXTURE"); }
        [CommandMethod("AZ_M_SYS")] public static void Cmd_AZ_M_SYS() { FeatureRoute.Run("CADQTO_AZ_M_SYS"); }
        [CommandMethod("AZ_M_TOPO")] public static void Cmd_AZ_M_TOPO() { FeatureRoute.Run("CADQTO_AZ_M_TOPO"); }
        [CommandMethod("AZ_M_SCH")] public static void Cmd_AZ_M_SCH() { FeatureRoute.Run("CADQTO_AZ_M_SCH"); }
        [CommandMethod("AZ_M_CHK")] public static void Cmd_AZ_M_CHK() { FeatureRoute.Run("CADQTO_AZ_M_CHK"); }
        [CommandMethod("AZ_M_LOOP")] public static void Cmd_AZ_M_LOOP() { FeatureRoute.Run("CADQTO_AZ_M_LOOP"); }
        [CommandMethod("AZ_M_SYSDEF")] public static void Cmd_AZ_M_SYSDEF() { FeatureRoute.Run("CADQTO_AZ_M_SYSDEF"); }
        [CommandMethod("AZ_M_HLCLR")] public static void Cmd_AZ_M_HLCLR() { FeatureRoute.Run("CADQTO_AZ_M_HLCLR"); }
        [CommandMethod("SZ_XZ")]  public static void Cmd_SZ_XZ()  { FeatureRoute.Run("CADQTO_SZ_XZ"); }
        [CommandMethod("SZ_QT")]  public static void Cmd_SZ_QT()  { FeatureRoute.Run("CADQTO_SZ_QT"); }
        [CommandMethod("SZ_GZ")]  public static void Cmd_SZ_GZ()  { FeatureRoute.Run("CADQTO_SZ_GZ"); }
        [CommandMethod("SZ_LH")]  public static void Cmd_SZ_LH()  { FeatureRoute.Run("CADQTO_SZ_LH"); }
        [CommandMethod("SZ_ZJ")]  public static void Cmd_SZ_ZJ()  { FeatureRoute.Run("CADQTO_SZ_ZJ"); }
        [CommandMethod("SZ_M_SL")] public static void Cmd_SZ_M_SL() { FeatureRoute.Run("CADQTO_SZ_M_SL"); }
        [CommandMethod("QM_JL")]  public static void Cmd_QM_JL()  { FeatureRoute.Run("CADQTO_QM_JL"); }
        [CommandMethod("QM_FX")]  public static void Cmd_QM_FX()  { FeatureRoute.Run("CADQTO_QM_FX"); }
        [CommandMethod("QM_TF")]  public static void Cmd_QM_TF()  { FeatureRoute.Run("CADQTO_QM_TF"); }
        [CommandMethod("QM_ZS")]  public static void Cmd_QM_ZS()  { FeatureRoute.Run("CADQTO_QM_ZS"); }
        [CommandMethod("QM_DGX")] public static void Cmd_QM_DGX() { FeatureRoute.Run("CADQTO_QM_DGX"); }
        [CommandMethod("QM_JS")]  public static void Cmd_QM_JS()  { FeatureRoute.Run("CADQTO_QM_JS"); }
        [CommandMethod("QM_FP")]  public static void Cmd_QM_FP()  { FeatureRoute.Run("CADQTO_QM_FP"); }
        [CommandMethod("TJ_M_TF")] public static void Cmd_TJ_M_TF() { FeatureRoute.Run("CADQTO_TJ_M_TF"); }
        [CommandMethod("SZTIN")]  public static void Cmd_SZTIN()  { FeatureRoute.Run("CADQTO_SZTIN"); }
        [CommandMethod("SZFGW")]  public static void Cmd_SZFGW()  { FeatureRoute.Run("CADQTO_SZFGW"); }
        [CommandMethod("GWTWF")]  public static void Cmd_GWTWF()  { FeatureRoute.Run("CADQTO_GWTWF"); }
        [CommandMethod("DMTJ")]  public static void Cmd_DMTJ()  { FeatureRoute.Run("CADQTO_DMTJ"); }
        [CommandMethod("SZ_M_ROAD")]  public static void Cmd_SZ_M_ROAD()  { FeatureRoute.Run("CADQTO_SZ_M_ROAD"); }
        [CommandMethod("SZ_M_CURB")]  public static void Cmd_SZ_M_CURB()  { FeatureRoute.Run("CADQTO_SZ_M_CURB"); }
        [CommandMethod("SZ_M_WALK")]  public static void Cmd_SZ_M_WALK()  { FeatureRoute.Run("CADQTO_SZ_M_WALK"); }
        [CommandMethod("SZ_M_GUTTER")] public static void Cmd_SZ_M_GUTTER() { FeatureRoute.Run("CADQTO_SZ_M_GUTTER"); }
        [CommandMethod("SZ_M_WELL")]  public static void Cmd_SZ_M_WELL()  { FeatureRoute.Run("CADQTO_SZ_M_WELL"); }
        [CommandMethod("SZ_M_INLET")] public static void Cmd_SZ_M_INLET() { FeatureRoute.Run("CADQTO_SZ_M_INLET"); }
        [CommandMethod("SZ_M_TREE")]  public static void Cmd_SZ_M_TREE()  { FeatureRoute.Run("CADQTO_SZ_M_TREE"); }
        [CommandMethod("SZ_M_SHRUB")] public static void Cmd_SZ_M_SHRUB() { FeatureRoute.Run("CADQTO_SZ_M_SHRUB"); }
        [CommandMethod("SZ_M_LAWN")]  public static void Cmd_SZ_M_LAWN()  { FeatureRoute.Run("CADQTO_SZ_M_LAWN"); }
        [CommandMethod("SZ_M_PAVE")]  public static void Cmd_SZ_M_PAVE()  { FeatureRoute.Run("CADQTO_SZ_M_PAVE"); }
        [CommandMethod("SZ_M_FENCE")] public static void Cmd_SZ_M_FENCE() { FeatureRoute.Run("CADQTO_SZ_M_FENCE"); }
        [CommandMethod("SZ_M_WALL")]  public static void Cmd_SZ_M_WALL()  { FeatureRoute.Run("CADQTO_SZ_M_WALL"); }
        [CommandMethod("SZ_M_ROCK")]  public static void Cmd_SZ_M_ROCK()  { FeatureRoute.Run("CADQTO_SZ_M_ROCK"); }
        [CommandMethod("SZ_M_POOLW")] public static void Cmd_SZ_M_POOLW() { FeatureRoute.Run("CADQTO_SZ_M_POOLW"); }
        [CommandMethod("SZ_M_POOLF")] public static void Cmd_SZ_M_POOLF() { FeatureRoute.Run("CADQTO_SZ_M_POOLF"); }
        [CommandMethod("HPQX")]   public static void Cmd_HPQX()   { FeatureRoute.Run("CADQTO_HPQX"); }
        [CommandMethod("ZQX")]    public static void Cmd_ZQX()    { FeatureRoute.Run("CADQTO_ZQX"); }
        [CommandMethod("XLZJ")]   public static void Cmd_XLZJ()   { FeatureRoute.Run("CADQTO_XLZJ"); }
        [CommandMethod("ZDMX")]   public static void Cmd_ZDMX()   { FeatureRoute.Run("CADQTO_ZDMX"); }
        [CommandMethod("GFJC")]   public static void Cmd_GFJC()   { FeatureRoute.Run("CADQTO_GFJC"); }
        [CommandMethod("XLCX")]   public static void Cmd_XLCX()   { FeatureRoute.Run("CADQTO_XLCX"); }
        [CommandMethod("XLREB")]  public static void Cmd_XLREB()  { FeatureRoute.Run("CADQTO_XLREB"); }
        [CommandMethod("ZHPC")]   public static void Cmd_ZHPC()   { FeatureRoute.Run("CADQTO_ZHPC"); }
        [CommandMethod("XLDC")]   public static void Cmd_XLDC()   { FeatureRoute.Run("CADQTO_XLDC"); }
        [CommandMethod("LDTF")]   public static void Cmd_LDTF()   { FeatureRoute.Run("CADQTO_LDTF"); }
        [CommandMethod("DMTX")]   public static void Cmd_DMTX()   { FeatureRoute.Run("CADQTO_DMTX"); }

        /// <summary>CAD内 TableOCR：转发到功能包路由 CADQTO_BGOCR（未安装则提示）。</summary>
        [CommandMethod("TableOcr")]
        public static void TableOcr()
        {
            // The editor may be null when no document is open; every later write uses ?. so the
            // command still logs without one.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                // Current is read rather than calling Ensure, so this command never loads the
                // feature runtime itself; a runtime that is not loaded is treated the same as a
                // missing pack.
                var rt = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime.Current;
                // A true result from GatewayInvoke means a pack accepted the route, and the
                // command returns before the install hint.
                if (rt != null && rt.GatewayInvoke(OcrFeatureCommand))
                {
                    AppEntry.WriteLog("[TableOcr] 已转发到功能包路由 CADQTO_BGOCR");
                    return;
                }
            }
            catch (System.Exception ex) { AppEntry.WriteLog("[TableOcr] 转发失败: " + ex.GetType().Name + ": " + ex.Message); }
            // Reached when the runtime is null, when GatewayInvoke returns false, or after the
            // catch has logged an exception, so a failed call also ends with the install hint.
            AppEntry.WriteLog("[TableOcr] 功能包未安装（路由 CADQTO_BGOCR 不存在）→ 已提示安装方式");
            // The hint is written only to the editor; with no open document the user sees nothing
            // and only the log line above records it.
            ed?.WriteMessage("\n[表格OCR识别] 这是**可选功能包**，当前未安装。\n  安装：打开桌面端「CAD 算量工具箱 → 功能包」→ 选中「表格 OCR 识别」→ 安装，运行中的 CAD 会自动生效（约 1 秒）。\n");
        }

        // ── 验收命令：主框架自检（功能包装载 + 部件自检 + 宿主生命周期）────
        [CommandMethod("CADQTO_FEATURES_SELFTEST")]
        public static void FeatureManagerSelfTest()
        {
            // The editor is optional here; results always go to the log through Say, so the test
            // also works without an open document.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            // Counts failed checks; it only grows, and the closing summary reports it.
            int fail = 0;
            // Writes every message to the log first and then to the editor, swallowing editor
            // errors so one bad write does not stop the test.
            void Say(string m)
            {
                AppEntry.WriteLog(m);
                try { ed?.WriteMessage("\n" + m); } catch { }
            }
            // Each check adds to fail when it does not hold and prints a PASS or FAIL line, so
            // later checks still run after one fails.
            void Chk(bool ok, string name)
            {
                if (!ok) fail++;
                Say((ok ? "[PASS] " : "[FAIL] ") + name);
            }

            // The START and DONE markers bracket the output so the log section for one run can be
            // found.
            Say("=== HOST-SMOKE START ===");
            try
            {
                // 1) 装载并开机
                var rt = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime.Ensure();
                // Ensure is expected to load and start the feature runtime if it is not yet
                // running.
                Chk(rt != null, "功能程序集应已装载（CadQuantityTakeoffToolbox.Features.dll）");
                // This early return leaves the method without printing the ALL PASS/FAILED summary
                // or the DONE marker; only the FAIL line above is written.
                if (rt == null) return;

                // 2) 部件装载状态
                var ids = rt.Features.LoadedIds;
                // Lists the loaded part ids with the runtime version before checking them.
                Say($"--- 部件（{ids.Count}）：{string.Join(", ", ids)} ｜ v{rt.Version} ---");
                // Exactly five parts are expected; four or six both count as a failure.
                Chk(ids.Count == 5, $"应有 5 个部件（通用/土建/安装/装饰/市政），实际 {ids.Count}");
                // IsActive is passed as a method group, so every loaded id must report active for
                // this check to pass.
                Chk(ids.All(rt.Features.IsActive), "所有部件都应处于激活状态");

                // 3) 宿主全局注册
                int eff = PluginRuntime.GetEffectCount();
                // Records the host's registration count, start count and running flag before the
                // stop/start cycle below changes them.
                Say($"--- 宿主全局注册 effectCount={eff} startCount={PluginRuntime.GetStartCount()} running={PluginRuntime.IsRunning()} ---");
                // A count of zero would make the later comparisons meaningless, so it is a failure
                // here.
                Chk(eff > 0, $"宿主应已登记若干全局注册（实际 {eff}）");

                // 4) Ribbon 选项卡存在性
                if (RibbonTabCount() == 0)
                {
                    // The ribbon may not yet exist when the command runs early; building it first
                    // keeps the tab checks from failing for that reason alone. A RibbonTabCount of
                    // -1 does not trigger a build, so the check below then fails.
                    Say("[INFO] Ribbon 尚未构建，先构建一次");
                    RibbonBuilder.BuildRibbon();
                }
                // RibbonTabCount matches one exact tab title, so at least one tab with that title
                // must exist before Stop is tested.
                Chk(RibbonTabCount() >= 1, "Stop 之前：本插件的 Ribbon 选项卡应存在");

                // 5) 重复 Start 不累积；Stop 必须回收全部全局注册、撤销 Ribbon 与功能
                PluginRuntime.Start();
                // Calling Start while already running must leave the registration count exactly
                // where it was; eff 12 followed by 12 passes, 12 followed by 24 fails.
                Chk(PluginRuntime.GetEffectCount() == eff,
                    $"重复 Start 不应累积（{eff} → {PluginRuntime.GetEffectCount()}）");
                // From here the test changes live plugin state: Stop tears everything down and the
                // Start below must bring it back, so the order of these steps cannot change.
                PluginRuntime.Stop();
                // After Stop every host registration must be released, so the count has to be
                // exactly zero.
                Chk(PluginRuntime.GetEffectCount() == 0,
                    $"Stop 应回收全部全局注册（实际 {PluginRuntime.GetEffectCount()}）");
                // After Stop no tab with the plugin's title may remain; a count of -1 from a
                // failed lookup also fails this check.
                Chk(RibbonTabCount() == 0, "Stop 之后：本插件的 Ribbon 选项卡应被移除");
                // Current must be null after Stop, meaning the feature runtime itself was torn
                // down and not just hidden.
                Chk(CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime.Current == null,
                    "Stop 之后：功能应已撤销（命令/菜单/事件全部回收）");

                // 6) 重新 Start：Ribbon 重建，功能重新装载
                PluginRuntime.Start();
                // Start alone, without an explicit BuildRibbon call, must put the tab back.
                Chk(RibbonTabCount() >= 1, "Start 之后：Ribbon 选项卡应重建");
                // Ensure is called again to reload the features after the restart; the older rt
                // must not be reused.
                var rt2 = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime.Ensure();
                Chk(rt2 != null, "Start 之后：功能应重新装载");

                // 7) 各部件独立自检
                var selfText = rt2?.SelfTest();
                // A null result from a missing runtime becomes "(无)", which has no "未通过" in it, so
                // the following check passes on that text.
                selfText ??= "(无)";
                Say("自检结果：" + selfText);
                // Only the marker "未通过" is searched for, with an ordinal match; any other wording
                // of a failure in the self-test text passes this check.
                Chk(selfText.IndexOf("未通过", StringComparison.Ordinal) < 0, "各部件自检不应含「未通过」");

                // 8) Ribbon 按钮全量计数
                int total = 0;
                // These five titles must equal the ribbon tab titles exactly, because
                // RibbonButtonCount matches titles ordinally.
                foreach (string tab in new[] { "结构", "建筑", "安装", "场地", "通用" })
                {
                    // The count is -1 when the ribbon is missing or the lookup throws, and 0 when
                    // no tab has this title.
                    int n = RibbonButtonCount(tab);
                    // A -1 adds nothing to the total, so a tab that failed to count cannot pull
                    // the sum down.
                    total += Math.Max(0, n);
                    Say($"页签「{tab}」：{n} 个按钮");
                    // Both 0 and -1 fail here, so a missing tab and a failed lookup are reported
                    // the same way.
                    Chk(n > 0, $"页签「{tab}」应有按钮");
                }
                // Counts only leaf buttons summed over the five tabs; for example 50 + 40 + 30 +
                // 30 + 15 = 165 fails, and 170 or more passes.
                Chk(total >= 170, $"全量按钮数应 ≥170（实际 {total}）");
            }
            catch (Exception ex) { Chk(false, "自检异常: " + ex); }

            // Any exception in the try block has already been counted once by the catch, so the
            // summary still reports it.
            Say(fail == 0 ? "HOST-SMOKE ALL PASS" : $"HOST-SMOKE FAILED: {fail}");
            Say("=== HOST-SMOKE DONE ===");
        }

        /// <summary>当前 Ribbon 中、标题等于给定页签名的选项卡内的按钮数。</summary>
        private static int RibbonButtonCount(string name)
        {
            // Returns -1 when the ribbon is not available or anything throws, 0 when no tab has
            // the given title, and otherwise the number of leaf buttons across all its panels.
            try
            {
                var r = Autodesk.Windows.ComponentManager.Ribbon;
                if (r == null) return -1;
                // Only the first tab with an exactly matching title is counted; later tabs with
                // the same title are ignored.
                var tab = r.Tabs.Cast<Autodesk.Windows.RibbonTab>().FirstOrDefault(x =>
                    string.Equals(x.Title, name, StringComparison.Ordinal));
                if (tab == null) return 0;
                int n = 0;
                foreach (Autodesk.Windows.RibbonPanel p in tab.Panels)
                    n += RibbonButtonCount(p.Source?.Items);
                return n;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Walks nested ribbon containers recursively and counts leaf buttons, so a panel holding a
        /// row panel with two buttons and a split button with three items gives 5.
        /// </summary>
        private static int RibbonButtonCount(System.Collections.IEnumerable items)
        {
            // A null collection counts as zero so callers can pass p.Source?.Items without
            // checking.
            if (items == null) return 0;
            int n = 0;
            foreach (object o in items)
            {
                // Row panels, panel sources and split buttons are descended into and not counted
                // themselves; split buttons are tested before plain buttons, so one is counted by
                // its items rather than as a single button.
                if (o is Autodesk.Windows.RibbonRowPanel row) { n += RibbonButtonCount(row.Items); continue; }
                if (o is Autodesk.Windows.RibbonPanelSource ps) { n += RibbonButtonCount(ps.Items); continue; }
                if (o is Autodesk.Windows.RibbonSplitButton sp) { n += RibbonButtonCount(sp.Items); continue; }
                // Anything else that is not a RibbonButton, such as a label or separator, adds
                // nothing.
                if (o is Autodesk.Windows.RibbonButton) n++;
            }
            return n;
        }

        /// <summary>本插件的 Ribbon 选项卡数（标题为「CAD算量工具箱-通用」的页签）。</summary>
        private static int RibbonTabCount()
        {
            // Counts tabs by exact title, so the result is normally 0 or 1; a missing ribbon
            // raises an exception here that turns into -1.
            try
            {
                int n = 0;
                foreach (Autodesk.Windows.RibbonTab t in Autodesk.Windows.ComponentManager.Ribbon.Tabs)
                    if (string.Equals(t.Title, "CAD算量工具箱-通用", StringComparison.Ordinal)) n++;
                return n;
            }
            catch { return -1; }
        }

        /// <summary>显示授权状态，并可打开授权面板或官网。</summary>
        [CommandMethod("LoginAuthorize")]
        public static void LoginAuthorize()
        {
            // With no open document the command ends without output, since every message and the
            // keyword prompt need the editor.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            // Inspect is called once and its result drives both the status line and the message
            // shown below.
            var gate = CadQuantityTakeoffToolbox.PluginKit.LicenseGate.Inspect();
            ed.WriteMessage("\n--- 登录与授权 ---\n");
            // Only Valid and Expired are told apart; every other kind is reported as not logged
            // in together with the gate's message.
            switch (gate.Kind)
            {
                case CadQuantityTakeoffToolbox.PluginKit.GateStatusKind.Valid:
                    {
                        var s = gate.State;
                        // A null ExpiresAt means a permanent licence; otherwise the date is
                        // converted to local time first, so it can show a different day from the
                        // stored UTC value.
                        string exp = s.ExpiresAt == null ? "永久授权" : $"到期 {s.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}";
                        // An empty username shows as "—" and an empty edition as "standard", so
                        // the line never has blank fields.
                        ed.WriteMessage($"✅ 已授权　账号：{(string.IsNullOrEmpty(s.Username) ? "—" : s.Username)}　" +
                                         $"版本：{(string.IsNullOrEmpty(s.Edition) ? "standard" : s.Edition)}　{exp}\n");
                        break;
                    }
                case CadQuantityTakeoffToolbox.PluginKit.GateStatusKind.Expired:
                    ed.WriteMessage("⏰ 授权已过期　" + gate.Message + "\n");
                    break;
                default:
                    ed.WriteMessage("❌ 未登录　" + gate.Message + "\n");
                    break;
            }
            // When the development bypass is on, the command stops after the warning and never
            // offers the panel or website prompt.
            if (CadQuantityTakeoffToolbox.PluginKit.LicenseGate.DevBypassEnabled)
            { ed.WriteMessage("⚠️ 开发模式：已跳过授权检查（环境变量 CADQTO_DEV_UNLICENSED=1），无需登录。发版验证前请取消该环境变量。\n"); return; }
            ed.WriteMessage("执行 CADQTO_AUTH 打开用户中心；登录一次即绑定本机，不需要其他程序。\n");
            // AllowNone lets the user press Enter to leave the prompt; P is set as the default
            // keyword.
            var ppo = new PromptKeywordOptions("\n[打开授权面板(P)/官网(W)/关闭(C)]")
            { AllowNone = true };
            ppo.Keywords.Add("P", "P", "打开授权面板"); ppo.Keywords.Add("W", "W", "官网"); ppo.Keywords.Add("C", "C", "关闭");
            ppo.Keywords.Default = "P";
            var kr = ed.GetKeywords(ppo);
            // Cancelling or any non-OK status ends the command with nothing opened.
            if (kr.Status != PromptStatus.OK) return;
            // C has no case of its own, so choosing it just ends the command.
            switch (kr.StringResult)
            {
                // P hands over to LoginCommands.RunAuthCheck for the actual login or authorisation
                // flow.
                case "P": LoginCommands.RunAuthCheck(); break;
                case "W": OpenUrl(HomeUrl); break;
            }
        }

        /// <summary>软件登录命令（同 LoginAuthorize）。</summary>
        [CommandMethod("SoftwareLicense")]
        public static void SoftwareLicenseCompat() => LoginAuthorize();

        /// <summary>
        /// Starting the URL through the shell opens it in the system's default handler.
        /// </summary>
        private static void OpenUrl(string url)
        {
            // Any failure to start the handler is swallowed, so the command gives no feedback when
            // the page does not open.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Each entry is "name|description|category" separated by pipes; ListCommands prints the
        /// entries and ExportCmds writes them as they stand, without splitting.
        /// </summary>
        public static string[] CommandRegistry = new string[]
        {
            "LISTCMDS|列出本 DLL 所有可用命令|系统",
            "LISTFILES|枚举工具目录下的 LISP 文件|系统",
        };

        // ═══════════════════════════════ 全量命令工具（工具箱特有）═══════════════════════════════

        /// <summary>LISTCMDS 输出所有命令清单</summary>
        [CommandMethod("LISTCMDS")]
        public static void ListCommands()
        {
            // The same VIP licence check guards all three list and export commands, and each
            // returns quietly when it fails.
            if (!LicenseGuard.RequireVip()) return;
            // Edit writes to the active document's editor with no null check, so these commands
            // expect an open document.
            Edit("\n--- CAD_Toolbox 命令清单 ---\n");
            // Entries are printed in array order with two leading spaces and no parsing of the
            // pipe fields.
            foreach (var line in CommandRegistry) Edit("\n  " + line);
            Edit("\n");
        }

        /// <summary>EXPORTCMDS 导出命令清单到 TXT</summary>
        [CommandMethod("EXPORTCMDS")]
        public static void ExportCmds()
        {
            // Export is gated like listing, so without the VIP licence no file is written.
            if (!LicenseGuard.RequireVip()) return;
            // GetTempPath already ends with a separator, so plain concatenation gives a valid
            // path; an earlier file of the same name is overwritten.
            var f = System.IO.Path.GetTempPath() + "_cad_tb_cmdlist.txt";
            // Writes one registry entry per line.
            System.IO.File.WriteAllLines(f, CommandRegistry);
            Edit("\n📄 " + f);
        }

        /// <summary>LISTFILES 把工具目录下的 LISP 文件清单导出到 TXT</summary>
        [CommandMethod("LISTFILES")]
        public static void ListFiles()
        {
            // Listing script files requires the same VIP licence as listing commands.
            if (!LicenseGuard.RequireVip()) return;
            // Scripts are looked for beside the loaded plugin assembly, not in the drawing's
            // folder or the current directory.
            var dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var files = new List<string>();
            try
            {
                // Only file names are kept, .lsp files first and then .fas files, each in the
                // order the file system returns them; subfolders are not searched.
                foreach (var f in System.IO.Directory.GetFiles(dir, "*.lsp")) files.Add(System.IO.Path.GetFileName(f));
                foreach (var f in System.IO.Directory.GetFiles(dir, "*.fas")) files.Add(System.IO.Path.GetFileName(f));
            }
            catch (Exception ex) { Edit("\n❌ " + ex.Message); return; }
            // Names starting with these two prefixes are dropped, ignoring case, so they never
            // appear in the exported list.
            files.RemoveAll(x => x.StartsWith("0.OpenToolBox", StringComparison.OrdinalIgnoreCase));
            files.RemoveAll(x => x.StartsWith("ModuleList", StringComparison.OrdinalIgnoreCase));
            // Written to the temp folder and overwritten on each run; an empty list still produces
            // an empty file.
            var outFile = System.IO.Path.GetTempPath() + "_cad_tb_filelist.txt";
            System.IO.File.WriteAllLines(outFile, files);
            Edit("\n📄 " + outFile);
        }

        /// <summary>
        /// Shared output helper for the list and export commands, writing straight to the active
        /// document's editor.
        /// </summary>
        private static void Edit(string text)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(text);
        }

        /// <summary>CADQTO_SELFTEST_REPORT：枚举当前已装载功能包的真实自检结果，写到一个文本报告里，
        /// 同时在命令行回显。报告落盘 %LOCALAPPDATA%\CadQto\。</summary>
        [CommandMethod("CADQTO_SELFTEST_REPORT")]
        public static void SelfTestReport()
        {
            // Results are always written to the log and the report file; the editor echo only
            // happens when a document is open.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            var sb = new System.Text.StringBuilder();
            // Every loaded id ends in exactly one of pass, fail or skip, and an error in building
            // the report adds one more fail.
            int pass = 0, fail = 0, skip = 0;
            sb.AppendLine("=== CADQTO 功能自检报告 ===");
            // Local time stamps the report so runs can be told apart.
            sb.AppendLine("时间：" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            try
            {
                // Ensure loads the runtime when needed; any exception while enumerating parts
                // lands in the catch below, which counts one failure.
                var rt = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime.Ensure();
                // Ids are sorted ignoring case and copied with ToList, so the order of report
                // lines is stable between runs.
                foreach (var id in rt.Features.LoadedIds.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    // Inactive parts are skipped, not run, and count as SKIP rather than FAIL.
                    if (!rt.Features.IsActive(id)) { sb.AppendLine($"[SKIP] {id}：未激活"); skip++; continue; }
                    // IFeatureSelfTest 是 PluginKit 的稳定契约（分发器与部件共享同一程序集实例类型）。
                    var inst = rt.Features.GetInstance(id);
                    // A part without IFeatureSelfTest cannot be tested and is counted as a skip,
                    // marked with [----] instead of [SKIP].
                    if (!(inst is CadQuantityTakeoffToolbox.PluginKit.IFeatureSelfTest st))
                    { sb.AppendLine($"[----] {id}：未实现 IFeatureSelfTest"); skip++; continue; }
                    string line;
                    // A null result becomes an empty string, which then fails the check below
                    // because it starts with neither accepted prefix.
                    try { line = st.SelfTest() ?? string.Empty; }
                    catch (Exception ex) { line = "FAIL：抛异常 " + ex.GetType().Name + ": " + ex.Message; }
                    // A line passes only if it starts with "通过" or "自检 PASS" and contains neither
                    // "未通过" nor FAIL in any case; "自检 PASS 3/3" passes, while "通过 (1 fail)" fails.
                    bool ok = (line.StartsWith("通过", StringComparison.Ordinal) || line.StartsWith("自检 PASS", StringComparison.Ordinal))
                              && !line.Contains("未通过") && !line.Contains("FAIL", StringComparison.OrdinalIgnoreCase);
                    if (ok) pass++; else fail++;
                    sb.AppendLine($"[{(ok ? "PASS" : "FAIL")}] {id}：{line}");
                }
                sb.AppendLine();
                sb.AppendLine($"合计：PASS {pass} ｜ FAIL {fail} ｜ SKIP {skip}");
                // The verdict depends only on fail, so a run where every part was skipped still
                // reads as all passed.
                sb.AppendLine(fail == 0 ? "结论：全部通过" : "结论：**存在失败项**");
            }
            catch (Exception ex)
            {
                sb.AppendLine("报告生成失败：" + ex.GetType().Name + ": " + ex.Message);
                sb.AppendLine("结论：**存在失败项**");
                // The exception is counted as one extra failure, so it shows in the logged totals.
                fail++;
            }
            var text = sb.ToString();
            var path = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CadQto", "selftest_report.txt");
            try
            {
                // Creating the folder first makes the first run work; CreateDirectory does nothing
                // if the folder already exists.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // UTF-8 without a byte order mark is used, so the first line does not start with
                // an invisible BOM.
                System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
                // The path is added only to the echoed text, not to the file itself.
                text += "\n报告：" + path;
            }
            catch (Exception ex) { text += "\n（报告写入失败：" + ex.Message + "）"; }
            // AppendLine uses CRLF here, so splitting on '\n' leaves a trailing '\r' that is
            // trimmed before each line goes to the editor.
            try { foreach (var line in text.Split('\n')) ed?.WriteMessage("\n" + line.TrimEnd('\r')); } catch { }
            // The log line repeats the counts and path even when the file could not be written.
            AppEntry.WriteLog($"[SELFTEST-REPORT] pass={pass} fail={fail} skip={skip} path={path}");
        }

        // ── UI 交互测试（验收/回归用，不面向终端用户）─────────────────
        // CADQTO_UI_TAB：临时目录下 cadqto_ui_tab.txt 给出页签名则切到该页签，否则切到下一个页签
        private static string UiTabFile() => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cadqto_ui_tab.txt");

        /// <summary>CADQTO_UI_TAB：切 ribbon 页签（指定名/循环）。</summary>
        [CommandMethod("CADQTO_UI_TAB")]
        public static void UiTab()
        {
            // The editor may be null; both switch helpers accept a null editor and then only log.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                // A null or empty title means no named request, and the command cycles to the next
                // tab instead.
                string? title = null;
                try
                {
                    if (System.IO.File.Exists(UiTabFile()))
                    {
                        // The request file is read and then deleted, so each request is applied
                        // once and the next run cycles again unless a new file is written.
                        title = System.IO.File.ReadAllText(UiTabFile()).Trim();
                        System.IO.File.Delete(UiTabFile());
                    }
                }
                catch { }
                // The null-forgiving operator is safe here because the IsNullOrEmpty test has just
                // ruled out null.
                if (!string.IsNullOrEmpty(title)) SwitchRibbonTab(title!, ed);
                else CycleRibbonTab(ed);
            }
            catch (System.Exception ex) { AppEntry.WriteLog("[UI] 失败: " + ex.GetType().Name + ": " + ex.Message); ed?.WriteMessage("\n[UI] 切换失败: " + ex.Message); }
        }

        /// <summary>按页签名（部分匹配）切 ribbon。</summary>
        internal static void SwitchRibbonTab(string contains, Autodesk.AutoCAD.EditorInput.Editor? ed)
        {
            // Returns with a message when the ribbon does not exist yet, for example before it has
            // been built.
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) { ed?.WriteMessage("\n[UI] Ribbon 未就绪"); return; }
            // The tabs are copied to a list so they can be searched and their titles listed in the
            // error message.
            var tabs = ribbon.Tabs.Cast<Autodesk.Windows.RibbonTab>().ToList();
            // The match is a case-insensitive substring, so "结构" picks the first tab whose title
            // contains it, in ribbon order; tabs with empty titles are never matched.
            var found = tabs.FirstOrDefault(t =>
                !string.IsNullOrEmpty(t.Title) &&
                t.Title.IndexOf(contains, System.StringComparison.OrdinalIgnoreCase) >= 0);
            // Lists every current tab title so the caller can correct the request.
            if (found == null) { ed?.WriteMessage("\n[UI] 没找到页签：" + contains + "\n     现有：" + string.Join(" / ", tabs.Select(t => t.Title))); return; }
            // Setting ActiveTab switches the visible ribbon tab.
            ribbon.ActiveTab = found;
            ed?.WriteMessage("\n[UI] 已切到：" + found.Title);
            AppEntry.WriteLog("[UI] ActiveTab -> " + found.Title);
        }

        /// <summary>切到下一个页签（循环）。</summary>
        internal static void CycleRibbonTab(Autodesk.AutoCAD.EditorInput.Editor? ed)
        {
            // Like SwitchRibbonTab, this needs a built ribbon and only reports when it is missing.
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) { ed?.WriteMessage("\n[UI] Ribbon 未就绪"); return; }
            var tabs = ribbon.Tabs.Cast<Autodesk.Windows.RibbonTab>().ToList();
            // With no tabs there is nothing to switch to, and the command returns without a
            // message.
            if (tabs.Count == 0) return;
            var cur = ribbon.ActiveTab;
            // IndexOf gives -1 when no tab is active or the active tab is not in the list, which
            // makes the next step start from the first tab.
            int idx = cur == null ? -1 : tabs.IndexOf(cur);
            // The modulo wraps around: with 4 tabs and the last one active, (3 + 1) % 4 = 0 goes
            // back to the first; with idx -1, (−1 + 1) % 4 = 0 also picks the first.
            var next = tabs[(idx + 1) % tabs.Count];
            ribbon.ActiveTab = next;
            ed?.WriteMessage("\n[UI] 已切到：" + next.Title);
            AppEntry.WriteLog("[UI] ActiveTab -> " + next.Title);
        }
    }
}
