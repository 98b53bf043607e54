/*
 * UI automation tools that act on the current process. Each handler reads its parameters, calls
 * one Ui method and turns the returned text into success or failure by matching fixed prefixes,
 * suffixes or substrings. Any exception becomes a failure that carries the exception type name and
 * message. The only value shared between handlers is the process id.
 */
namespace CadQuantityTakeoffToolbox.McpServer
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;

    using CadQuantityTakeoffToolbox.UiAutomation;

    partial class McpToolEngine
    {
        // 默认作用于自己（当前 AutoCAD 进程）。
        static int UiPid => Environment.ProcessId;

        /// <summary>
        /// For calls that return only text, that text is passed as action and data stays null.
        /// </summary>
        static Dictionary<string, object> UiOk(string action, object data = null) => new Dictionary<string, object>
        {
            ["ok"] = true, ["action"] = action, ["data"] = data
        };

        /// <summary>
        /// The error string is the Ui result text or the exception description.
        /// </summary>
        static Dictionary<string, object> UiFail(string error) => new Dictionary<string, object>
        {
            ["ok"] = false, ["error"] = error
        };

        // ---- ui_windows ----
        object UiWindows(JsonElement parameters)
        {
            try
            {
                List<UiWindow> wins = Ui.ListWindows(UiPid);
                return UiOk("ui_windows", new Dictionary<string, object> { ["pid"] = UiPid, ["count"] = wins.Count, ["windows"] = wins });
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_tree ----
        object UiTree(JsonElement parameters)
        {
            try
            {
                string window = GetS(parameters, "window", "");
                // Defaults are a depth of 6 and at most 400 nodes when the keys are missing.
                int depth = GetI(parameters, "depth", 6);
                int max = GetI(parameters, "max", 400);
                UiNode tree = Ui.DumpTree(UiPid, window, depth, max);
                return UiOk("ui_tree", tree);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_find ----
        object UiFind(JsonElement parameters)
        {
            try
            {
                // includeOffscreen is read as an integer where any nonzero value means true. name,
                // type and regex default to null rather than an empty string.
                List<UiNode> hits = Ui.Find(UiPid,
                    GetS(parameters, "window", ""),
                    GetS(parameters, "name", null),
                    GetS(parameters, "type", null),
                    GetS(parameters, "regex", null),
                    GetI(parameters, "includeOffscreen", 0) != 0,
                    GetI(parameters, "max", 40));
                return UiOk("ui_find", new Dictionary<string, object> { ["count"] = hits.Count, ["matches"] = hits });
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_click ----
        object UiClick(JsonElement parameters)
        {
            try
            {
                string res = Ui.Click(UiPid,
                    GetS(parameters, "window", ""),
                    GetS(parameters, "name", null),
                    GetS(parameters, "path", null),
                    GetS(parameters, "type", null),
                    GetS(parameters, "mode", "auto"));
                // Success is judged only from the leading word of the result. Any other text,
                // including an empty string, is returned as the error.
                return res.StartsWith("Invoke") || res.StartsWith("Select") || res.StartsWith("Toggle") ||
                       res.StartsWith("Expand") || res.StartsWith("MouseClick") || res.StartsWith("PostClick") || res.StartsWith("InvokeAsync")
                    ? UiOk(res, null) : UiFail(res);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_set_text ----
        object UiSetText(JsonElement parameters)
        {
            try
            {
                // The value defaults to an empty string, so a missing value key still goes to
                // SetText.
                string res = Ui.SetText(UiPid,
                    GetS(parameters, "window", ""),
                    GetS(parameters, "value", ""),
                    GetS(parameters, "name", null),
                    GetS(parameters, "path", null),
                    GetS(parameters, "type", null));
                // Only results that start with SetValue or SendKeys count as success.
                return res.StartsWith("SetValue") || res.StartsWith("SendKeys")
                    ? UiOk(res, null) : UiFail(res);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_sendkeys ----
        // 向指定窗口发送按键串；结果以"已发送"开头才算成功
        object UiSendKeys(JsonElement parameters)
        {
            try
            {
                string res = Ui.SendKeys(UiPid, GetS(parameters, "window", ""), GetS(parameters, "keys", ""));
                return res.StartsWith("已发送") ? UiOk(res, null) : UiFail(res);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_close_window ----
        // 关闭指定窗口；结果以"已发送"开头才算成功
        object UiCloseWindow(JsonElement parameters)
        {
            try
            {
                string res = Ui.CloseWindow(UiPid, GetS(parameters, "window", ""));
                return res.StartsWith("已发送") ? UiOk(res, null) : UiFail(res);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_cleanup_dialogs ----
        // 兜底清理当前 AutoCAD 进程下的对话框；结果含"仍被禁用"即视为失败
        object UiCleanupDialogs(JsonElement parameters)
        {
            try
            {
                // The fixed 800 is passed to CloseDialogs as it stands. Success means the result
                // does not contain the still-disabled marker.
                string res = Ui.CloseDialogs(UiPid, 800);
                return res.Contains("仍被禁用") ? UiFail(res) : UiOk(res, null);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_close_all_windows ----
        // 关闭当前进程的所有窗口；结果以"剩余 0 个"结尾才算成功
        object UiCloseAllWindows(JsonElement parameters)
        {
            try
            {
                string res = Ui.CloseAllWindows(UiPid, 1000);
                // The result must end with the zero-remaining marker. Any other remaining count is
                // reported as a failure while still carrying the full text.
                return res.EndsWith("剩余 0 个") ? UiOk(res, null) : UiFail(res);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }

        // ---- ui_wait ----
        object UiWait(JsonElement parameters)
        {
            try
            {
                // timeoutMs defaults to 10000 when it is absent.
                string res = Ui.WaitFor(UiPid,
                    GetS(parameters, "window", ""),
                    GetS(parameters, "name", null),
                    GetI(parameters, "timeoutMs", 10000));
                // The result must start with OK. Any other text, such as a timeout report, becomes
                // the error.
                return res.StartsWith("OK") ? UiOk(res, null) : UiFail(res);
            }
            catch (Exception exc) { return UiFail(exc.GetType().Name + ": " + exc.Message); }
        }
    }
}
