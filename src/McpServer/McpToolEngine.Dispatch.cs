/*
 * The tool router: ExecuteTool sends every tool that tools/list offers to its handler. The
 * alignment_* and terrain_* groups go through their own routers, the plug-in and headless-API
 * tools (cadqto_*) through ToolboxBridge, and every other name to the handler of the same name in
 * PascalCase, or to the handler that does its work under another name (layer_thaw is LayerFreeze
 * with false, quality_zero_length is QaZeroLength, ...). A catalog tool of the full tool set
 * (CADQTO_MCP_TOOLSET=full) falls back to ToolboxBridge.ApiCallByToolName. CommandStatus reports
 * a job queued by entity_native_command / entity_undo.
 */
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    /// <summary>
    /// Used as the parameters when a call brings none. Clone copies the element out of its
    /// JsonDocument, so it stays readable without holding on to that document.
    /// </summary>
    private static readonly JsonElement EmptyArgs = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Returns whatever the handler returns, which may be a JSON string or an object, so the caller
    /// must be able to send either shape. An unknown name ends in an ArgumentException, not an
    /// error object.
    /// </summary>
    public object ExecuteTool(string name, JsonElement? paramsEl)
    {
        // The alignment and terrain routers run before the switch and see the raw nullable
        // parameters, before the empty-object default is applied. A name either router claims
        // never reaches a case below.
        if (TryExecuteAlignment(name, paramsEl, out var alignment)) return alignment;
        if (TryExecuteTerrain(name, paramsEl, out var terrain)) return terrain;
        // From here on p is never null. A missing parameter block reads as {}, so GetS, GetI and
        // GetD fall back to their defaults.
        var p = paramsEl ?? EmptyArgs;
        // Each case returns immediately. Leaving the switch means no case matched the name.
        switch (name)
        {
            // ---- 插件 / 算量 API（经 ToolboxBridge 反射进宿主）
            case "cadqto_status": return ToolboxBridge.Status();
            case "cadqto_features": return ToolboxBridge.Features();
            case "cadqto_routes": return ToolboxBridge.Routes();
            case "cadqto_route_run": return ToolboxBridge.RouteRun(GetS(p, "route", ""));
            case "cadqto_api_list": return ToolboxBridge.ApiList();
            // The query defaults to an empty string and the limit to 8 results.
            case "cadqto_api_search": return ToolboxBridge.ApiSearch(GetS(p, "query", ""), GetI(p, "limit", 8));
            case "cadqto_api_schema": return ToolboxBridge.ApiSchema(GetS(p, "api", ""));
            // Only the args member is forwarded, as raw JSON text. When args is missing the
            // literal {} is sent instead, so the bridge always receives object text.
            case "cadqto_api_call": return ToolboxBridge.ApiCall(GetS(p, "api", ""), p.TryGetProperty("args", out var callArgs) ? callArgs.GetRawText() : "{}");
            // Unlike cadqto_api_call, the whole parameter object is forwarded when it has an ops
            // member, and null when it does not. retryFailed is read as an integer, and any
            // non-zero value means true.
            case "cadqto_api_batch": return ToolboxBridge.ApiBatch(p.TryGetProperty("ops", out _) ? p.GetRawText() : null, GetS(p, "opIdBase", null), GetI(p, "retryFailed", 0) != 0);
            // items is forwarded as raw JSON text, or as null when absent. opIdBase may also be
            // null.
            case "cadqto_api_batch_items": return ToolboxBridge.ApiBatchItems(GetS(p, "api", ""), p.TryGetProperty("items", out var items) ? items.GetRawText() : null, GetS(p, "opIdBase", null), GetI(p, "retryFailed", 0) != 0);
            // opId defaults to an empty string when absent.
            case "cadqto_op_status": return Core.Orchestration.OpJournal.Status(GetS(p, "opId", ""));
            // since goes through OpJournal.ParseSince before the listing. state may be null, and
            // limit defaults to 50.
            case "cadqto_op_list": return Core.Orchestration.OpJournal.List(Core.Orchestration.OpJournal.ParseSince(GetS(p, "since", null)), GetS(p, "state", null), GetI(p, "limit", 50));

            // ---- 图元
            case "entity_list": return EntityList(p);
            case "entity_create": return EntityCreate(p);
            // Only the handle string is read, and it is empty when missing.
            case "entity_get": return GetEntity(GetS(p, "handle", ""));
            case "entity_query": return EntityQuery(p);
            case "entity_erase": return EntityErase(p);
            case "entity_clear": return EntityClear(p);
            // The command text goes to RunNativeCommand unchanged. The job it queues is what
            // command_status later looks up by jobId.
            case "entity_native_command": return RunNativeCommand(GetS(p, "command", ""));
            case "entity_get_view": return EntityGetView(p);
            case "entity_zoom_center": return EntityZoomCenter(p);
            case "entity_zoom_window": return EntityZoomWindow(p);
            case "entity_set_follow": return EntitySetFollow(p);
            case "entity_get_selection": return EntityGetSelection(p);
            case "entity_select": return EntitySelect(p);
            // Undo takes the same queued native-command path, with fixed command text that undoes
            // one step.
            case "entity_undo": return RunNativeCommand("_.UNDO 1");
            // A missing jobId becomes an empty string, which CommandStatus reports as unknown.
            case "command_status": return CommandStatus(GetS(p, "jobId", ""));
            // These two tools read no parameters.
            case "entity_get_active_command": return GetActiveCommand();
            case "entity_cancel_command": return CancelActiveCommand();
            case "entity_set_props": return EntitySetProps(p);
            case "entity_move": return EntityMove(p);
            case "entity_copy": return EntityCopy(p);
            case "entity_rotate": return EntityRotate(p);
            case "entity_scale": return EntityScale(p);
            case "entity_mirror": return EntityMirror(p);
            case "entity_offset": return EntityOffset(p);
            case "entity_measure": return EntityMeasure(p);
            case "entity_replace": return EntityReplace(p);
            case "entity_render": return EntityRender(p);
            case "find_replace_text": return FindReplaceText(p);
            // The raw parameters are deserialized into EntityArrayRequest. The ! only silences the
            // null warning, so a JSON null would still reach ArrayEntities as null.
            case "entity_array": return ArrayEntities(JsonSerializer.Deserialize<EntityArrayRequest>(p.GetRawText())!);
            case "entity_trim": return EntityTrimCalc(p);
            case "entity_extend": return EntityExtendCalc(p);
            case "entity_fillet": return EntityFillet(p);
            case "entity_chamfer": return EntityChamfer(p);
            case "entity_join": return EntityJoin(p);
            // Each coordinate defaults to NaN so a missing one can be detected. RequirePoints sees
            // all four values first, and any non-null result from it is returned as it is.
            // Otherwise the points are read again and BreakCurve works on the curve given by
            // handle between the two points.
            case "entity_break": return (object?)RequirePoints("entity_break", GetD(p, "p1x", double.NaN), GetD(p, "p1y", double.NaN), GetD(p, "p2x", double.NaN), GetD(p, "p2y", double.NaN)) ?? BreakCurve(GetS(p, "handle", ""), new GeP2(GetD(p, "p1x", double.NaN), GetD(p, "p1y", double.NaN)), new GeP2(GetD(p, "p2x", double.NaN), GetD(p, "p2y", double.NaN)));
            case "entity_hyperlink_get": return EntityHyperlinkGet(p);
            case "entity_hyperlink_set": return EntityHyperlinkSet(p);
            case "entity_field_get": return EntityFieldGet(p);
            case "entity_field_set": return EntityFieldSet(p);
            case "entity_xrecord_get": return EntityXrecordGet(p);
            case "entity_xrecord_set": return EntityXrecordSet(p);
            case "entity_xrecord_delete": return EntityXrecordDelete(p);
            case "entity_xdata_get": return EntityXdataGet(p);
            case "entity_xdata_set": return EntityXdataSet(p);
            case "entity_table_read": return EntityTableRead(p);
            case "entity_table_write": return EntityTableWrite(p);

            // ---- 图层
            case "layer_list": return LayerList(p);
            case "layer_create": return LayerCreate(p);
            case "layer_set_current": return LayerSetCurrent(p);
            // Freeze and thaw share one handler that takes the target state as a flag, and lock
            // and unlock below do the same.
            case "layer_freeze": return LayerFreeze(p, true);
            case "layer_thaw": return LayerFreeze(p, false);
            case "layer_lock": return LayerLock(p, true);
            case "layer_unlock": return LayerLock(p, false);
            case "layer_set": return LayerSet(p);
            case "layer_isolate": return LayerIsolate(p);
            case "layer_unisolate": return LayerUnisolate(p);
            case "layer_match": return LayerMatch(p);
            case "layer_merge": return LayerMerge(p);
            case "layer_filter_list": return LayerFilterList(p);
            case "layer_state_manage": return LayerStateTryManage(p);
            case "layer_edit": return LayerEdit(p);

            // ---- 块 / 属性
            case "block_list": return BlockList(p);
            case "block_create": return BlockCreate(p);
            case "block_insert": return BlockInsert(p);
            case "block_count": return BlockCount(p);
            case "block_redefine": return BlockRedefine(p);
            case "block_wblock": return BlockWblock(p);
            case "block_rename": return BlockRename(p);
            case "block_delete": return BlockDelete(p);
            case "block_attdef_create": return BlockAttdefCreate(p);
            case "attribute_get": return AttributeGet(p);
            case "attribute_set": return AttributeSet(p);
            case "attribute_sync": return AttributeSync(p);
            case "attribute_export_csv": return AttributeExportCsv(p);
            // 参数化约束：tools/list 不再列出（旧版服务列过），按名调用仍可达。
            case "constraint_list": return ConstraintList(p);
            case "constraint_delete": return ConstraintDelete(p);

            // ---- 图纸文件
            case "drawing_open": return DrawingOpen(p);
            case "drawing_save": return DrawingSave(p);
            case "drawing_saveas": return DrawingSaveAs(p);
            case "drawing_export": return DrawingExport(p);
            case "drawing_close": return DrawingClose(p);
            case "drawing_audit": return DrawingAudit(p);
            case "drawing_compare": return DrawingCompare(p);
            case "drawing_limits": return DrawingLimits(p);
            case "drawing_properties_get": return DrawingPropertiesGet(p);
            case "drawing_properties_set": return DrawingPropertiesSet(p);
            case "system_quit": return SystemQuit(p);

            // ---- 视图 / UCS
            case "view_named_list": return ViewNamedList(p);
            case "view_named_save": return ViewNamedSave(p);
            case "view_named_restore": return ViewNamedRestore(p);
            case "view_named_delete": return ViewNamedDelete(p);
            case "view_zoom": return ViewZoom(p);
            case "view_set_direction": return ViewSetDirection(p);
            case "view_visual_style": return ViewVisualStyle(p);
            case "view_tilemode": return ViewTilemode(p);
            case "ucs_get": return UcsGet(p);
            case "ucs_set": return UcsSet(p);
            case "ucs_world": return UcsWorld(p);
            case "ucs_named_list": return UcsNamedList(p);
            case "ucs_named_save": return UcsNamedSave(p);
            case "ucs_named_restore": return UcsNamedRestore(p);
            case "ucs_named_delete": return UcsNamedDelete(p);
            case "ucs_transform": return UcsTransform(p);

            // ---- 布局 / 打印
            case "layout_list": return LayoutList(p);
            case "layout_edit": return LayoutEdit(p);
            case "layout_page_setup_get": return LayoutPageSetupGet(p);
            case "layout_page_setup_set": return LayoutPageSetupSet(p);
            case "layout_viewport_list": return LayoutViewportList(p);
            case "layout_viewport_create": return LayoutViewportCreate(p);
            case "layout_viewport_set": return LayoutViewportSet(p);
            case "plot_layout": return PlotLayout(p);
            case "plot_publish": return PlotPublish(p);
            case "plot_style_list": return PlotStyleList(p);
            case "plot_style_set_current": return PlotStyleSetCurrent(p);

            // ---- 外部参照 / 图像 / 底图
            case "xref_list": return XrefList(p);
            case "xref_attach": return XrefAttach(p);
            case "xref_reload": return XrefReload(p);
            case "xref_detach": return XrefDetach(p);
            case "xref_unload": return XrefUnload(p);
            case "xref_bind": return XrefBind(p);
            case "xref_clip": return XrefClip(p);
            case "xref_path_fix": return XrefPathFix(p);
            case "image_list": return ImageList(p);
            case "image_attach": return ImageAttach(p);
            case "image_detach": return ImageDetach(p);
            case "underlay_list": return UnderlayList(p);
            case "underlay_attach": return UnderlayAttach(p);
            case "underlay_detach": return UnderlayDetach(p);

            // ---- 选择
            case "select_window": return SelectWindow(p);
            case "select_polygon": return SelectPolygon(p);
            case "select_fence": return SelectFence(p);
            case "select_last": return SelectLast(p);
            case "select_previous": return SelectPrevious(p);
            case "select_filter": return SelectFilter(p);
            case "select_quick": return SelectQuick(p);
            case "select_similar": return SelectSimilar(p);
            case "select_count": return SelectCount(p);

            // ---- 实体 / 面域 / 质量
            case "region_boolean": return RegionBoolean(p);
            case "solid_boolean": return SolidBoolean(p);
            case "solid_slice": return SolidSlice(p);
            case "solid_section": return SolidSection(p);
            case "solid_extrude": return SolidExtrude(p);
            case "solid_sweep": return SolidSweep(p);
            case "solid_revolve": return SolidRevolve(p);
            case "solid_loft": return SolidLoft(p);
            case "mass_properties": return MassProperties(p);
            case "clash_check": return ClashCheck(p);
            case "explode": return Explode(p);
            case "purge": return Purge(p);

            // ---- 质量检查
            case "quality_zero_length": return QaZeroLength(p);
            case "quality_duplicate": return QaDuplicate(p);
            case "quality_overkill": return QualityOverkill(p);
            case "quality_standards_check": return QualityStandardsCheck(p);
            case "qa_health_report": return QaHealthReport(p);
            case "model_check_spec": return ModelCheckSpec(p);

            // ---- 样式
            case "text_style_list": return TextStyleList(p);
            case "dim_style_list": return DimStyleList(p);
            case "dimstyle_set": return DimstyleSet(p);
            case "textstyle_set": return TextstyleSet(p);
            case "table_style_list": return TableStyleList(p);
            case "table_style_create": return TableStyleCreate(p);
            case "mleader_style_list": return MLeaderStyleList(p);
            case "mleader_style_create": return MLeaderStyleCreate(p);
            case "mleader_style_set_current": return MLeaderStyleSetCurrent(p);

            // ---- 脚本 / 变更 / 场景 / 系统
            case "command_script": return CommandScript(p);
            case "route_and_wait": return RouteAndWait(p);
            case "change_begin": return ChangeBegin(p);
            case "change_commit": return ChangeCommit(p);
            case "change_rollback": return ChangeRollback(p);
            case "scene_snapshot": return SceneSnapshot(p);
            case "scene_diff": return SceneDiff(p);
            case "sysvar_get": return SysvarGet(p);
            case "sysvar_set": return SysvarSet(p);
            case "group_create": return GroupCreate(p);
            case "group_list": return GroupList(p);
            case "group_dissolve": return GroupDissolve(p);
            case "data_excel_roundtrip": return DataExcelRoundtrip(p);

            // ---- 界面自动化（本进程的窗口）
            case "ui_windows": return UiWindows(p);
            case "ui_tree": return UiTree(p);
            case "ui_find": return UiFind(p);
            case "ui_click": return UiClick(p);
            case "ui_set_text": return UiSetText(p);
            case "ui_send_keys": return UiSendKeys(p);
            case "ui_close_window": return UiCloseWindow(p);
            case "ui_cleanup_dialogs": return UiCleanupDialogs(p);
            case "ui_close_all_windows": return UiCloseAllWindows(p);
            case "ui_wait": return UiWait(p);
        }
        // 完整工具集里的算量 API 工具（CADQTO_MCP_TOOLSET=full）
        var api = ToolboxBridge.ApiCallByToolName(name, p.GetRawText());
        if (api != null) return api;
        // The exception message carries the unknown name.
        throw new ArgumentException("没有这个工具：" + name + "（先用 cadqto_tools 搜索工具名）");
    }

    /// <summary>
    /// entity_native_command / entity_undo 排队的命令的状态：仍在队列里且命令行已空闲即算跑完
    /// （记下 CMDACTIVE 与新增图元数）；返回 {jobId, status, outcome, command, elapsedMs, entitiesCreated, ...}。
    /// </summary>
    public string CommandStatus(string jobId)
    {
        // Finished jobs are looked up first, so a job already marked done returns its stored view,
        // with a fixed elapsedMs, on every later call. A null jobId is looked up as an empty
        // string.
        if (_finishedCommands.TryGetValue(jobId ?? "", out var done)) return JsonSerializer.Serialize(JobView(done));
        // A jobId found in neither map gets status and outcome "unknown" instead of an exception.
        if (!_pendingCommands.TryGetValue(jobId ?? "", out var job))
            return JsonSerializer.Serialize(new { jobId, status = "unknown", outcome = "unknown", error = "没有这个 jobId（只记得本次 CAD 会话里排过的命令）" });
        int cmdActive = 0;
        // If CMDACTIVE cannot be read, cmdActive stays 0, and only the editor state then decides
        // whether the command line is idle.
        try { cmdActive = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")); } catch { }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document, idle depends on CMDACTIVE alone.
        bool idle = cmdActive == 0 && (doc == null || doc.Editor.IsQuiescent);
        // 刚排进队列、命令还没开始时也是空闲：给它一点时间再判定完成。
        if (!idle || (DateTime.Now - job.Started).TotalMilliseconds < 300)
            return JsonSerializer.Serialize(JobView(job));
        // For example, a job started 450 ms ago, with CMDACTIVE at 0 and a quiescent editor,
        // passes the check above and is completed here. At 200 ms it would still be reported as
        // running.
        job.CmdActiveAfter = cmdActive;
        // NewHandlesSince compares against the handles captured when the job was queued. If that
        // count fails, EntitiesCreated keeps its earlier value and completion still goes ahead.
        try { job.EntitiesCreated = NewHandlesSince(job.BeforeHandles).Count; } catch { }
        job.Status = "done";
        job.Finished = DateTime.Now;
        // The job moves from the pending map to the finished map. Later calls then hit the first
        // lookup and never check CMDACTIVE for it again.
        _pendingCommands.TryRemove(job.Id, out _);
        _finishedCommands[job.Id] = job;
        return JsonSerializer.Serialize(JobView(job));
    }

    /// <summary>
    /// status maps to outcome as follows: done gives completed, failed gives failed, and any other
    /// status gives running. elapsedMs runs to Finished when it is set and otherwise to now, so a
    /// running job's time grows on each call; the int cast drops fractions of a millisecond.
    /// </summary>
    private static object JobView(CommandJob job) => new
    {
        jobId = job.Id,
        status = job.Status,
        outcome = job.Status == "done" ? "completed" : job.Status == "failed" ? "failed" : "running",
        command = job.Command,
        elapsedMs = (int)((job.Finished ?? DateTime.Now) - job.Started).TotalMilliseconds,
        entitiesCreated = job.EntitiesCreated,
        cmdActiveAfter = job.CmdActiveAfter,
        detail = job.Detail,
    };
}
