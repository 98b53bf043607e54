/*
 * Gives plugins logging and host-thread access. HostPlatform turns free-form host names into the
 * four canonical ids. The thread members default to assuming the caller is already on the host
 * thread, so a host with thread affinity must override both IsOnHostThread and InvokeOnHostThread.
 * All of HostPlatform's helpers go through Canonical, so aliases and differences in spacing or
 * case compare equal.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit
{
    /// <summary>
    /// 向扩展暴露的平台能力，刻意保持接口、不向扩展泄漏任何宿主软件类型。
    /// </summary>
    public interface IFeatureServices
    {
        /// <summary>宿主版本，如 "AutoCAD 2026" / "Excel 16.0.x" / "WPS 12.x" / "Revit 2026"。</summary>
        string HostVersion { get; }

        void Log(string message);

        /// <summary>
        /// 当前线程是否可安全触碰宿主对象模型；默认 true。
        /// </summary>
        bool IsOnHostThread => true;

        /// <summary>
        /// 确保 <paramref name="action"/> 在宿主线程上执行；默认直接执行。
        /// </summary>
        void InvokeOnHostThread(Action action)
        {
            // A null action is ignored, and any other action runs synchronously on the calling
            // thread.
            action?.Invoke();
        }
    }

    /// <summary>
    /// 宿主身份常量，避免 AutoCad/autocad、Wps/wps 混用。
    /// </summary>
    public static class HostPlatform
    {
        public const string AutoCad = "autocad";
        public const string Excel = "excel";
        public const string Wps = "wps";
        public const string Revit = "revit";
        /// <summary>
        /// Known lists the ids that IsKnown accepts. Default is what NormalizeAll returns when
        /// nothing usable is declared.
        /// </summary>
        public static readonly string[] Known = { AutoCad, Excel, Wps, Revit };
        public static readonly string[] Default = { AutoCad };

        /// <summary>把手写宿主名去空白并转小写。</summary>
        public static string Normalize(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();

        /// <summary>规范 + 少量别名 → 内部 canonical：autocad / excel / wps / revit。</summary>
        public static string Canonical(string value)
        {
            string x = Normalize(value);
            if (x == null) { return null; }
            // Aliases map to a canonical id, and anything else passes through normalized.
            // "Kingsoft " becomes "wps", while "MyHost" becomes "myhost", which IsKnown rejects.
            switch (x)
            {
                case "cad":
                case "acad":
                case "autocad.exe":
                    return AutoCad;
                case "office.excel":
                case "msexcel":
                    return Excel;
                case "wps.et":
                case "et":
                case "kingsoft":
                    return Wps;
                default:
                    return x;
            }
        }

        public static bool IsKnown(string value)
        {
            string c = Canonical(value);
            return c != null && Array.IndexOf(Known, c) >= 0;
        }

        /// <summary>面向用户的名称；未知宿主时保留声明值。</summary>
        public static string DisplayName(string value)
        {
            // Unknown values are shown exactly as given, without trimming. Null shows a
            // placeholder.
            switch (Canonical(value))
            {
                case AutoCad: return "AutoCAD";
                case Excel: return "Excel";
                case Wps: return "WPS";
                case Revit: return "Revit";
                default: return value ?? "(未声明)";
            }
        }

        /// <summary>规范化后去重；空集合或 null 返回「未声明 = 仅 autocad」。</summary>
        public static string[] NormalizeAll(string[] values)
        {
            // Drops duplicates after canonicalising and keeps first-seen order, so
            // ["ACAD","autocad","Excel"] gives ["autocad","excel"]. When every entry is blank, the
            // result falls back to Default.
            if (values == null || values.Length == 0) { return Default; }
            var list = new List<string>(values.Length);
            foreach (var v in values)
            {
                var c = Canonical(v);
                if (c != null && list.IndexOf(c) < 0) { list.Add(c); }
            }
            return list.Count == 0 ? Default : list.ToArray();
        }
    }
}
