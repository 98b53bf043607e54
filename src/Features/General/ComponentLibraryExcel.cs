/*
 * Keeps a per-user component library workbook in the roaming application-data folder, seeded by
 * copying a template from a "models" folder found near the assembly or the base directory. The
 * industry and project sheets are read into ComponentData lists keyed by a normalized name, with
 * optional conversion text and a unit parsed from it. AppendToProject loads the workbook, skips
 * names already present after normalization, writes the new rows below the existing ones and saves
 * only when something was added. EnsureTemplate, run by SyncOnStartup, should come first so the
 * workbook exists. Failures are swallowed and reported as false or zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using unvell.ReoGrid;

namespace CadQuantityTakeoffToolbox.Features.General
{
    public static class ComponentLibraryExcel
    {
        public const string FileName = "构件库.xlsx";
        public const string IndustrySheet = "行业构件库";
        public const string ProjectSheet = "项目构件库";

        public static string ExcelPath
        {
            get
            {
                // If the folder lookup or path combine throws, the bare file name is returned,
                // which resolves against the current directory.
                try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "Bim", FileName); }
                catch { return FileName; }
            }
        }

        public static string FindTemplate()
        {
            var candidates = new System.Collections.Generic.List<string>();
            try
            {
                var p = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Walks up to three levels: the assembly folder, its parent and its grandparent,
                // each with models and the file name appended, so an assembly under x\y\z yields
                // x\y\z\models, x\y\models and x\models.
                for (int i = 0; i < 3 && !string.IsNullOrEmpty(p); i++, p = Path.GetDirectoryName(p))
                    candidates.Add(Path.Combine(p, "models", FileName));
            }
            catch { }
            try { candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", FileName)); } catch { }
            // The first existing candidate wins, so folders nearer the assembly take precedence
            // over the base directory.
            foreach (var c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        public static bool Exists()
        {
            return File.Exists(ExcelPath);
        }

        public static bool EnsureTemplate()
        {
            // An existing user copy is never overwritten, so edits to it are kept.
            if (File.Exists(ExcelPath)) return true;
            var tpl = FindTemplate();
            if (tpl == null) return false;
            try
            {
                var d = Path.GetDirectoryName(ExcelPath);
                if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                // With overwrite false, a file created by another process after the check makes
                // the copy throw, and the catch then still reports true because the file exists.
                File.Copy(tpl, ExcelPath, false);
                return true;
            }
            catch { return File.Exists(ExcelPath); }
        }

        public static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char ch in name)
            {
                if (char.IsWhiteSpace(ch) || ch == '\u3000') continue;
                if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Format) continue;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        public static List<ProjectParameterManager.ComponentData> ReadProject()
        {
            return ReadSheetToList(XlsxLite.ReadSheet(ExcelPath, ProjectSheet));
        }

        public static List<ProjectParameterManager.ComponentData> ReadIndustry()
        {
            return ReadSheetToList(XlsxLite.ReadSheet(ExcelPath, IndustrySheet));
        }

        private static List<ProjectParameterManager.ComponentData> ReadSheetToList(DataExchangeManager.TableData td)
        {
            var list = new List<ProjectParameterManager.ComponentData>();
            // Row 0 holds the headers, so a table with fewer than two rows yields an empty list.
            if (td?.Data == null || td.Data.Rows.Count <= 1) return list;
            var dt = td.Data;
            int nameCol = -1, convCol = -1;
            // A later matching header overwrites an earlier one, and a cell matching the name test
            // is never taken as the conversion column.
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                string h = dt.Rows[0][c]?.ToString()?.Trim() ?? "";
                if (h.Contains("名称")) nameCol = c;
                else if (h.Contains("转换")) convCol = c;
            }
            if (nameCol < 0) return list;
            for (int r = 1; r < dt.Rows.Count; r++)
            {
                string name = NormalizeName(dt.Rows[r][nameCol]?.ToString() ?? "");
                // Blank names are skipped; duplicate names are kept here.
                if (name.Length == 0) continue;
                var comp = new ProjectParameterManager.ComponentData { Name = name };
                string conv = (convCol >= 0 ? dt.Rows[r][convCol]?.ToString()?.Trim() ?? "" : "");
                // Conv and Unit are stored only when non-empty, so callers must allow for missing
                // keys.
                if (conv.Length > 0) comp.Values["Conv"] = conv;
                string unit = CadQuantityTakeoffToolbox.Features.Sdk.Panels.QuantityDimensionCalculator.ParseConvUnit(conv);
                if (unit.Length > 0) comp.Values["Unit"] = unit;
                list.Add(comp);
            }
            return list;
        }

        public static int AppendToProject(List<ProjectParameterManager.ComponentData> rows)
        {
            if (rows == null || rows.Count == 0) return 0;
            string path = ExcelPath;
            if (!File.Exists(path)) return 0;
            try
            {
                using (var grid = new ReoGridControl())
                {
                    grid.Load(path);
                    // Falls back to the current worksheet when no sheet has the project name.
                    var sheet = grid.Worksheets.Any(w => w.Name == ProjectSheet) ? grid.Worksheets[ProjectSheet] : grid.CurrentWorksheet;
                    var existing = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                    // Existing names come from column A from row index 1 on, skipping the header
                    // row.
                    for (int r = 1; r < sheet.RowCount; r++)
                    {
                        string nm = NormalizeName(sheet.Cells[r, 0].DisplayText ?? "");
                        if (nm.Length > 0) existing.Add(nm);
                    }
                    // Row indices are zero-based and A1 addresses one-based, hence next + 1: with
                    // RowCount 5 the first new row goes to A6 and B6.
                    int next = sheet.RowCount;
                    int added = 0;
                    foreach (var c in rows)
                    {
                        string nm = NormalizeName(c.Name);
                        if (nm.Length == 0 || existing.Contains(nm)) continue;
                        // Adding to the set also drops duplicates within the incoming batch.
                        existing.Add(nm);
                        sheet["A" + (next + 1)] = nm;
                        sheet["B" + (next + 1)] = c.Get("Conv");
                        next++;
                        added++;
                    }
                    // Any exception, including a failed save, returns 0.
                    if (added > 0) grid.Save(path);
                    return added;
                }
            }
            catch { return 0; }
        }

        public static void SyncOnStartup()
        {
            // Errors are ignored so a missing template or unwritable folder does not stop startup.
            try { EnsureTemplate(); } catch { }
        }
    }
}
