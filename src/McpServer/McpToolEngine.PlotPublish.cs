/*
 * Runs interactive CAD commands from a worker thread by polling the LASTPROMPT and CMDNAMES system
 * variables and answering each new prompt with the first matching PlotPromptRule; PlotLayout and
 * PlotPublish use this loop for -PLOT and -PUBLISH. PlotLayout judges success by comparing the
 * output file's existence, size and write time before and after the run, and can instead send a
 * fixed-interval line script. PlotPublish gathers CSV logs written next to the DSD file since the
 * call started. PlotStyleList gathers CTB and STB table names from PlotConfigManager, falling back
 * to PlotSettingsValidator. PlotStyleSetCurrent resolves a requested name against the validator's
 * list, writes it to a layout inside a transaction and reads it back to confirm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        /// <summary>向命令投送按键，按 prompt → answer 驱动多步提示，直到命令回到命令行。</summary>
        /// <remarks>为什么不能按个数硬灌答案：<c>-PLOT</c> 的后几问在耗时初始化之后才问，
        /// 盲灌会把答案丢进空队列，命令停在深处。
        /// 这里改为看到哪句提示就答哪句——队列不会空等，也不依赖命令的实际顺序。</remarks>
        private bool PlotDriveCommand(
            string commandLine,
            List<PlotPromptRule> rules,
            int timeoutMs,
            int stallMs,
            out List<object> trace,
            out string lastPrompt,
            out string abort
        ) {
            // All three out values are set first, so every early return leaves trace empty,
            // lastPrompt empty and abort null unless an error message is assigned.
            trace = new List<object>();
            lastPrompt = "";
            abort = null;

            // Commands go to the active document only; with no document open the method returns
            // false before anything is sent.
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) {
                abort = "没有打开的图纸";
                return false;
            }

            var bare = commandLine.Trim();
            // The prefixes are tried in this order, so "_." is removed whole before "_" or "."
            // could strip a single character; for "_.-PLOT" the first prefix matches and leaves
            // "-PLOT".
            foreach (var prefix in new[] { "_.", "_", "." }) {
                if (bare.StartsWith(prefix, StringComparison.Ordinal)) bare = bare.Substring(prefix.Length);
            }
            // Keeps only the first word and drops leading dashes, so "-PLOT" becomes "PLOT", the
            // form looked for in CMDNAMES.
            bare = bare.Split(' ')[0].TrimStart('-');
            // A line that reduces to nothing, such as "-" or "_.", is rejected because an empty
            // string would match any CMDNAMES value in the IndexOf test below.
            if (bare.Length == 0) {
                abort = "命令名为空";
                return false;
            }

            // 先发命令本身；起跳等待只认 CMDNAMES
            try {
                // SendStringToExecute queues the text rather than running it before returning, so
                // the rest of the method only watches system variables to follow the command's
                // progress.
                document.SendStringToExecute(commandLine + "\n", true, false, false);
            } catch (Exception ex) {
                abort = "发送命令失败：" + ex.Message;
                return false;
            }

            // started records that CMDNAMES has shown the command at least once; lastAnswered is
            // the prompt text last replied to; prevPrompt and lastChange track when the prompt
            // last changed, in milliseconds on this timer, for the stall check.
            var timer = Stopwatch.StartNew();
            var started = false;
            string lastAnswered = null;
            var prevPrompt = "";
            long lastChange = 0;

            while (timer.ElapsedMilliseconds < timeoutMs) {
                // The calling thread blocks for 250 ms between polls for the whole run.
                Thread.Sleep(250);

                var prompt = "";
                var cmdNames = "";
                // A failed read of either variable is swallowed and leaves an empty string for
                // this pass.
                try { prompt = ((Application.GetSystemVariable("LASTPROMPT") as string) ?? "").Trim(); } catch { }
                try { cmdNames = ((Application.GetSystemVariable("CMDNAMES") as string) ?? "").Trim(); } catch { }
                lastPrompt = prompt;

                // Success is detected as a transition: the command must first show up in CMDNAMES
                // and then disappear. Example: polls reading "PLOT", "PLOT", then "" return true
                // on the third pass. The test is a case-insensitive substring match, so a longer
                // command name that contains the bare name also counts.
                if (cmdNames.IndexOf(bare, StringComparison.OrdinalIgnoreCase) >= 0) {
                    started = true; // 命令确实在跑了
                } else if (started) {
                    return true; // 命令跑过了、现在返回到命令行（CMDNAMES 已经清空）
                } else if (timer.ElapsedMilliseconds > 8000) {
                    abort = "命令没有真正启动（CMDNAMES 里一直看不到 " + bare + "）";
                    return false;
                }

                // lastChange moves only when the text differs from the previous poll, so an
                // unchanging prompt ages toward stallMs.
                if (prompt != prevPrompt) {
                    prevPrompt = prompt;
                    lastChange = timer.ElapsedMilliseconds;
                }

                // A prompt containing a not-found or invalid message in either language aborts at
                // once; PlotLayout later searches abort for the Chinese not-found text to classify
                // the failure as invalid_input.
                if (prompt.IndexOf("未找到", StringComparison.Ordinal) >= 0
                    || prompt.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                    || prompt.IndexOf("无效", StringComparison.Ordinal) >= 0
                    || prompt.IndexOf("Invalid", StringComparison.OrdinalIgnoreCase) >= 0) {
                    abort = "命令拒收了上一行输入：" + prompt;
                    return false;
                }

                // 同一句提示不重答（防止重复回车把命令走到别处）
                if (prompt.Length > 0 && prompt != lastAnswered) {
                    // Rules are tried in list order and only the first match answers, so an
                    // earlier rule wins when a prompt contains keys of several. An empty answer
                    // still sends a newline, which takes the prompt's default.
                    foreach (var rule in rules) {
                        if (!rule.Matches(prompt)) continue;

                        // A null answer becomes an empty string, that is, a bare Enter.
                        var answer = rule.AnswerFor(prompt) ?? "";
                        try {
                            document.SendStringToExecute(answer + "\n", true, false, false);
                        } catch (Exception ex) {
                            abort = "回答案时失败（" + rule.Why + "）：" + ex.Message;
                            return false;
                        }
                        // Remembering the text keeps later polls from answering the same prompt
                        // while the command is still working on the reply; the same text is
                        // answered again only after a different prompt has been answered in
                        // between.
                        lastAnswered = prompt;
                        // Each reply is logged with prompt, answer and the rule's Why text;
                        // callers return this list as tracedPrompts.
                        trace.Add(new { prompt, answer, why = rule.Why });
                        break;
                    }
                }

                // 卡死检测：同一句提示停留过久 = 没有后续规则可答
                if (timer.ElapsedMilliseconds - lastChange > stallMs) {
                    // Example: with stallMs 45000, a prompt first seen at 10000 ms that is still
                    // showing after 55000 ms aborts here with that prompt. Because lastChange
                    // starts at 0, a prompt that stays empty from the start also stalls out after
                    // stallMs.
                    abort = "提示长时间没有推进，卡在：" + (prompt.Length == 0 ? "(空)" : prompt);
                    return false;
                }
            }

            // Reached only when timeoutMs runs out without the command leaving CMDNAMES and
            // without any other abort.
            abort = "在 " + timeoutMs + "ms 内没有回到命令行（最后提示：" + (lastPrompt.Length == 0 ? "(空)" : lastPrompt) + "）";
            return false;
        }


        // ---------------------------------------------------------------- 打印/DSD

        /// <summary>出图：按提示规则驱动 -PLOT；lines 有内容时改走按行序列（逃生阀）。</summary>
        /// <remarks>没有传 lines 数组时默认不执行。</remarks>
        public object PlotLayout(JsonElement args) {
            JsonElement linesProp;
            // Without a lines array the call returns unsupported and sends nothing. An empty array
            // passes this check and falls through to the prompt-driven rules below; a non-empty
            // one goes to the line script.
            if (!args.TryGetProperty("lines", out linesProp) || linesProp.ValueKind != JsonValueKind.Array) {
                return PlotFail("unsupported",
                    "-PLOT 的提示在本环境不可观测（LASTPROMPT 不更新），默认不执行",
                    "传 lines 走逃生阀；或手工出图。这条已记为已知缺口，不是参数问题");
            }

            // GetS may return null, so both values are coalesced before trimming; an empty layout
            // name means the layout prompt is answered with Enter.
            var path = (GetS(args, "path", "") ?? "").Trim();
            var layoutName = (GetS(args, "layout", "") ?? "").Trim();
            if (string.IsNullOrEmpty(path)) {
                return PlotFail("invalid_input",
                    "缺少 path（输出文件名，例如 D:\\out\\A3.pdf）",
                    "路径含中文/空格没问题，但必须是绝对路径");
            }

            string full;
            // GetFullPath resolves a relative path against the process's current directory; a
            // malformed path becomes an invalid_input result instead of an exception.
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) { return PlotFail("invalid_input", "path 不合法：" + ex.Message); }

            var directory = Path.GetDirectoryName(full);
            // The output directory must already exist; nothing here creates it.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) {
                return PlotFail("not_found", "输出目录不存在：" + directory,
                    "先建目录；这里不会替你创建（避免写错路径后到处留空文件夹）");
            }

            // Taken from the caller's original string rather than full, so the result can report
            // that a relative path was expanded.
            var relative = !Path.IsPathRooted(path);

            // lines：每项是一行输入；用 String.Empty 表示对话框上直接回车（保持默认）
            var timeout = GetI(args, "timeoutMs", 120000);
            var stallMs = GetI(args, "stallMs", 45000);
            var gapMs = GetI(args, "gapMs", 600);
            var lines = new List<string>();
            JsonElement arr;
            // Non-string items are added as their JSON text, so the number 1 becomes "1".
            if (args.TryGetProperty("lines", out arr) && arr.ValueKind == JsonValueKind.Array) {
                foreach (var item in arr.EnumerateArray())
                    lines.Add(item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString());
            }

            // Any non-empty lines list switches to the fixed-interval script and skips the rule
            // table entirely.
            if (lines.Count > 0) {
                return PlotLayoutByScript(full, layoutName, relative, lines, timeout, gapMs);
            }

            // 规则表：看到含关键词的提示就按规则作答
            var rules = new List<PlotPromptRule> {
                new PlotPromptRule {
                    // Each rule carries a Chinese and an English key so the same table serves
                    // prompts in either language; most answers are empty, accepting the prompt's
                    // default.
                    Keys = new[] { "详细打印配置", "detailed plot configuration" },
                    Answer = "",
                    Why = "详细打印配置 -> 回车(=否)"
                },
                new PlotPromptRule {
                    Keys = new[] { "页面设置名", "page setup name" },
                    Answer = "",
                    Why = "页面设置名 -> 回车(=不命名)"
                },
                new PlotPromptRule {
                    Keys = new[] { "输入输出设备", "output device" },
                    Resolve = PlotPromptDefault,
                    Why = "设备 -> 回提示里的默认设备名"
                },
                new PlotPromptRule {
                    Keys = new[] { "图纸尺寸", "paper size" },
                    Answer = "",
                    Why = "纸张 -> 回车(=保持)"
                },
                new PlotPromptRule {
                    Keys = new[] { "图纸单位", "paper units" },
                    Answer = "",
                    Why = "单位 -> 回车(=保持)"
                },
                new PlotPromptRule {
                    Keys = new[] { "图形方向", "drawing orientation" },
                    Answer = "",
                    Why = "方向 -> 回车(=保持)"
                },
                new PlotPromptRule {
                    Keys = new[] { "反向打印", "upside down" },
                    Answer = "",
                    Why = "上下反向 -> 回车(=否)"
                },
                new PlotPromptRule {
                    Keys = new[] { "打印区域", "plot area" },
                    Answer = "",
                    Why = "范围 -> 回车(=布局)"
                },
                new PlotPromptRule {
                    Keys = new[] { "打印比例", "plot scale" },
                    Answer = "",
                    Why = "比例 -> 回车(=保持)"
                },
                new PlotPromptRule {
                    Keys = new[] { "打印偏移", "plot offset" },
                    Answer = "",
                    Why = "偏移 -> 回车(=保持)"
                },
                new PlotPromptRule {
                    Keys = new[] { "打印样式表", "plot style table" },
                    Answer = "",
                    Why = "样式表 -> 回车(=保持)"
                },
                new PlotPromptRule {
                    Keys = new[] { "打印线宽", "plot with lineweights" },
                    Answer = "",
                    Why = "线宽 -> 回车(=保持)"
                },
                new PlotPromptRule {
                    Keys = new[] { "缩放线宽", "scale lineweights" },
                    Answer = "",
                    Why = "缩放线宽 -> 回车"
                },
                new PlotPromptRule {
                    Keys = new[] { "着色打印", "shade plot" },
                    Answer = "",
                    Why = "着色 -> 回车(=按显示)"
                },
                new PlotPromptRule {
                    Keys = new[] { "打印图纸空间", "paper space first" },
                    Answer = "",
                    Why = "图纸空间优先 -> 回车(=否)"
                },
                new PlotPromptRule {
                    Keys = new[] { "隐藏图纸空间", "hide paperspace" },
                    Answer = "",
                    Why = "隐藏图纸空间 -> 回车(=是)"
                },
                // 下面几条是出文件必经路径（写文件／文件名／保存页面设置／继续出图）
                new PlotPromptRule {
                    Keys = new[] { "写入文件", "plot to file" },
                    Answer = "_Y",
                    Why = "打印到文件 -> Y"
                },
                new PlotPromptRule {
                    Keys = new[] { "输入文件名", "file name" },
                    Answer = full,
                    Why = "文件名 -> " + full
                },
                new PlotPromptRule {
                    Keys = new[] { "保存修改到页面设置", "save changes to page setup" },
                    Answer = "",
                    Why = "保存页面设置 -> 回车(=否，别偷偷改布局)"
                },
                new PlotPromptRule {
                    Keys = new[] { "继续打印", "proceed with plot" },
                    Answer = "_Y",
                    Why = "继续 -> Y"
                }
            };

            // Snapshot of the output file before the run; the comparison with the state afterward,
            // not PlotDriveCommand's return value, decides success.
            var before = PlotFileState(full);
            List<object> trace;
            string lastPrompt;
            string abort;

            // 布局名：默认值已是要的布局就回车，否则回布局名
            rules.Insert(0, new PlotPromptRule {
                Keys = new[] { "布局名", "layout name" },
                Why = string.IsNullOrEmpty(layoutName)
                    ? "布局 -> 回车(=当前布局)"
                    : "布局 -> 默认值就是要的布局就回车，否则回 " + layoutName,
                Resolve = prompt => {
                    // This rule is inserted at index 0 so it is tried before all others. With no
                    // layout requested, Enter keeps the current one; otherwise the default read
                    // from the prompt is compared case-insensitively. Example: for a requested
                    // "A3", a default of "a3" gives Enter and a default of "A1" sends "A3".
                    if (string.IsNullOrEmpty(layoutName)) return "";
                    var def = PlotPromptDefault(prompt);
                    if (!string.IsNullOrEmpty(def) && string.Equals(def, layoutName, StringComparison.OrdinalIgnoreCase)) return "";
                    return layoutName;
                }
            });

            bool ok;
            try {
                // Blocks for up to timeout ms while polling; an exception from the loop becomes an
                // engine failure carrying its message.
                ok = PlotDriveCommand("_.-PLOT", rules, timeout, stallMs, out trace, out lastPrompt, out abort);
            } catch (Exception ex) {
                return PlotFail("engine", "驱动 -PLOT 时异常：" + ex.Message,
                    "本工具必须在非主线程执行（McpHttpServer 的豁免清单里要加 plot_layout）");
            }

            var after = PlotFileState(full);
            // The file counts as written if it exists now and either did not exist before or its
            // size or UTC write time changed. Example: an existing 120000-byte file rewritten at
            // the same size but with a new timestamp still counts.
            var wrote = after.Exists && (!before.Exists || before.Size != after.Size || before.WriteUtc != after.WriteUtc);

            var data = new Dictionary<string, object> {
                { "path", full },
                { "bytes", after.Exists ? after.Size : 0L },
                { "layout", layoutName },
                { "mode", "prompt-driven" },
                { "tracedPrompts", trace },
                { "lastPrompt", lastPrompt },
                { "pathWasRelative", relative }
            };

            // A zero-byte file fails even if it changed. Abort text containing the Chinese
            // not-found marker gives invalid_input, anything else engine; with no abort text the
            // message tells an unchanged file from a missing one.
            if (!wrote || after.Size == 0) {
                data["ok"] = false;
                data["kind"] = abort != null && abort.IndexOf("未找到", StringComparison.Ordinal) >= 0
                    ? "invalid_input" : "engine";
                data["message"] = !string.IsNullOrEmpty(abort) ? abort : (after.Exists
                    ? "输出文件存在但没更新（bytes 与调用前一样），多半是命令没真正执行"
                    : "没有生成输出文件（bytes=0）");
                data["hint"] = "tracedPrompts 里逐条记录了「提示→回答」，看一眼卡在哪一问；布局名被拒（未找到）时先 layout_edit set_current 把该布局激活再试；设备不是打印到文件型（真绘图仪）时本来就不会产生文件";
                return data;
            }

            data["ok"] = true;
            // A written file outweighs the loop's outcome: if the loop aborted, for example on a
            // stall after the file was produced, the result is still ok with the abort text as a
            // warning.
            if (!ok) data["warn"] = "文件已生成，但驱动循环没有干净收尾：" + abort + "（以 bytes 为准）";
            data["hint"] = "要核对纸型和比例，把这张图/PDF 和 layout_page_setup_get 的 media/scale 对一遍";
            return data;
        }

        /// <summary>按行序列发 -PLOT（逃生阀）：不看提示，按固定间隔逐行送出 lines。</summary>
        private object PlotLayoutByScript(string full, string layoutName, bool relative, List<string> lines, int timeoutMs, int gapMs) {
            // The same before and after file comparison as the prompt-driven path decides success
            // here; the script's own result only supplies the failure reason.
            var before = PlotFileState(full);
            object result;
            try {
                // lines, timeoutMs and gapMs go through PlotScriptPayload to CommandScript; the
                // returned object is read only through the PlotBag helpers.
                result = CommandScript(PlotScriptPayload(lines, timeoutMs, gapMs));
            } catch (Exception ex) {
                return PlotFail("engine", "发送 -PLOT 失败：" + ex.Message,
                    "本工具必须在非主线程执行（McpHttpServer 的豁免清单里要加 plot_layout）");
            }

            var after = PlotFileState(full);
            var wrote = after.Exists && (!before.Exists || before.Size != after.Size || before.WriteUtc != after.WriteUtc);

            // The mode and the fixed warning mark this result as blind, so callers can tell it
            // apart from a prompt-driven one.
            var data = new Dictionary<string, object> {
                { "path", full },
                { "bytes", after.Exists ? after.Size : 0L },
                { "layout", layoutName },
                { "mode", "script(blind)" },
                { "lines", lines },
                { "pathWasRelative", relative },
                { "script", PlotBagValue(result, "data") },
                { "warn", "blind 模式按固定 gapMs 灌答案，-PLOT 初始化慢时答案会丢（实测）；除非这组序列是你真机验证过的，否则去掉 lines 用默认的逐段驱动" }
            };

            if (!wrote || after.Size == 0) {
                data["ok"] = false;
                data["kind"] = "engine";
                // When the script reports ok yet no file changed, the reason says the command
                // finished without output; otherwise the script's error text is used, or a generic
                // not-completed text when it has none.
                var reason = PlotBagBool(result, "ok")
                    ? "命令跑完了但没出图"
                    : (PlotBagStr(result, "error") ?? "命令未完成");
                data["message"] = (after.Exists ? "输出文件没有更新" : "没有生成输出文件（bytes=0）") + "；" + reason;
                data["hint"] = "去掉 lines 参数，让工具逐段看提示再回答";
                return data;
            }

            data["ok"] = true;
            return data;
        }


        // ---------------------------------------------------------------- -PUBLISH

        /// <summary>发 -PUBLISH，按 dsd 文件发布。</summary>
        /// <remarks>看到哪句提示按规则作答（<see cref="PlotDriveCommand"/>）；不依赖行序。</remarks>
        public object PlotPublish(JsonElement args) {
            // The DSD path must name an existing file with a .dsd extension, compared
            // case-insensitively; each of these failures returns before any command is sent.
            var dsd = (GetS(args, "dsd", "") ?? "").Trim();
            if (string.IsNullOrEmpty(dsd)) {
                return PlotFail("invalid_input",
                    "缺少 dsd（已存在的 .dsd 文件路径）",
                    "DSD 需要预先在图纸集/发布对话框里建好；本轮不做 DSD 生成");
            }

            string full;
            try { full = Path.GetFullPath(dsd); }
            catch (Exception ex) { return PlotFail("invalid_input", "dsd 不合法：" + ex.Message); }

            if (!string.Equals(Path.GetExtension(full), ".dsd", StringComparison.OrdinalIgnoreCase)) {
                return PlotFail("invalid_input", "不是 .dsd 文件：" + Path.GetFileName(full),
                    "DSD 需要预先在图纸集/发布对话框里建好；本轮不做 DSD 生成");
            }
            if (!File.Exists(full)) {
                return PlotFail("not_found", "文件不存在：" + full,
                    "DSD 需要预先在图纸集/发布对话框里建好；本轮不做 DSD 生成");
            }

            // Publishing gets longer defaults than plotting: 240000 ms overall and 60000 ms
            // without a prompt change.
            var timeout = GetI(args, "timeoutMs", 240000);
            var stallMs = GetI(args, "stallMs", 60000);

            var rules = new List<PlotPromptRule> {
                new PlotPromptRule {
                    // Order matters because only the first matching rule answers; the option and
                    // DSD-file rules come before the short proceed and save-changes keys.
                    Keys = new[] { "输入选项", "enter an option" },
                    Answer = "_D",
                    Why = "选项 -> Dsd"
                },
                new PlotPromptRule {
                    Keys = new[] { "dsd 文件", "dsd file", "name of dsd" },
                    Answer = full,
                    Why = "DSD 路径 -> " + full
                },
                new PlotPromptRule {
                    Keys = new[] { "图纸名", "sheet name", "enter sheet" },
                    Answer = "",
                    Why = "图纸 -> 回车(=dsd 里全部)"
                },
                new PlotPromptRule {
                    Keys = new[] { "后台", "background" },
                    Answer = "",
                    Why = "后台 -> 回车(=默认)"
                },
                new PlotPromptRule {
                    Keys = new[] { "继续", "proceed" },
                    Answer = "_Y",
                    Why = "继续 -> Y"
                },
                new PlotPromptRule {
                    Keys = new[] { "保存修改", "save changes" },
                    Answer = "",
                    Why = "保存 -> 回车(=否)"
                }
            };

            // Start time in UTC, used below to pick the log files written during this run.
            var since = DateTime.UtcNow;
            List<object> trace;
            string lastPrompt;
            string abort;

            bool ok;
            try {
                // A true result only means -PUBLISH left CMDNAMES.
                ok = PlotDriveCommand("_.-PUBLISH", rules, timeout, stallMs, out trace, out lastPrompt, out abort);
            } catch (Exception ex) {
                return PlotFail("engine", "驱动 -PUBLISH 时异常：" + ex.Message,
                    "本工具必须在非主线程执行（McpHttpServer 的豁免清单里要加 plot_publish）");
            }

            // 收集 dsd 同目录下本次发布期间写出的 csv 日志
            var logs = new List<string>();
            try {
                var dsdDir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dsdDir) && Directory.Exists(dsdDir)) {
                    // Any CSV in the DSD's folder whose UTC write time is at most 2 seconds before
                    // the start counts as this run's log: if the call started at t, a file written
                    // at t minus 1 s is included and one at t minus 3 s is not. Errors while
                    // listing are ignored and keep what was collected so far.
                    foreach (var file in Directory.GetFiles(dsdDir, "*.csv")) {
                        if (File.GetLastWriteTimeUtc(file) >= since.AddSeconds(-2)) logs.Add(file);
                    }
                }
            } catch { }

            var data = new Dictionary<string, object> {
                { "dsd", full },
                { "mode", "prompt-driven" },
                { "tracedPrompts", trace },
                { "lastPrompt", lastPrompt },
                { "logFiles", logs }
            };

            // Only a failed drive loop marks publishing as failed; there is no output-file check
            // here, so success rests on the command returning to the command line.
            if (!ok) {
                data["ok"] = false;
                data["kind"] = "engine";
                data["message"] = abort ?? "发布命令没有跑完";
                data["hint"] = "看 tracedPrompts 定位卡在哪一问；发布是异步的，命令回到命令行不等于图纸已经打完，最终以 logFiles 里的 csv 为准";
                return data;
            }

            data["ok"] = true;
            data["hint"] = logs.Count > 0
                ? "发布已在后台跑；logFiles 里是本次的日志，逐张核对结果"
                : "发布已在后台跑；还没看到本次的 csv 日志 —— 发布未结束或日志被写到别处（发布对话框里可配置日志路径）";
            return data;
        }


        // ---------------------------------------------------------------- 打印样式表

        public object PlotStyleList(JsonElement args) {
            // Reads names and the current layout's table only; the layout is opened for read and
            // nothing is committed.
            return RunInDoc(() => {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null) return PlotFail("no_document", "没有打开的图纸");

                var items = new List<object>();
                var all = new List<string>();
                var source = "PlotSettingsValidator";
                var ctbNames = new List<string>();
                var stbNames = new List<string>();

                // 先取 PlotConfigManager 的 ctb/stb 列表；都为空时回落到 PlotSettingsValidator
                try {
                    // PlotConfigManager's lists are preferred and sorted into ctb or stb by the
                    // property that returned them; source records which API supplied the names,
                    // and an exception here leads to the fallback.
                    foreach (var name in Autodesk.AutoCAD.PlottingServices.PlotConfigManager.ColorDependentPlotStyles) ctbNames.Add(name);
                    foreach (var name in Autodesk.AutoCAD.PlottingServices.PlotConfigManager.NamedPlotStyles) stbNames.Add(name);
                    if (ctbNames.Count > 0 || stbNames.Count > 0) source = "PlotConfigManager";
                } catch { }

                if (ctbNames.Count == 0 && stbNames.Count == 0) {
                    try {
                        // The fallback sorts the validator's names by lowercased extension:
                        // "x.CTB" counts as ctb, "x.stb" as stb, and a name with any other
                        // extension or none is filed as ctb. A failure here ends the call with an
                        // engine result.
                        foreach (var name in PlotStyleSheetNames(PlotSettingsValidator.Current)) {
                            var ext = (Path.GetExtension(name) ?? "").TrimStart('.').ToLowerInvariant();
                            if (ext == "ctb") {
                                ctbNames.Add(name);
                            } else if (ext == "stb") {
                                stbNames.Add(name);
                            } else {
                                ctbNames.Add(name);
                            }
                        }
                    } catch (Exception ex) {
                        return PlotFail("engine", "取打印样式表列表失败：" + ex.Message,
                            "打印子系统可能还没初始化；打开一次 PLOT 对话框再试");
                    }
                }

                // All ctb names come before all stb names in both names and items, each group in
                // source order; duplicates are kept.
                foreach (var name in ctbNames) {
                    all.Add(name);
                    items.Add(new { name, type = "ctb" });
                }
                foreach (var name in stbNames) {
                    all.Add(name);
                    items.Add(new { name, type = "stb" });
                }

                var current = "";
                var layoutName = "";
                try {
                    using (var transaction = document.Database.TransactionManager.StartTransaction()) {
                        string message;
                        ObjectId layoutId;
                        // An empty layout name is passed to PlotOpenLayout; any failure in this
                        // block leaves currentStyleSheet and currentLayout empty without failing
                        // the call.
                        var layout = PlotOpenLayout(transaction, "", OpenMode.ForRead, out message, out layoutId);
                        if (layout != null) {
                            layoutName = layout.LayoutName;
                            current = PlotSafeStr(() => layout.CurrentStyleSheet);
                        }
                    }
                } catch { }

                return new {
                    ok = true,
                    source,
                    count = items.Count,
                    names = all,
                    items,
                    currentStyleSheet = current,
                    currentLayout = layoutName,
                    note = "STB 只能在命名打印样式（named plot style）模式的图纸里用；CTB 模式的图纸设 .stb 会被 CAD 拒绝"
                };
            });
        }


        /// <summary>设置布局当前打印样式表。</summary>
        /// <remarks>先在可用列表里解析名字，经 <c>SetCurrentStyleSheet</c> 写入后读回核对。</remarks>
        public object PlotStyleSetCurrent(JsonElement args) {
            // The name is checked before entering the document context, so a missing styleSheet
            // fails without touching the drawing; layoutParam is passed on as given, possibly
            // empty.
            var wanted = (GetS(args, "styleSheet", "") ?? "").Trim();
            var layoutParam = GetS(args, "layout", "");
            if (string.IsNullOrEmpty(wanted)) {
                return PlotFail("invalid_input", "缺少 styleSheet", "先 plot_style_list 拿可用列表");
            }

            return RunInDoc(() => {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null) return PlotFail("no_document", "没有打开的图纸");

                using (var transaction = document.Database.TransactionManager.StartTransaction()) {
                    string message;
                    ObjectId layoutId;
                    // Opened for write because SetCurrentStyleSheet changes the layout;
                    // PlotOpenLayout's message is passed through as the not-found text.
                    var layout = PlotOpenLayout(transaction, layoutParam, OpenMode.ForWrite, out message, out layoutId);
                    if (layout == null) return PlotFail("not_found", message, "用 layout_list 看现有布局名");

                    // A Layout is a PlotSettings, so the layout object itself is handed to the
                    // validator.
                    PlotSettings ps = layout;
                    var validator = PlotSettingsValidator.Current;
                    // An unknown name returns not_found with the full list before any change, and
                    // the transaction is disposed without Commit.
                    var resolved = PlotResolveStyleSheet(validator, wanted);
                    if (resolved == null) {
                        var names = PlotStyleSheetNames(validator);
                        return new {
                            ok = false,
                            kind = "not_found",
                            message = "没有这个打印样式表：" + wanted,
                            hint = "用 plot_style_list 看完整列表",
                            available = names
                        };
                    }

                    var steps = new List<object>();
                    // okSet and steps carry the outcome of the set call out of PlotStep; the value
                    // is then read back from the same object before Commit.
                    var okSet = PlotStep(steps, "styleSheet", () => validator.SetCurrentStyleSheet(ps, resolved));
                    var read = PlotSafeStr(() => ps.CurrentStyleSheet);
                    var layoutName = layout.LayoutName;
                    // Commit runs even when the read-back differs from the resolved name, so
                    // whatever the validator left on the layout is kept.
                    transaction.Commit();

                    // A null read counts as empty and fails the case-insensitive comparison; ok is
                    // true only when both the set step and this check pass.
                    var verified = string.Equals(read ?? "", resolved, StringComparison.OrdinalIgnoreCase);
                    var data = new Dictionary<string, object> {
                        { "ok", okSet && verified },
                        { "layout", layoutName },
                        { "requested", wanted },
                        { "resolved", resolved },
                        { "styleSheet", read },
                        { "steps", steps }
                    };
                    if (!(bool)data["ok"]) {
                        data["kind"] = okSet ? "engine" : "engine";
                        // The message separates a set call that succeeded but did not take effect
                        // from one that failed.
                        data["message"] = okSet ? "设置没生效（读回仍是 " + read + "）" : "设置失败，见 steps";
                        data["hint"] = "CTB 模式的图纸不能设 .stb 表；用 plot_style_list 核对类型";
                    }
                    return data;
                }
            });
        }

        /// <summary>打印样式表名字集合；取不到或出错时返回空数组。</summary>
        private static string[] PlotStyleSheetNames(PlotSettingsValidator validator) {
            // Copies the validator's collection into a plain array; a null collection or any
            // exception gives an empty array, so callers never receive null.
            try {
                var names = validator.GetPlotStyleSheetList();
                if (names == null) return new string[0];
                var result = new string[names.Count];
                names.CopyTo(result, 0);
                return result;
            } catch {
                return new string[0];
            }
        }

        /// <summary>按需求串在可用列表里找样式表（大小写不敏感精确相等）；找不到时回落到按去掉目录后的文件名比较。</summary>
        private static string PlotResolveStyleSheet(PlotSettingsValidator validator, string wanted) {
            // Two passes: an exact case-insensitive match on the full string first, then on file
            // names only. Example: with "styles\mono.ctb" listed, a request of "MONO.CTB" fails
            // the first pass and matches on the second, returning the listed string. The first hit
            // in list order wins; null means neither pass matched.
            var names = PlotStyleSheetNames(validator);
            foreach (var name in names) {
                if (string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase)) return name;
            }
            // Path.GetFileName drops any directory part of the request, so "plot\acad.ctb"
            // resolves the same as "acad.ctb".
            var baseName = Path.GetFileName(wanted);
            foreach (var name in names) {
                if (string.Equals(Path.GetFileName(name), baseName, StringComparison.OrdinalIgnoreCase)) return name;
            }
            return null;
        }
    }
}
