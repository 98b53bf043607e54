/*
 * Keeps a per-user component library workbook in the roaming application-data folder and copies it
 * from a models template beside the plugin when it is absent. Reads of the industry and project
 * sheets go through XlsxLite and become ComponentData rows keyed by names with all spaces
 * stripped. Appends go through a ReoGrid control that loads the whole workbook, adds rows to the
 * project sheet and saves every sheet back. EnsureTemplate or SyncOnStartup has to create the file
 * first: AppendToProject returns 0 when the workbook does not exist. Names are compared only after
 * NormalizeName, both when reading and when deduplicating appends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using unvell.ReoGrid;
using unvell.ReoGrid.DataFormat;
using WorkbookIo = CadQuantityTakeoffToolbox.XlsxLite;

namespace CadQuantityTakeoffToolbox.Features.General
{
    public static class ComponentLibraryExcel
    {
        public const string FileName = "构件库.xlsx";
        public const string IndustrySheet = "行业构件库";
        public const string ProjectSheet = "项目构件库";

        /// <summary>
        /// Recomputed on each access; if the folder lookup throws, the bare file name is returned,
        /// which resolves against the current working directory.
        /// </summary>
        public static string ExcelPath
        {
            get
            {
                try
                {
                    string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    return Path.Combine(root, "CadQto", "Bim", FileName);
                }
                catch { return FileName; }
            }
        }

        /// <summary>查安装目录 models/构件库.xlsx（AutoCAD 插件路径）。</summary>
        public static string FindTemplate()
        {
            // Candidates are checked in insertion order and the first existing file wins; null
            // means no template was found.
            var candidates = new List<string>();
            try
            {
                string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Adds models folders for the assembly directory, its parent and its grandparent,
                // e.g. C:\a\b\bin gives C:\a\b\bin\models, C:\a\b\models, C:\a\models; the walk
                // stops early once a drive root has no parent.
                for (int i = 0; i < 3 && !string.IsNullOrEmpty(root); i++, root = Path.GetDirectoryName(root))
                    candidates.Add(Path.Combine(root, "models", FileName));
            }
            catch { }
            // The application base directory is tried last, after the assembly-relative folders.
            try { candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", FileName)); }
            catch { }
            foreach (var p in candidates)
                if (File.Exists(p)) return p;
            return null;
        }

        public static bool Exists() => File.Exists(ExcelPath);

        /// <summary>构件库.xlsx 位于 %APPDATA%\CadQto\Bim\；不存在时从 models 模板复制。</summary>
        public static bool EnsureTemplate()
        {
            // An existing AppData copy is never replaced by the template, so user edits survive.
            if (File.Exists(ExcelPath)) return true;
            string template = FindTemplate();
            if (template == null) return false;
            try
            {
                string dir = Path.GetDirectoryName(ExcelPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.Copy(template, ExcelPath, overwrite: false);
                return true;
            }
            catch { return File.Exists(ExcelPath); }
        }

        /// <summary>去掉普通/全角空格，供编码匹配。</summary>
        public static string NormalizeName(string name)
        {
            // Null becomes an empty string, so callers can test Length without a null check.
            if (string.IsNullOrEmpty(name)) return name ?? "";
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (char.IsWhiteSpace(c) || c == '\u3000') continue;
                if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static List<ProjectParameterManager.ComponentData> ReadProject() =>
            ReadSheetToList(WorkbookIo.ReadSheet(ExcelPath, ProjectSheet));

        public static List<ProjectParameterManager.ComponentData> ReadIndustry() =>
            ReadSheetToList(WorkbookIo.ReadSheet(ExcelPath, IndustrySheet));

        /// <summary>
        /// Row 0 is the header, so at least one data row is required; otherwise the result is
        /// empty.
        /// </summary>
        private static List<ProjectParameterManager.ComponentData> ReadSheetToList(DataExchangeManager.TableData td)
        {
            var result = new List<ProjectParameterManager.ComponentData>();
            if (td?.Data == null || td.Data.Rows.Count <= 1) return result;
            var dt = td.Data;

            int nameCol = -1, convCol = -1;
            // A header containing 名称 marks the name column, otherwise one containing 转换 marks the
            // conversion column; if several headers match, the rightmost wins.
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                var h = dt.Rows[0][c]?.ToString()?.Trim() ?? "";
                if (h.Contains("名称")) nameCol = c;
                else if (h.Contains("转换")) convCol = c;
            }
            // Without a name column no rows are produced; a missing conversion column only leaves
            // Conv and Unit unset.
            if (nameCol < 0) return result;

            for (int r = 1; r < dt.Rows.Count; r++)
            {
                string name = NormalizeName(dt.Rows[r][nameCol]?.ToString() ?? "");
                // Rows whose normalized name is empty are skipped; duplicate names are kept as
                // separate entries here.
                if (name.Length == 0) continue;
                var d = new ProjectParameterManager.ComponentData { Name = name };
                string conv = convCol < 0 ? "" : (dt.Rows[r][convCol]?.ToString()?.Trim() ?? "");
                if (conv.Length > 0) d.Values["Conv"] = conv;
                // Unit is stored only when the conversion text yields a non-empty unit.
                string unit = QuantityDimensionCalculator.ParseConvUnit(conv);
                if (unit.Length > 0)
                    d.Values["Unit"] = unit;
                result.Add(d);
            }
            return result;
        }

        /// <summary>
        /// 将导入的构件追加到项目库（按规范化名称 Ordinal 去重，已有则跳过）。
        /// 使用 ReoGrid 写回，保留多 sheet 与单元格，避免仅 append 首 sheet。
        /// 返回新增行数（0 表示无新增或写入失败）。
        /// </summary>
        public static int AppendToProject(List<ProjectParameterManager.ComponentData> rows)
        {
            if (rows == null || rows.Count == 0) return 0;
            if (!File.Exists(ExcelPath)) return 0;
            try
            {
                using (var grid = new ReoGridControl())
                {
                    grid.Load(ExcelPath);
                    // Falls back to the current worksheet when no sheet has the project name.
                    var ws = grid.Worksheets.Any(w => w.Name == ProjectSheet)
                        ? grid.Worksheets[ProjectSheet] : grid.CurrentWorksheet;
                    var existing = new HashSet<string>(StringComparer.Ordinal);
                    // Existing names come from column A starting at row index 1, skipping the
                    // header row.
                    for (int r = 1; r < ws.RowCount; r++)
                    {
                        string v = NormalizeName(ws.Cells[r, 0].DisplayText ?? "");
                        if (v.Length > 0) existing.Add(v);
                    }
                    // Appending starts at the 0-based row index RowCount; the address adds 1
                    // because A1-style rows are 1-based, e.g. RowCount 10 writes first to A11.
                    int writePos = ws.RowCount;
                    int added = 0;
                    foreach (var d in rows)
                    {
                        string name = NormalizeName(d.Name);
                        if (name.Length == 0 || existing.Contains(name)) continue;
                        // Adding the name here also skips duplicates within the incoming list
                        // itself.
                        existing.Add(name);
                        ws[$"A{writePos + 1}"] = name;
                        ws[$"B{writePos + 1}"] = d.Get("Conv");
                        writePos++;
                        added++;
                    }
                    // The file is saved only when at least one row was added.
                    if (added > 0) grid.Save(ExcelPath);
                    return added;
                }
            }
            catch { return 0; }
        }

        /// <summary>AutoCAD 端启动时保证 models 模板同步到 AppData（构件库保存始终写权威副本）。</summary>
        public static void SyncOnStartup()
        {
            // Exceptions are swallowed so plugin startup continues without a library file.
            try { EnsureTemplate(); } catch { }
        }
    }
}
