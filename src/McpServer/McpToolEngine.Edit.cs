/*
 * Drives CAD editing commands on behalf of agent tools and turns each run into a structured
 * result. Each public tool follows the same order. It reads and checks the JSON arguments, then
 * sets the implied selection: it either preselects the given handles or clears the selection so
 * that points choose the objects. It then starts a CmdDriver, answers each expected prompt only
 * after WaitAny has seen it, and waits for the command line to go quiet before calling CmdOutcome.
 * Any failed step returns at once with an error code, so later prompts are never answered blindly.
 * A private helper opens a named block record only when it is an ordinary user block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer
{
  /// <summary>
  /// v0.3 编辑工具 —— 阵列 / 修剪 / 延伸 / 圆角 / 倒角 / 合并 / 打断。
  ///
  /// 这些操作都走命令行：先用隐含选择（PICKFIRST）把句柄放进选择集，或者清掉选择集改用点选，
  /// 再逐条等提示、逐条应答。命令本身不回报结果，所以成功后只标记"几何未核验"；
  /// 阵列则靠命令前后的句柄拍照求差集来列出新建的实体。
  /// </summary>
  public sealed partial class McpToolEngine
  {
    // ───────── entity_array ─────────

    public object EntityArray(JsonElement args)
    {
      string kind = GetS(args, "kind", "");
      // A blank or missing kind falls back to rect, and other values are trimmed and lower-cased,
      // so " Polar " becomes "polar" while "circle" is rejected just below.
      string mode = string.IsNullOrWhiteSpace(kind) ? "rect" : kind.Trim().ToLowerInvariant();
      List<string> handles = ParseNameArray(args, "handles");
      // The out coordinates are discarded because an array needs no pick point; a non-null
      // precheck result is returned unchanged and ends the call.
      var early = PrecheckCommandTool("entity_array", args, handles, true, out _, out _);
      if (early != null) return early;

      if (mode != "rect" && mode != "polar")
        return EditFail("invalid_input", "kind 只支持 rect / polar", "kind:'rect' 或 kind:'polar'");

      // These three timings feed every driver wait below: gapMs and pollMs go to CmdDriver, and
      // timeoutMs bounds the final quiet-wait.
      int gapMs = GetI(args, "gapMs", 250);
      int pollMs = GetI(args, "pollMs", 1500);
      int timeoutMs = GetI(args, "timeoutMs", 20000);

      int rows = 0, cols = 0, count = 0;
      double rowSpacing = 0, colSpacing = 0, fillAngle = 360, cx = 0, cy = 0;
      if (mode == "rect")
      {
        rows = GetI(args, "rows", 0);
        cols = GetI(args, "cols", 0);
        rowSpacing = GetD(args, "rowSpacing", 0);
        colSpacing = GetD(args, "colSpacing", 0);
        if (rows < 1 || cols < 1) return EditFail("invalid_input", "rect 需要 rows>=1 且 cols>=1", "例如 {rows:2, cols:3}");
        // Each spacing is tested on its own against GeomTolAng, so rows 2, cols 3, rowSpacing 0 is
        // refused, while rowSpacing -500 is accepted and lays the rows the other way.
        if (Math.Abs(rowSpacing) < GeomTolAng || Math.Abs(colSpacing) < GeomTolAng)
          return EditFail("invalid_input", "rowSpacing / colSpacing 不能为 0（重叠副本没有意义，CAD 也会拒）",
            "传正值 = 向 +X/+Y 方向排；负值 = 反向");
      }
      else
      {
        count = GetI(args, "count", 0);
        fillAngle = GetD(args, "fillAngle", 360);
        // The centre defaults to NaN rather than 0, so a missing centre cannot silently become the
        // origin; RequirePoints receives the NaN and decides.
        cx = GetD(args, "centerX", double.NaN);
        cy = GetD(args, "centerY", double.NaN);
        if (count < 2) return EditFail("invalid_input", "polar 需要 count>=2", "例如 {count:8, fillAngle:360}");
        var ptErr = RequirePoints("entity_array(polar)", cx, cy);
        if (ptErr != null) return ptErr;
      }

      // 阵列命令本身不回报新建了哪些实体，只能靠句柄差集事后拍照，所以这里要先拍一次。
      string beforeNote = null;
      List<string> before = null;
      // The snapshot is taken before preselection and before the command starts, so the later
      // comparison covers only what changed across the command; if it fails, before stays null and
      // only the note survives.
      if (!TrySnapshotHandles(4000, out before, out beforeNote)) before = null;

      string pickFail = TryPickFirst(handles, 4000);
      // Preselection failure ends the tool before any command text is sent, so the command line is
      // left untouched.
      if (pickFail != null) return EditFail("selection_failed", pickFail, "确认句柄还有效，且 PICKFIRST=1");

      var drv = new CmdDriver(this, gapMs, pollMs);
      if (!drv.Start("_.-ARRAY"))
        return CmdOutcome(drv, false, "command_not_sent", "阵列命令没能发出：" + drv.LastPrompt, "先清空命令行再试");

      // 等到「阵列类型」提示，才能确认隐含选择已经被 ARRAY 接受；还在问「选择对象」就说明没接受。
      var tp = drv.WaitAny(6000, "阵列类型", "array type", "矩形(R)", "Rectangular", "选择对象", "Select objects");
      // The accepted prompts include the object-selection prompt on purpose, so the next check can
      // tell a skipped preselection apart from a timeout.
      if (tp == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「输入阵列类型」提示，CAD 可能仍在别的命令里", "看 trace.lastPrompt，必要时 ui_send_keys {ESC} 后重试");
      if (tp.IndexOf("选择对象", StringComparison.OrdinalIgnoreCase) >= 0 || tp.IndexOf("Select objects", StringComparison.OrdinalIgnoreCase) >= 0)
        return CmdOutcome(drv, false, "preselection_ignored", "阵列仍在要求选对象 —— 隐含选择没被接受（句柄失效 / PICKFIRST=0 / 图层锁定）", "先 entity_select 确认这批句柄能选中");

      if (mode == "rect")
      {
        // The rectangular answers must follow the prompt order exactly: type, rows, columns, an
        // optional levels prompt, row spacing, then column spacing; any missing prompt ends the
        // run with unexpected_prompt.
        drv.Send("_R");
        if (drv.WaitAny(6000, "行数", "rows") == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「输入行数」提示");
        drv.Send(rows.ToString(CultureInfo.InvariantCulture));
        if (drv.WaitAny(6000, "列数", "columns") == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「输入列数」提示");
        drv.Send(cols.ToString(CultureInfo.InvariantCulture));
        // 「层数」不一定会问 —— 没问就等 WaitAny 超时跳过；问了就答 '1'，只落一层。
        if (drv.WaitAny(2500, "层数", "levels") != null) drv.Send("1");
        // The unit cell wording is also accepted here, so whichever of the two prompts appears
        // next receives the row spacing.
        if (drv.WaitAny(6000, "行间距", "row spacing", "单位单元", "unit cell") == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「行间距」提示");
        // The round-trip format keeps every digit of the double, so 0.1 is sent as "0.1" and
        // 1234.5678 is not rounded, and the invariant culture keeps a dot as the decimal mark.
        drv.Send(rowSpacing.ToString("R", CultureInfo.InvariantCulture));
        if (drv.WaitAny(6000, "列间距", "column spacing") == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「列间距」提示");
        drv.Send(colSpacing.ToString("R", CultureInfo.InvariantCulture));
      }
      else
      {
        drv.Send("_PO");
        if (drv.WaitAny(6000, "中心点", "center point") == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「指定阵列的中心点」提示");
        // The polar answers go in the order centre, item count, fill angle, then an optional
        // rotate question; the fill angle defaults to 360 when absent.
        drv.Send(Pt(cx, cy));
        if (drv.WaitAny(6000, "项目数目", "number of items", "项目数") == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「输入项目数目」提示");
        drv.Send(count.ToString(CultureInfo.InvariantCulture));
        if (drv.WaitAny(6000, "填充角度", "angle to fill") == null) return CmdOutcome(drv, false, "unexpected_prompt", "没等到「指定填充角度」提示");
        drv.Send(fillAngle.ToString("R", CultureInfo.InvariantCulture));
        // 「旋转阵列项目」默认「是」会让每个副本自转。_N 保证副本方向与源一致。
        if (drv.WaitAny(2500, "旋转阵列项目", "rotate array items") != null) drv.Send("_N");
      }

      // Success of the whole tool depends on this wait; a command still sitting at a prompt after
      // timeoutMs is reported as not_finished with the last prompt text.
      if (!drv.WaitQuiescent(timeoutMs))
        return CmdOutcome(drv, false, "not_finished", "阵列命令没有结束，停在提示：" + drv.LastPrompt, "看 trace 判断停在哪一步；ui_send_keys {ESC} 可以中止");

      List<string> created = null;
      string afterNote = null;
      if (before != null)
      {
        List<string> after;
        string nb;
        // The second snapshot runs only when the first one succeeded. NewHandlesSince compares
        // against before, and a failed second snapshot keeps its note.
        if (TrySnapshotHandles(4000, out after, out nb)) created = NewHandlesSince(before);
        else afterNote = nb;
      }
      var extra = new Dictionary<string, object>();
      if (created != null) { extra["created"] = created; extra["createdCount"] = created.Count; }
      else extra["createdNote"] = beforeNote ?? afterNote ?? "没能拍到命令前后的句柄差集";
      return CmdOutcome(drv, true, null, null, null, extra);
    }

    // ───────── entity_trim / entity_extend ─────────

    public object EntityTrim(JsonElement args)
    {
      List<string> handles = ParseNameArray(args, "handles");
      List<string> targets = ParseNameArray(args, "targets");
      // Trim takes its pick point from the precheck's out coordinates; RequirePoints then rejects
      // them before any selection or command happens.
      var early = PrecheckCommandTool("entity_trim", args, handles, true, out double px, out double py);
      if (early != null) return early;
      var ptErr = RequirePoints("entity_trim", px, py);
      if (ptErr != null) return ptErr;

      int gapMs = GetI(args, "gapMs", 250);
      int pollMs = GetI(args, "pollMs", 1500);
      int timeoutMs = GetI(args, "timeoutMs", 20000);

      // The cutting edges are what gets preselected; the targets list is read only to count it for
      // the result.
      string pickFail = TryPickFirst(handles, 4000);
      if (pickFail != null) return EditFail("selection_failed", pickFail, "确认切割边句柄有效，且 PICKFIRST=1");

      var drv = new CmdDriver(this, gapMs, pollMs);
      if (!drv.Start("_.TRIM"))
        return CmdOutcome(drv, false, "command_not_sent", "TRIM 没能发出：" + drv.LastPrompt, "先清空命令行再试");

      // The match list covers both the cutting-edge prompt and the object-to-trim prompt, so
      // either one ends the wait and the next test decides which was seen.
      var sel = drv.WaitAny(6000, "剪切边", "cutting edge", "全部选择", "<全部选择>", "要修剪", "按住 Shift", "Shift-select", "trim");
      if (sel == null) return CmdOutcome(drv, false, "unexpected_prompt", "TRIM 没有进入选择提示");
      // A cutting-edge or select-all prompt means TRIM ignored the implied selection, because an
      // accepted preselection goes straight to choosing objects to trim.
      if ((sel.IndexOf("剪切边", StringComparison.OrdinalIgnoreCase) >= 0 || sel.IndexOf("cutting edge", StringComparison.OrdinalIgnoreCase) >= 0 || sel.IndexOf("全部选择", StringComparison.OrdinalIgnoreCase) >= 0)
          && sel.IndexOf("要修剪", StringComparison.OrdinalIgnoreCase) < 0 && sel.IndexOf("to trim", StringComparison.OrdinalIgnoreCase) < 0)
        return CmdOutcome(drv, false, "preselection_ignored", "TRIM 仍在要求选切割边 —— 隐含选择没被接受（句柄失效 / PICKFIRST=0 / 实体在锁定图层）", "先 entity_select 确认句柄能选中；或改用 '_all' 之外的方式指定切割边");

      // The single point picks the object to trim; if TRIM asks again within 2500 ms, an empty
      // answer acts as Enter and closes the selection.
      drv.Send(Pt(px, py));
      if (drv.WaitAny(2500, "要修剪", "按住 Shift", "trim") != null) drv.Send("");

      if (!drv.WaitQuiescent(timeoutMs))
        return CmdOutcome(drv, false, "not_finished", "TRIM 没有结束，停在提示：" + drv.LastPrompt, "多半是点没落在任何图元上；用 entity_query 确认点位置");

      // MarkGeometryUnverified wraps the counts because the command reports nothing about what was
      // cut; handles.Count and targets.Count are only what was passed in.
      return CmdOutcome(drv, true, null, null, null,
        MarkGeometryUnverified(new Dictionary<string, object> { ["cuttingEdges"] = handles.Count, ["targets"] = targets.Count }));
    }

    public object EntityExtend(JsonElement args)
    {
      List<string> handles = ParseNameArray(args, "handles");
      List<string> targets = ParseNameArray(args, "targets");
      // This follows the same flow as trim. The preselected handles serve as boundaries, and the
      // precheck point picks the object to extend.
      var early = PrecheckCommandTool("entity_extend", args, handles, true, out double px, out double py);
      if (early != null) return early;
      var ptErr = RequirePoints("entity_extend", px, py);
      if (ptErr != null) return ptErr;

      int gapMs = GetI(args, "gapMs", 250);
      int pollMs = GetI(args, "pollMs", 1500);
      int timeoutMs = GetI(args, "timeoutMs", 20000);

      string pickFail = TryPickFirst(handles, 4000);
      if (pickFail != null) return EditFail("selection_failed", pickFail, "确认边界句柄有效，且 PICKFIRST=1");

      var drv = new CmdDriver(this, gapMs, pollMs);
      if (!drv.Start("_.EXTEND"))
        return CmdOutcome(drv, false, "command_not_sent", "EXTEND 没能发出：" + drv.LastPrompt, "先清空命令行再试");

      var sel = drv.WaitAny(6000, "边界的边", "boundary edges", "剪切边", "cutting edge", "全部选择", "要延伸", "按住 Shift", "Shift-select", "extend");
      if (sel == null) return CmdOutcome(drv, false, "unexpected_prompt", "EXTEND 没有进入选择提示");
      // The test matches the broad word for boundary in both languages and also the cutting-edge
      // and select-all prompts, so any edge-selection prompt counts as a preselection that was
      // ignored.
      if ((sel.IndexOf("边界", StringComparison.OrdinalIgnoreCase) >= 0 || sel.IndexOf("boundary", StringComparison.OrdinalIgnoreCase) >= 0
          || sel.IndexOf("剪切边", StringComparison.OrdinalIgnoreCase) >= 0 || sel.IndexOf("全部选择", StringComparison.OrdinalIgnoreCase) >= 0)
          && sel.IndexOf("要延伸", StringComparison.OrdinalIgnoreCase) < 0 && sel.IndexOf("to extend", StringComparison.OrdinalIgnoreCase) < 0)
        return CmdOutcome(drv, false, "preselection_ignored", "EXTEND 仍在要求选边界边 —— 隐含选择没被接受", "先 entity_select 确认句柄能选中；PICKFIRST 必须为 1");

      drv.Send(Pt(px, py));
      // An empty answer closes the repeating extend-object prompt when it appears; if it does not
      // appear within 2500 ms, the run goes on to the quiet-wait.
      if (drv.WaitAny(2500, "要延伸", "按住 Shift", "extend") != null) drv.Send("");

      if (!drv.WaitQuiescent(timeoutMs))
        return CmdOutcome(drv, false, "not_finished", "EXTEND 没有结束，停在提示：" + drv.LastPrompt, "点没落在可延伸的对象上，或该对象与边界没有交点");

      return CmdOutcome(drv, true, null, null, null,
        MarkGeometryUnverified(new Dictionary<string, object> { ["boundaries"] = handles.Count, ["targets"] = targets.Count }));
    }

    // ───────── entity_fillet / entity_chamfer ─────────

    public object EntityFillet(JsonElement args)
    {
      List<string> handles = ParseNameArray(args, "handles");
      string h1 = GetS(args, "h1", ""), h2 = GetS(args, "h2", "");
      // h1 and h2 are appended after the handles array when they are not blank, and this merged
      // list only appears in the result; the two points decide what gets filleted.
      if (!string.IsNullOrWhiteSpace(h1)) handles.Add(h1);
      if (!string.IsNullOrWhiteSpace(h2)) handles.Add(h2);
      // A null handle list and false are passed because fillet selects by point, and the
      // precheck's point outputs are discarded.
      var early = PrecheckCommandTool("entity_fillet", args, null, false, out double _, out double _);
      if (early != null) return early;

      double radius = GetD(args, "radius", double.NaN);
      double p1x = GetD(args, "p1x", double.NaN), p1y = GetD(args, "p1y", double.NaN);
      double p2x = GetD(args, "p2x", double.NaN), p2y = GetD(args, "p2y", double.NaN);
      var ptErr = RequirePoints("entity_fillet", radius, p1x, p1y, p2x, p2y);
      if (ptErr != null) return ptErr;
      // The sign check comes after RequirePoints, so a missing radius (NaN) is reported there
      // first; a radius of 0 is allowed.
      if (radius < 0) return EditFail("invalid_input", "radius 不能是负值", "0 = 直角连接（相当于延长相交）");

      int gapMs = GetI(args, "gapMs", 250);
      int pollMs = GetI(args, "pollMs", 1500);
      int timeoutMs = GetI(args, "timeoutMs", 20000);

      // FILLET 的选择由点决定（两个点各落在一条线上），PICKFIRST 清掉以免混淆。
      string pickFail = TryClearPickFirst(3000);
      if (pickFail != null) return EditFail("selection_failed", pickFail);

      var drv = new CmdDriver(this, gapMs, pollMs);
      if (!drv.Start("_.FILLET"))
        return CmdOutcome(drv, false, "command_not_sent", "FILLET 没能发出：" + drv.LastPrompt, "先清空命令行再试");
      if (drv.WaitAny(6000, "选择第一个对象", "Select first object") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "FILLET 没有进入「选择第一个对象」提示");

      // The radius option is entered first, and FILLET then returns to its first-object prompt,
      // which is why that prompt is awaited a second time before p1 is sent.
      drv.Send("_R");
      if (drv.WaitAny(6000, "圆角半径", "fillet radius") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "没等到「指定圆角半径」提示");
      drv.Send(radius.ToString("R", CultureInfo.InvariantCulture));

      if (drv.WaitAny(6000, "选择第一个对象", "Select first object") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "设完半径后没回到「选择第一个对象」提示");
      drv.Send(Pt(p1x, p1y));
      // If this prompt does not arrive, p1 most likely hit nothing, and the run stops before p2 is
      // sent.
      if (drv.WaitAny(6000, "选择第二个对象", "Select second object") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "没等到「选择第二个对象」提示 —— 第一个点可能没打在任何线上",
          "点必须落在目标线上（两条线不能平行，平行时 CAD 会改成半圆而不再问第二个对象）");
      drv.Send(Pt(p2x, p2y));

      if (!drv.WaitQuiescent(timeoutMs))
        return CmdOutcome(drv, false, "not_finished", "FILLET 没有结束，停在提示：" + drv.LastPrompt);

      return CmdOutcome(drv, true, null, null, null,
        MarkGeometryUnverified(new Dictionary<string, object> { ["radius"] = radius, ["handles"] = handles }));
    }

    public object EntityChamfer(JsonElement args)
    {
      string h1 = GetS(args, "h1", ""), h2 = GetS(args, "h2", "");
      List<string> handles = ParseNameArray(args, "handles");
      if (!string.IsNullOrWhiteSpace(h1)) handles.Add(h1);
      if (!string.IsNullOrWhiteSpace(h2)) handles.Add(h2);
      var early = PrecheckCommandTool("entity_chamfer", args, null, false, out double _, out double _);
      if (early != null) return early;

      // Both distances default to NaN, so either one missing is caught by RequirePoints together
      // with the four coordinates; zero passes the sign check below.
      double d1 = GetD(args, "d1", double.NaN), d2 = GetD(args, "d2", double.NaN);
      double p1x = GetD(args, "p1x", double.NaN), p1y = GetD(args, "p1y", double.NaN);
      double p2x = GetD(args, "p2x", double.NaN), p2y = GetD(args, "p2y", double.NaN);
      var ptErr = RequirePoints("entity_chamfer", d1, d2, p1x, p1y, p2x, p2y);
      if (ptErr != null) return ptErr;
      if (d1 < 0 || d2 < 0) return EditFail("invalid_input", "倒角距离不能是负值", "两个距离都为 0 表示只延长相交");

      int gapMs = GetI(args, "gapMs", 250);
      int pollMs = GetI(args, "pollMs", 1500);
      int timeoutMs = GetI(args, "timeoutMs", 20000);

      var pickFail = TryClearPickFirst(3000);
      if (pickFail != null) return EditFail("selection_failed", pickFail);

      var drv = new CmdDriver(this, gapMs, pollMs);
      if (!drv.Start("_.CHAMFER"))
        return CmdOutcome(drv, false, "command_not_sent", "CHAMFER 没能发出：" + drv.LastPrompt, "先清空命令行再试");
      // Each prompt wait accepts both the line and the object wordings, so either phrasing of the
      // chamfer prompts is matched.
      if (drv.WaitAny(6000, "选择第一条直线", "选择第一个对象", "Select first line", "Select first object") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "CHAMFER 没有进入「选择第一条直线」提示");

      // The distance option asks for the first and then the second distance, and CHAMFER then
      // returns to the first-line prompt, which is awaited again before p1.
      drv.Send("_D");
      if (drv.WaitAny(6000, "第一个倒角距离", "first chamfer distance") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "没等到「指定第一个倒角距离」提示");
      drv.Send(d1.ToString("R", CultureInfo.InvariantCulture));
      if (drv.WaitAny(6000, "第二个倒角距离", "second chamfer distance") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "没等到「指定第二个倒角距离」提示");
      drv.Send(d2.ToString("R", CultureInfo.InvariantCulture));

      if (drv.WaitAny(6000, "选择第一条直线", "选择第一个对象", "Select first line", "Select first object") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "设完距离后没回到「选择第一条直线」提示");
      drv.Send(Pt(p1x, p1y));
      if (drv.WaitAny(6000, "选择第二条直线", "选择第二个对象", "Select second line", "Select second object") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "没等到「选择第二条直线」提示 —— 第一个点可能没打在任何线上",
          "点必须落在目标线上，且两条线不能平行");
      drv.Send(Pt(p2x, p2y));

      if (!drv.WaitQuiescent(timeoutMs))
        return CmdOutcome(drv, false, "not_finished", "CHAMFER 没有结束，停在提示：" + drv.LastPrompt);

      return CmdOutcome(drv, true, null, null, null,
        MarkGeometryUnverified(new Dictionary<string, object> { ["d1"] = d1, ["d2"] = d2, ["handles"] = handles }));
    }

    // ───────── entity_join / entity_break ─────────

    public object EntityJoin(JsonElement args)
    {
      List<string> handles = ParseNameArray(args, "handles");
      var early = PrecheckCommandTool("entity_join", args, handles, true, out double _, out double _);
      if (early != null) return early;
      // The count is checked after the precheck, so an empty handle list gets the precheck's
      // answer, while a single handle gets this message.
      if (handles.Count < 2) return EditFail("invalid_input", "JOIN 至少需要 2 个句柄", "把要合并的对象句柄都放进 handles");

      int gapMs = GetI(args, "gapMs", 250);
      int pollMs = GetI(args, "pollMs", 1500);
      int timeoutMs = GetI(args, "timeoutMs", 20000);

      string pickFail = TryPickFirst(handles, 4000);
      if (pickFail != null) return EditFail("selection_failed", pickFail, "确认句柄有效，且 PICKFIRST=1");

      var drv = new CmdDriver(this, gapMs, pollMs);
      if (!drv.Start("_.JOIN"))
        return CmdOutcome(drv, false, "command_not_sent", "JOIN 没能发出：" + drv.LastPrompt, "先清空命令行再试");

      // The shorter 4000 ms wait may return null; a null result does not end the run, which moves
      // straight on to the quiet-wait with no Enter sent.
      var sel = drv.WaitAny(4000, "选择源对象", "Select source", "要合并到源", "objects to join", "闭合", "Close");
      if (sel != null)
      {
        // A source-object prompt means JOIN asked for its own selection instead of using the
        // preselected handles.
        if (sel.IndexOf("源对象", StringComparison.OrdinalIgnoreCase) >= 0 || sel.IndexOf("Select source", StringComparison.OrdinalIgnoreCase) >= 0)
          return CmdOutcome(drv, false, "preselection_ignored", "JOIN 仍在要求选源对象 —— 隐含选择没被接受", "确认句柄有效、PICKFIRST=1；JOIN 不支持跨空间合并");
      }
      // 已经在问后续提示（闭合 / 要合并）说明选择已被接受 —— 回车收尾
      if (sel != null) drv.Send("");

      if (!drv.WaitQuiescent(timeoutMs))
        return CmdOutcome(drv, false, "not_finished", "JOIN 没有结束，停在提示：" + drv.LastPrompt, "可能选中了不同类型/端点不重合的对象，CAD 仍在等合法的选择");

      // requested records how many handles were passed in; how many objects were actually merged
      // is not checked.
      return CmdOutcome(drv, true, null, null, null,
        MarkGeometryUnverified(new Dictionary<string, object> { ["requested"] = handles.Count }));
    }

    public object EntityBreak(JsonElement args)
    {
      string handle = GetS(args, "handle", "");
      // The handle is read but not passed to the precheck, which is called without handles, so the
      // object under p1 is what gets broken.
      var early = PrecheckCommandTool("entity_break", args, null, false, out double _, out double _);
      if (early != null) return early;

      double p1x = GetD(args, "p1x", double.NaN), p1y = GetD(args, "p1y", double.NaN);
      double p2x = GetD(args, "p2x", double.NaN), p2y = GetD(args, "p2y", double.NaN);
      var ptErr = RequirePoints("entity_break", p1x, p1y, p2x, p2y);
      if (ptErr != null) return ptErr;
      // Both axes must fall within GeomTolAng for the points to count as the same point; (10,0)
      // and (10,5) pass because y differs by 5.
      if (Math.Abs(p1x - p2x) < GeomTolAng && Math.Abs(p1y - p2y) < GeomTolAng)
        return EditFail("invalid_input", "两个打断点重合 —— 那样只会把对象切成两段而看不到缺口", "两点之间要留实际长度");

      int gapMs = GetI(args, "gapMs", 250);
      int pollMs = GetI(args, "pollMs", 1500);
      int timeoutMs = GetI(args, "timeoutMs", 20000);

      // The selection is cleared so that BREAK takes its object from the p1 pick, not from a
      // leftover implied selection.
      string pickFail = TryClearPickFirst(3000);
      if (pickFail != null) return EditFail("selection_failed", pickFail);

      var drv = new CmdDriver(this, gapMs, pollMs);
      if (!drv.Start("_.BREAK"))
        return CmdOutcome(drv, false, "command_not_sent", "BREAK 没能发出：" + drv.LastPrompt, "先清空命令行再试");
      if (drv.WaitAny(6000, "选择对象", "Select object") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "BREAK 没有进入「选择对象」提示");

      drv.Send(Pt(p1x, p1y));
      // 第一个点落在哪个实体上由 CAD 自己选；handle 只原样写进结果。
      if (drv.WaitAny(6000, "第二个打断点", "second break point", "第一点", "First point") == null)
        return CmdOutcome(drv, false, "unexpected_prompt", "没等到「指定第二个打断点」提示 —— 第一个点没有打在任何图元上",
          "p1 必须精确落在要打断的对象上；handle 只用于校验，实际选中由点决定");
      drv.Send(Pt(p2x, p2y));

      if (!drv.WaitQuiescent(timeoutMs))
        return CmdOutcome(drv, false, "not_finished", "BREAK 没有结束，停在提示：" + drv.LastPrompt);

      // The result echoes the handle and both points as given, marked unverified, since the size
      // of the gap is never measured.
      return CmdOutcome(drv, true, null, null, null,
        MarkGeometryUnverified(new Dictionary<string, object>
        {
          ["handle"] = handle,
          ["p1"] = new double[] { p1x, p1y },
          ["p2"] = new double[] { p2x, p2y }
        }));
    }

    // ───────── block_create ─────────

    /// <summary>
    /// 按 name 以 <paramref name="mode"/> 打开一个用户块定义；不是用户块就返回 null，
    /// 并在 <paramref name="failure"/> 里给出原因。
    ///
    /// 三类块一律拒绝，且理由各不相同：
    ///   · 布局块（模型/图纸空间）—— 那是图形的空间本身，不是块定义
    ///   · 匿名块（*U/*D 开头）—— 由 CAD 自己管理，按名字处理没有意义
    ///   · 外部参照块 —— 内容归外部文件管，本地改了也会在下次重载时被覆盖
    /// </summary>
    private BlockTableRecord OpenUserBlock(Transaction tr, BlockTable bt, string name, OpenMode mode, out Dictionary<string, object> failure)
    {
      // failure is reset first, so on a non-null return the caller always sees null failure.
      failure = null;
      if (string.IsNullOrWhiteSpace(name)) { failure = EditFail("invalid_input", "缺少 name", null); return null; }
      // The name check runs before GetObject, so a missing name returns not_found without indexing
      // the table.
      if (!bt.Has(name)) { failure = EditFail("not_found", "没有这个块定义：" + name, "先用 block_list 看现有块名"); return null; }

      // The record is opened in the requested mode before the type checks, so a layout, anonymous
      // or external-reference record has already been opened in this transaction when it is
      // rejected.
      BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[name], mode);
      if (btr.IsLayout) { failure = EditFail("invalid_target", "这是布局块（模型/图纸空间），不能当普通块处理", null); return null; }
      if (btr.IsAnonymous) { failure = EditFail("invalid_target", "这是匿名块（*U/*D 开头），由 CAD 管理，不能按名字处理", null); return null; }
      if (btr.IsFromExternalReference) { failure = EditFail("invalid_target", "这是外部参照块，内容归外部文件管，改它会被下次重载覆盖", null); return null; }
      return btr;
    }
  }
}
