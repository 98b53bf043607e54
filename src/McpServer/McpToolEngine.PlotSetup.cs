/*
 * Reads and edits a layout's page setup and its paper-space viewports in the active drawing; every
 * public method takes a JSON argument object and returns a result object. Each one checks its
 * arguments first, then inside RunInDoc opens a transaction on the active document, resolves the
 * layout through PlotOpenLayout, and commits at the end. PlotSnapshot builds the page-setup
 * picture that both the get and set calls return. The set call applies changes in a fixed order
 * through PlotSettingsValidator and records each in a steps list whose ok flags decide the overall
 * result. Viewport calls walk the layout's block table record to find Viewport entities, or reach
 * one directly by handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace CadQuantityTakeoffToolbox.McpServer;

// 布局 / 出图参数 + 布局视口（VIEWPORT）。
//
// 设备 -> 纸张，用 PlotSettingsValidator 改布局自己的出图参数，**不改 Windows 默认打印机**；
// 每一步单独记录成败（steps），某步失败时不整套回滚。
// 视口按视口号（number）或十六进制句柄（handle）定位。
public sealed partial class McpToolEngine
{
    /// AcDbPlotSettings 当前快照。
    private static Dictionary<string, object?> PlotSnapshot(Layout layout)
    {
        var d = new Dictionary<string, object?>();
        // Layout derives from PlotSettings, so this is the same object seen through its base type,
        // not a copy; every read below goes straight to the layout.
        PlotSettings ps = layout;
        PlotSettingsValidator pv = PlotSettingsValidator.Current;
        d["layout"] = PlotSafeStr(() => layout.LayoutName);
        d["modelType"] = PlotSafeBool(() => ps.ModelType);
        // Set to null first so that a failing TabOrder read leaves an explicit null key rather
        // than no key.
        d["tabOrder"] = null;
        try { d["tabOrder"] = layout.TabOrder; }
        catch { }
        string? device = PlotSafeStr(() => ps.PlotConfigurationName);
        string? media = PlotSafeStr(() => ps.CanonicalMediaName);
        d["device"] = device;
        d["media"] = media;
        // Stays empty when there is no canonical media name or the localised lookup throws, so
        // callers always get a string here.
        string mediaLocal = "";
        try
        {
            if (!string.IsNullOrEmpty(media))
            {
                mediaLocal = pv.GetLocaleMediaName(ps, media) ?? "";
            }
        }
        catch { }
        d["mediaLocalName"] = mediaLocal;
        // Each block below reads one property inside its own try, so one unreadable value becomes
        // null or "" and the rest of the snapshot still fills in.
        double? pw = null, ph = null;
        try
        {
            Point2d size = ps.PlotPaperSize;
            pw = size.X; ph = size.Y;
        }
        catch { }
        d["paperWidth"] = pw;
        d["paperHeight"] = ph;
        double? ml = null, mb = null, mr = null, mt = null;
        try
        {
            // MinPoint carries the left and bottom margins and MaxPoint the right and top ones.
            Extents2d m = ps.PlotPaperMargins;
            ml = m.MinPoint.X;
            mb = m.MinPoint.Y;
            mr = m.MaxPoint.X;
            mt = m.MaxPoint.Y;
        }
        catch { }
        d["paperMargins"] = new
        {
            left = ml,
            bottom = mb,
            right = mr,
            top = mt
        };
        // Enum properties are stored by name, for example "Millimeters", with "" when the read
        // throws.
        string pu = "";
        try
        {
            pu = ps.PlotPaperUnits.ToString();
        }
        catch { }
        d["paperUnits"] = pu;
        string pt = "";
        try
        {
            pt = ps.PlotType.ToString();
        }
        catch { }
        d["plotType"] = pt;
        string ssType = "";
        try
        {
            ssType = ps.StdScaleType.ToString();
        }
        catch { }
        d["stdScaleType"] = ssType;
        d["stdScale"] = PlotSafeNum(() => ps.StdScale);
        d["useStandardScale"] = PlotSafeBool(() => ps.UseStandardScale);
        double? csNum = null, csDen = null;
        try
        {
            CustomScale cs = ps.CustomPrintScale;
            csNum = cs.Numerator; csDen = cs.Denominator;
        }
        catch { }
        d["customScale"] = new { numerator = csNum, denominator = csDen };
        d["styleSheet"] = PlotSafeStr(() => ps.CurrentStyleSheet);
        d["plotPlotStyles"] = PlotSafeBool(() => ps.PlotPlotStyles);
        string pr = "";
        try
        {
            pr = ps.PlotRotation.ToString();
        }
        catch { }
        d["plotRotation"] = pr;
        d["plotCentered"] = PlotSafeBool(() => ps.PlotCentered);
        d["plotSettingsName"] = PlotSafeStr(() => ps.PlotSettingsName);
        double? originX = null, originY = null;
        try
        {
            Point2d o = ps.PlotOrigin;
            originX = o.X; originY = o.Y;
        }
        catch { }
        d["plotOrigin"] = new { x = originX, y = originY };
        // "打印到文件"标志只有在本布局的设备等于**当前**出图设备时，才能从 PC3
        // （PlotConfigManager.CurrentConfig.IsPlotToFile / DefaultFileExtension）读到；否则置 null
        // 并在 plotToFileNote 里说清楚。
        d["plotToFile"] = null;
        // These three keys start as "unknown" and are overwritten only when the current plot
        // config's device matches this layout's device.
        d["plotFileExtension"] = null;
        d["plotToFileNote"] = "2027 托管 API 不暴露每布局的\"打印到文件\"标志；只有当前出图设备与本布局一致时才从 PC3 读得到（见 plotToFile）";
        try
        {
            PlotConfig pc = PlotConfigManager.CurrentConfig;
            if (pc != null)
            {
                // Both sides fall back to "" and compare case-insensitively, so a config with no
                // device name matches a layout with no device.
                if (string.Equals(pc.DeviceName ?? "", device ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    d["plotToFile"] = pc.IsPlotToFile;
                    d["plotFileExtension"] = pc.DefaultFileExtension ?? "";
                    d["plotToFileNote"] = "取自当前 PC3（与本布局设备一致）";
                }
            }
        }
        catch { }
        return d;
    }

    /// 纸张方向/旋转：landscape=横向(PlotRotation.Degrees000)、portrait=纵向(Degrees090)，
    ///   数字按角度（0/90/180/270）。
    private static bool PlotTryRotation(string raw, out PlotRotation rotation)
    {
        // Degrees000 is assigned even on a false return, so callers must check the result rather
        // than use rotation.
        rotation = PlotRotation.Degrees000;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }
        // Trimmed and lowercased so " Landscape" or "P" still match; the Chinese aliases are
        // unaffected by lowercasing.
        string t = raw.Trim().ToLowerInvariant();
        switch (t)
        {
            // Landscape maps to the same value as "0" and portrait to the same value as "90".
            case "landscape":
            case "l":
            case "横向":
            case "横":
            case "h":
                rotation = PlotRotation.Degrees000;
                return true;
            case "portrait":
            case "p":
            case "纵向":
            case "纵":
            case "v":
                rotation = PlotRotation.Degrees090;
                return true;
            case "0":
            case "0°":
            case "deg0":
                rotation = PlotRotation.Degrees000;
                return true;
            case "90":
            case "90°":
            case "deg90":
                rotation = PlotRotation.Degrees090;
                return true;
            case "180":
            case "180°":
            case "deg180":
                rotation = PlotRotation.Degrees180;
                return true;
            case "270":
            case "270°":
            case "deg270":
                rotation = PlotRotation.Degrees270;
                return true;
        }
        // Any other text, such as "45" or "-90", is rejected.
        return false;
    }

    // ------------------------------------------------------------------ layout_pagesetup_get
    public object? LayoutPageSetupGet(JsonElement args)
    {
        string name = GetS(args, "layout", "");
        return RunInDoc(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return PlotFail("no_document", "没有打开的图纸", null);
            }
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            // Read-only access is enough here; the early return below disposes the transaction
            // without committing.
            Layout? layout = PlotOpenLayout(tr, name, OpenMode.ForRead, out string displayName, out _);
            if (layout == null)
            {
                return PlotFail("not_found", displayName, "用 layout_list 看现有布局名");
            }
            var res = PlotSnapshot(layout);
            res["ok"] = true;
            // Compared case-insensitively with the layout currently active in the editor.
            res["current"] = string.Equals(layout.LayoutName, LayoutManager.Current.CurrentLayout, StringComparison.OrdinalIgnoreCase);
            // Listing the device's media names lets a caller pick a value that the set call will
            // accept.
            res["mediaNames"] = PlotMediaNames(PlotSettingsValidator.Current, layout);
            tr.Commit();
            return (object)res;
        });
    }

    // ------------------------------------------------------------------ layout_pagesetup_set
    public object? LayoutPageSetupSet(JsonElement args)
    {
        string layoutParam = GetS(args, "layout", "");
        // Every text option is trimmed, and an empty value means "leave this setting unchanged".
        string device = (GetS(args, "device", "") ?? "").Trim();
        string media = (GetS(args, "media", "") ?? "").Trim();
        string scaleRaw = (GetS(args, "scale", "") ?? "").Trim();
        string styleSheet = (GetS(args, "styleSheet", "") ?? "").Trim();
        string orientation = (GetS(args, "orientation", "") ?? "").Trim();
        // The Given flags separate an absent boolean from an explicit false.
        bool fitGiven = PlotTryB(args, "fit", out bool fit);
        bool centeredGiven = PlotTryB(args, "centered", out bool centered);
        // Rejected before entering the document when there is nothing to change.
        if (string.IsNullOrEmpty(device) && string.IsNullOrEmpty(media) && string.IsNullOrEmpty(scaleRaw) &&
            string.IsNullOrEmpty(styleSheet) && string.IsNullOrEmpty(orientation) && !fitGiven && !centeredGiven)
        {
            return PlotFail("invalid_input", "没有给任何要修改的项", "可选 device / media / scale / styleSheet / orientation / fit / centered");
        }
        return RunInDoc(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return PlotFail("no_document", "没有打开的图纸", null);
            }
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            // Disposing a transaction without Commit aborts it, so the not-found return below
            // leaves the drawing untouched.
            Layout? layout = PlotOpenLayout(tr, layoutParam, OpenMode.ForWrite, out string displayName, out _);
            if (layout == null)
            {
                return PlotFail("not_found", displayName, "用 layout_list 看现有布局名");
            }
            PlotSettings ps = layout;
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            // Each step adds one entry; a failing step does not stop the steps after it.
            var steps = new List<object>();
            // 1) 设备在前：SetPlotConfigurationName 会连带改纸张
            if (!string.IsNullOrEmpty(device))
            {
                // Seeds the device change with the requested paper, or else the current one, so
                // the paper survives the switch when the new device offers it.
                string seedMedia = !string.IsNullOrEmpty(media) ? media : PlotSafeStr(() => ps.CanonicalMediaName);
                if (!PlotStep(steps, "device", () => validator.SetPlotConfigurationName(ps, device, seedMedia)))
                {
                    // 换设备时原纸张可能不属于新设备的名单：用空纸张名重试
                    PlotStep(steps, "device(空纸张重试)", () => validator.SetPlotConfigurationName(ps, device, ""));
                }
                // Refreshes the validator's lists after a device change, so the media lookup in
                // step 2 sees the new device's paper sizes.
                PlotStep(steps, "refreshLists", () => validator.RefreshLists(ps));
            }
            // 2) 纸张（名称或当地名都可）
            if (!string.IsNullOrEmpty(media))
            {
                // A null result means no canonical or localised name matched; the step is recorded
                // as failed together with the available names instead of calling the validator.
                string? realName = PlotResolveMediaName(validator, ps, media);
                if (realName == null)
                {
                    steps.Add(new
                    {
                        step = "media",
                        ok = false,
                        error = "这台设备上没有匹配的图纸尺寸：" + media,
                        available = PlotMediaNames(validator, ps)
                    });
                }
                else
                {
                    PlotStep(steps, "media", () => validator.SetCanonicalMediaName(ps, realName));
                }
            }
            // 3) 适合图纸 / 比例（能对上标准比例时用标准比例）
            if (fit)
            {
                PlotStep(steps, "plotType", () => validator.SetPlotType(ps, PlotType.Layout));
                PlotStep(steps, "useStandardScale", () => validator.SetUseStandardScale(ps, true));
                PlotStep(steps, "stdScaleType", () => validator.SetStdScaleType(ps, StdScaleType.ScaleToFit));
            }
            else if (!string.IsNullOrEmpty(scaleRaw))
            {
                if (!PlotParseScale(scaleRaw, out double num, out double den))
                {
                    steps.Add(new { step = "scale", ok = false, error = "比例看不懂：" + scaleRaw + "（要 \"1:100\" 或 0.01 这种）" });
                }
                else
                {
                    // Builds an enum name from the ratio; for "1:100" it becomes "StdScale1To100",
                    // and if that parses the standard scale is used.
                    string stdName = "StdScale" + num.ToString("0.###", CultureInfo.InvariantCulture) + "To" + den.ToString("0.###", CultureInfo.InvariantCulture);
                    // A fractional ratio such as 1:2.5 gives "StdScale1To2.5"; the dot check
                    // forces it into the custom-scale branch.
                    var stdOk = Enum.TryParse(stdName, true, out StdScaleType stdType) && !stdName.Contains(".");
                    if (stdOk)
                    {
                        PlotStep(steps, "useStandardScale", () => validator.SetUseStandardScale(ps, true));
                        PlotStep(steps, "stdScaleType", () => validator.SetStdScaleType(ps, stdType));
                    }
                    else
                    {
                        PlotStep(steps, "useStandardScale", () => validator.SetUseStandardScale(ps, false));
                        // Custom scale keeps the parsed numerator and denominator as given, for
                        // example 1 and 100.
                        PlotStep(steps, "customScale", () => validator.SetCustomPrintScale(ps, new CustomScale(num, den)));
                    }
                    // Both scale branches then set the plot type to Layout, the same as the fit
                    // branch.
                    PlotStep(steps, "plotType", () => validator.SetPlotType(ps, PlotType.Layout));
                }
            }
            // 4) 方向 / 居中 / 打印样式表
            if (!string.IsNullOrEmpty(orientation))
            {
                // An unrecognised orientation is recorded as a failed step with the accepted forms
                // in the error text.
                if (PlotTryRotation(orientation, out PlotRotation rot))
                {
                    PlotStep(steps, "rotation", () => validator.SetPlotRotation(ps, rot));
                }
                else
                {
                    steps.Add(new { step = "rotation", ok = false, error = "orientation 只认 portrait/landscape/横向/纵向/0/90/180/270：" + orientation });
                }
            }
            if (centeredGiven)
            {
                // Applied whenever the key is present, so an explicit false turns centring off.
                PlotStep(steps, "centered", () => validator.SetPlotCentered(ps, centered));
            }
            if (!string.IsNullOrEmpty(styleSheet))
            {
                // A null result means no style sheet matched; the failure lists the names the
                // validator knows.
                string? ss = PlotResolveStyleSheet(validator, styleSheet);
                if (ss == null)
                {
                    string[] names = PlotStyleSheetNames(validator);
                    steps.Add(new { step = "styleSheet", ok = false, error = "没有这个打印样式表：" + styleSheet, available = names });
                }
                else
                {
                    PlotStep(steps, "styleSheet", () => validator.SetCurrentStyleSheet(ps, ss));
                }
            }
            // Taken after all the steps, so it shows the settings actually in effect, including
            // paper changes caused by a device switch.
            var res = PlotSnapshot(layout);
            bool allOk = true;
            var failedNames = new List<string>();
            // Steps are anonymous objects, so reflection reads their ok and step properties; an
            // entry without a boolean ok counts as a success.
            foreach (object s in steps)
            {
                PropertyInfo? pi = s.GetType().GetProperty("ok");
                if (pi != null && pi.GetValue(s) is bool stepOk && !stepOk)
                {
                    allOk = false;
                    PropertyInfo? nameProp = s.GetType().GetProperty("step");
                    failedNames.Add(nameProp?.GetValue(s)?.ToString() ?? "?");
                }
            }
            res["ok"] = allOk;
            res["steps"] = steps;
            // kind, message and hint appear only when at least one step failed.
            if (!allOk)
            {
                res["kind"] = "engine";
                res["message"] = "以下步骤没有生效：" + string.Join("、", failedNames);
                res["hint"] = "看 steps 里每步的 error；纸张名要匹配当前设备的列表（result.mediaNames）";
            }
            // Committed even when some steps failed, so the successful ones are kept.
            tr.Commit();
            return (object)res;
        });
    }

    // ------------------------------------------------------------------ layout_viewport_list
    public object? LayoutViewportList(JsonElement args)
    {
        string name = GetS(args, "layout", "");
        return RunInDoc(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return PlotFail("no_document", "没有打开的图纸", null);
            }
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            Layout? layout = PlotOpenLayout(tr, name, OpenMode.ForRead, out string displayName, out _);
            if (layout == null)
            {
                return PlotFail("not_found", displayName, "用 layout_list 看现有布局名");
            }
            var arr = new List<Dictionary<string, object?>>();
            // Every entity in the layout's block record is visited; entities that are not
            // viewports are skipped.
            var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
            foreach (ObjectId id in btr)
            {
                var vp = tr.GetObject(id, OpenMode.ForRead, false) as Viewport;
                if (vp == null)
                {
                    continue;
                }
                // Paper-space bounds come from the centre plus or minus half the size; for
                // example, centre (148.5, 105) with width 180 and height 100 gives left 58.5,
                // right 238.5, bottom 55 and top 155.
                double bl, bb, br, bt2;
                try
                {
                    Point3d ctr = vp.CenterPoint;
                    bl = ctr.X - vp.Width / 2.0;
                    bb = ctr.Y - vp.Height / 2.0;
                    br = ctr.X + vp.Width / 2.0;
                    bt2 = ctr.Y + vp.Height / 2.0;
                }
                catch
                {
                    // All four bounds drop to zero when the geometry cannot be read.
                    bl = 0.0;
                    bb = 0.0;
                    br = 0.0;
                    bt2 = 0.0;
                }
                var model = new Dictionary<string, object?>();
                try
                {
                    // The viewport's view centre is reported next to its scale and view height
                    // under a separate model key.
                    Point2d mp = vp.ViewCenter;
                    model["centerX"] = mp.X;
                    model["centerY"] = mp.Y;
                }
                catch
                {
                    model["centerX"] = null;
                    model["centerY"] = null;
                }
                model["customScale"] = PlotSafeNum(() => vp.CustomScale);
                model["viewHeight"] = PlotSafeNum(() => vp.ViewHeight);
                string stdName = "";
                try
                {
                    stdName = vp.StandardScale.ToString();
                }
                catch { }
                model["standardScale"] = stdName;
                arr.Add(new Dictionary<string, object?>
                {
                    ["handle"] = PlotSafeStr(() => vp.Handle.ToString()),
                    ["number"] = vp.Number,
                    ["isOn"] = vp.On,
                    ["locked"] = PlotSafeBool(() => vp.Locked),
                    ["isNonRectangular"] = PlotSafeBool(() => vp.NonRectClipOn),
                    ["left"] = bl,
                    ["bottom"] = bb,
                    ["right"] = br,
                    ["top"] = bt2,
                    ["width"] = bl == 0.0 && br == 0.0 ? -1.0 : br - bl,
                    ["height"] = bl == 0.0 && bb == 0.0 && br == 0.0 && bt2 == 0.0 ? -1.0 : bt2 - bb,
                    ["model"] = model
                });
            }
            // Committing a read-only transaction keeps the same end path as the other calls.
            tr.Commit();
            return new
            {
                ok = true,
                layout = layout.LayoutName,
                current = string.Equals(layout.LayoutName, LayoutManager.Current.CurrentLayout, StringComparison.OrdinalIgnoreCase),
                count = arr.Count,
                viewports = arr,
                note = "纸空间视口号：主视口 1，浮动视口从 2 起"
            };
        });
    }

    // ------------------------------------------------------------------ layout_viewport_create
    public object? LayoutViewportCreate(JsonElement args)
    {
        string name = GetS(args, "layout", "");
        string scaleRaw = (GetS(args, "scale", "") ?? "").Trim();
        // Centre and size are checked before the document is touched, and width and height must
        // both be greater than zero.
        if (!PlotTryD(args, "centerX", out double cx) || !PlotTryD(args, "centerY", out double cy))
        {
            return PlotFail("invalid_input", "缺少 centerX / centerY（纸空间坐标，单位=图纸单位）", "例如 {centerX:148.5, centerY:105, width:180, height:100, scale:\"1:100\"}");
        }
        if (!PlotTryD(args, "width", out double w) || !PlotTryD(args, "height", out double h) || w <= 0 || h <= 0)
        {
            return PlotFail("invalid_input", "width / height 必须是正数", null);
        }
        // num and den stay zero when no scale is given, but they are only divided when scaleRaw is
        // non-empty.
        double num = 0, den = 0;
        if (!string.IsNullOrEmpty(scaleRaw) && !PlotParseScale(scaleRaw, out num, out den))
        {
            return PlotFail("invalid_input", "比例看不懂：" + scaleRaw, "要 \"1:100\" 或 0.01");
        }
        return RunInDoc(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return PlotFail("no_document", "没有打开的图纸", null);
            }
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            Layout? layout = PlotOpenLayout(tr, name, OpenMode.ForWrite, out string displayName, out _);
            if (layout == null)
            {
                return PlotFail("not_found", displayName, "用 layout_list 看现有布局名");
            }
            // The viewport is built with only its centre and size; everything else keeps the
            // defaults of a new Viewport.
            var vp = new Viewport
            {
                CenterPoint = new Point3d(cx, cy, 0),
                Width = w,
                Height = h
            };
            var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            // It is appended to the layout's block record before being registered with the
            // transaction, the order the API expects for new objects.
            ObjectId id = btr.AppendEntity(vp);
            tr.AddNewlyCreatedDBObject(vp, true);
            var steps = new List<object>();
            if (!string.IsNullOrEmpty(scaleRaw))
            {
                // The ratio becomes the viewport's custom scale (1:100 gives 0.01) and the
                // viewport is switched on; without a scale the viewport is not turned on here.
                PlotStep(steps, "scale", () => { vp.CustomScale = num / den; vp.On = true; });
            }
            var res = new
            {
                ok = steps.All(s => s.GetType().GetProperty("ok")?.GetValue(s) is bool b && b),
                layout = layout.LayoutName,
                number = vp.Number,
                handle = PlotSafeStr(() => vp.Handle.ToString()),
                centerX = cx,
                centerY = cy,
                width = w,
                height = h,
                customScale = PlotSafeNum(() => vp.CustomScale),
                scale = scaleRaw,
                steps,
                note = "新建纸空间视口的 .Number 通常是 0；后续 layout_viewport_set 用 handle 或 number 都能定位。视口里要显示图纸：" +
                       "把当前模型空间视图框选住再 ACTCTRLVIEW，或用 layout_viewport_set 改 customScale/locked"
            };
            // Commit is what keeps the new viewport; an exception before this line leaves the
            // drawing unchanged.
            tr.Commit();
            return (object)res;
        });
    }

    // ------------------------------------------------------------------ layout_viewport_set
    public object? LayoutViewportSet(JsonElement args)
    {
        string name = GetS(args, "layout", "");
        string handleRaw = (GetS(args, "handle", "") ?? "").Trim();
        string scaleRaw = (GetS(args, "scale", "") ?? "").Trim();
        // The number is read as a double and rounded to an integer at lookup time.
        bool numberGiven = PlotTryD(args, "number", out double numberD);
        bool lockedGiven = PlotTryB(args, "locked", out bool locked);
        // Each geometry option is nullable, so an absent key leaves that property alone.
        double? cx = PlotTryD(args, "centerX", out double cxv) ? cxv : (double?)null;
        double? cy = PlotTryD(args, "centerY", out double cyv) ? cyv : (double?)null;
        double? w = PlotTryD(args, "width", out double wv) ? wv : (double?)null;
        double? h = PlotTryD(args, "height", out double hv) ? hv : (double?)null;
        if (!numberGiven && string.IsNullOrEmpty(handleRaw))
        {
            return PlotFail("invalid_input", "需要 number（视口号）或 handle", "先 layout_viewport_list 拿到 number/handle");
        }
        // At least one change must be requested in addition to the viewport's identity.
        if (string.IsNullOrEmpty(scaleRaw) && !lockedGiven && cx == null && cy == null && w == null && h == null)
        {
            return PlotFail("invalid_input", "没有任何要改的项", "可选 scale / locked / centerX / centerY / width / height");
        }
        double num = 0, den = 0;
        if (!string.IsNullOrEmpty(scaleRaw) && !PlotParseScale(scaleRaw, out num, out den))
        {
            return PlotFail("invalid_input", "比例看不懂：" + scaleRaw, "要 \"1:100\" 或 0.01");
        }
        return RunInDoc(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return PlotFail("no_document", "没有打开的图纸", null);
            }
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            // The layout is only read; the target viewport itself is opened for write further
            // down.
            Layout? layout = PlotOpenLayout(tr, name, OpenMode.ForRead, out string displayName, out _);
            if (layout == null)
            {
                return PlotFail("not_found", displayName, "用 layout_list 看现有布局名");
            }
            Viewport? vp = null;
            // A handle takes precedence over a number when both are given.
            if (!string.IsNullOrEmpty(handleRaw))
            {
                // 句柄按十六进制字符串解析
                if (!long.TryParse(handleRaw, NumberStyles.HexNumber, null, out long hv2))
                {
                    return PlotFail("invalid_input", "handle 需要十六进制，例如 2A1", null);
                }
                // With createIfNotFound false, an unknown handle throws; it is turned into a null
                // id, which is caught below.
                ObjectId id;
                try
                {
                    id = doc.Database.GetObjectId(false, new Handle(hv2), 0);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    id = ObjectId.Null;
                }
                if (id.IsNull || id.IsErased)
                {
                    return PlotFail("not_found", "没有这个句柄：" + handleRaw, null);
                }
                vp = tr.GetObject(id, OpenMode.ForWrite, false) as Viewport;
                if (vp == null)
                {
                    return PlotFail("invalid_input", "该句柄不是 Viewport：" + handleRaw, null);
                }
            }
            else
            {
                // Math.Round uses banker's rounding, so 2.4 and 2.5 both look for viewport 2.
                int target = (int)Math.Round(numberD);
                var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    // Each candidate is opened read-only; only the matching viewport is reopened
                    // for write.
                    var raw = tr.GetObject(id, OpenMode.ForRead, false) as Viewport;
                    if (raw == null)
                    {
                        continue;
                    }
                    int no;
                    try
                    {
                        // Viewports whose Number cannot be read are skipped rather than failing
                        // the search.
                        no = raw.Number;
                    }
                    catch
                    {
                        continue;
                    }
                    if (no == target)
                    {
                        vp = (Viewport)tr.GetObject(id, OpenMode.ForWrite, false);
                        break;
                    }
                }
                if (vp == null)
                {
                    return PlotFail("not_found", "布局 " + layout.LayoutName + " 里没有第 " + target + " 号视口", "layout_viewport_list 看现有视口号；新建视口的号可能是 0，改用 handle");
                }
            }
            var steps = new List<object>();
            if (cx != null || cy != null)
            {
                // A missing coordinate keeps the current centre's value; for example, centerX 100
                // with an old centre of (50, 60) gives (100, 60). If the old centre cannot be
                // read, a missing coordinate falls back to 0.
                Point3d c = new Point3d(cx ?? 0.0, cy ?? 0.0, 0.0);
                try
                {
                    var old = vp.CenterPoint;
                    c = new Point3d(cx ?? old.X, cy ?? old.Y, old.Z);
                }
                catch { }
                PlotStep(steps, "center", () => vp.CenterPoint = c);
            }
            // Non-positive widths and heights are skipped without adding a step.
            if (w != null && w > 0)
            {
                PlotStep(steps, "width", () => vp.Width = w!.Value);
            }
            if (h != null && h > 0)
            {
                PlotStep(steps, "height", () => vp.Height = h!.Value);
            }
            if (!string.IsNullOrEmpty(scaleRaw))
            {
                // The same ratio-to-factor conversion as in the create call, so 1:50 gives 0.02.
                PlotStep(steps, "scale", () => vp.CustomScale = num / den);
            }
            if (lockedGiven)
            {
                // Locking is applied after the geometry and scale steps.
                PlotStep(steps, "locked", () => vp.Locked = locked);
            }
            // Same reflection-based aggregation of step results as in the page-setup call.
            bool ok = true;
            var fail = new List<string>();
            foreach (object s in steps)
            {
                PropertyInfo? pi = s.GetType().GetProperty("ok");
                if (pi != null && pi.GetValue(s) is bool stepOk && !stepOk)
                {
                    ok = false;
                    fail.Add(s.GetType().GetProperty("step")?.GetValue(s)?.ToString() ?? "?");
                }
            }
            // The scale, lock state and number are read back after the steps, so the result shows
            // what actually took effect.
            double? scale2 = PlotSafeNum(() => vp.CustomScale);
            bool? locked2 = PlotSafeBool(() => vp.Locked);
            int? no2 = null;
            try
            {
                no2 = vp.Number;
            }
            catch { }
            var res = new Dictionary<string, object?>
            {
                ["ok"] = ok,
                ["layout"] = layout.LayoutName,
                ["number"] = no2,
                ["handle"] = PlotSafeStr(() => vp.Handle.ToString()),
                ["customScale"] = scale2,
                ["locked"] = locked2,
                ["steps"] = steps
            };
            if (!ok)
            {
                res["kind"] = "engine";
                res["message"] = "以下步骤没有生效：" + string.Join("、", fail);
                res["hint"] = "视口被锁定（locked=true）时改比例/大小会被拒，先 locked=false";
            }
            // Committed even with failed steps, so any successful changes stay.
            tr.Commit();
            return (object)res;
        });
    }

    /// 取提示文字里最后一对尖括号中的默认值。
    private static string? PlotPromptDefault(string prompt)
    {
        if (string.IsNullOrEmpty(prompt))
        {
            return null;
        }
        // Uses the last pair of angle brackets; for "Scale <1:100>: " the result is "1:100". Empty
        // brackets, or a '>' that comes before the last '<', return null.
        int a = prompt.LastIndexOf('<');
        int b = prompt.LastIndexOf('>');
        if (a < 0 || b <= a + 1)
        {
            return null;
        }
        return prompt.Substring(a + 1, b - a - 1).Trim();
    }
}
