/*
 * Recomputes the result text of quantity carriers: TEXT or MTEXT entities whose XData holds a
 * quantity type, linked handles and a unit. Run asks for the scope, either a model-space scan or a
 * selection, and then gathers carriers through CollectQuantityTexts. RecomputeText measures each
 * carrier's linked handles through a measuring callback, which Run backs with a cache shared by
 * all carriers. DisplayUnit, DetectDecimals and FormatWithDecimals copy the old text's unit
 * spelling and precision, so a result that has not moved compares equal as a string. Changed and
 * unmeasurable carriers become rows for UpdateComparePanel; this code itself opens entities only
 * for read.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using System.Text.RegularExpressions;
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// "更新工程量" (GCLGX): recompute every carrier's result text from its
/// linked handles + TypeExpr, showing a diff panel BEFORE writing.
///
/// The new result is formatted with the display precision detected in the
/// old text; formula carriers keep their expression before " = ".
/// Carriers whose linked geometry cannot all be measured are listed as
/// not acceptable.
/// </summary>
internal static class QuantityUpdateCommand
{
    [CadCommand("GCLGX")]
    public static void Run()
    {
        Document dwg = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document the command ends silently.
        if (dwg == null)
        {
            return;
        }
        Database db = dwg.Database;
        Editor ed = dwg.Editor;

        bool fullScan;
        using (UpdateScopeDialog dlg = new())
        {
            // Any dialog result other than OK cancels the whole command before anything is read.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            fullScan = dlg.FullScan;
        }

        // Left null on a full scan, which CollectQuantityTexts reads as "scan model space".
        ObjectId[]? selected = null;
        if (!fullScan)
        {
            PromptSelectionResult psr = ed.GetSelection();
            if (psr.Status != PromptStatus.OK)
            {
                return;
            }
            selected = psr.Value.GetObjectIds();
        }

        List<(ObjectId Id, string TypeExpr, string Unit, string Text, List<string> Handles)> carriers
            = CollectQuantityTexts(db, fullScan ? null : selected);
        if (carriers.Count == 0)
        {
            System.Windows.Forms.MessageBox.Show("未找到工程量文字（需要 QuantityType XData）。", "更新工程量", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        ed.WriteMessage($"\n发现 {carriers.Count} 处工程量文字, 正在重算…");
        // Keyed by handle and dimension and shared across every carrier, so a geometry linked from
        // several carriers is measured once per dimension; a null measurement is not cached and is
        // tried again each time.
        Dictionary<(string Handle, int Dim), double> cache = new();
        List<UpdateComparePanel.DiffRow> rows = new();
        int changed = 0;
        int skipped = 0;
        foreach ((ObjectId id, string typeExpr, string unit, string oldText,
            List<string> handles) in carriers)
        {
            // With no linked handles and no operator in the expression there is nothing to
            // measure, so the carrier counts as skipped and produces no row.
            if (handles.Count == 0 && !ContainsOperator(typeExpr))
            {
                skipped++;
                continue;
            }
            (bool complete, string newText, double newValue, int missing) =
                RecomputeText(typeExpr, handles, (handle, dim) =>
                {
                    if (cache.TryGetValue((handle, dim), out double cached))
                    {
                        return cached;
                    }
                    double? m = QuantityMeasure.MeasureHandle(db, handle, dim);
                    if (m != null)
                    {
                        cache[(handle, dim)] = m.Value;
                    }
                    return m;
                }, oldText);
            // The unit as the old text spells it is used both for matching the old text and for
            // formatting the new one.
            string displayUnit = DisplayUnit(unit, oldText);
            // Example: old text "L = 3.740m" with unit "m" gives 3 decimals, so a new value of
            // 3.7401 formats as "3.740m".
            int decimals = DetectDecimals(oldText, displayUnit);
            string freshResult = FormatWithDecimals(newValue, decimals, displayUnit);
            // Only the part after the first '=' is the result; a text without '=' is all result.
            string currentResult = oldText.Contains('=')
                ? oldText.Substring(oldText.IndexOf('=') + 1).Trim()
                : oldText.Trim();
            double oldResultValue = TryParseResult(currentResult, displayUnit);
            // An incomplete carrier still gets a row so the panel can list it, but with NewValue
            // 0, Acceptable false, and it counts as skipped rather than changed.
            if (!complete)
            {
                skipped++;
                rows.Add(new UpdateComparePanel.DiffRow
                {
                    ObjectId = id,
                    Handle = id.Handle.ToString(),
                    TypeExpr = typeExpr,
                    OldText = oldText,
                    NewText = newText,
                    OldValue = oldResultValue,
                    NewValue = 0,
                    Unit = displayUnit,
                    Handles = handles,
                    Acceptable = false
                });
                continue;
            }
            // Comparison is on formatted strings at the old precision, so differences beyond the
            // shown decimals are not reported as changes.
            if (currentResult == freshResult)
            {
                continue;
            }
            // Formula carriers keep an expression part rebuilt from the measured operands; other
            // carriers are replaced by the result alone.
            string freshText = typeExpr.EndsWith(".Formula")
                ? newText + " = " + freshResult
                : freshResult;
            changed++;
            rows.Add(new UpdateComparePanel.DiffRow
            {
                ObjectId = id,
                Handle = id.Handle.ToString(),
                TypeExpr = typeExpr,
                OldText = oldText,
                NewText = freshText,
                OldValue = oldResultValue,
                NewValue = newValue,
                Unit = displayUnit,
                Handles = handles,
                Acceptable = true
            });
        }
        // The unchanged count is derived: for example 10 carriers with 3 changed and 2 skipped
        // report 5 unchanged.
        ed.WriteMessage($"\n重算完成: {changed} 处变化, {skipped} 处跳过 (失效/无关联), " +
            $"{carriers.Count - changed - skipped} 处无变化");
        // Rows are empty only when no carrier changed and none was incomplete.
        if (rows.Count == 0)
        {
            ed.WriteMessage("\n✅ 全部为最新, 无变化。");
            System.Windows.Forms.MessageBox.Show("全部为最新，无变化。", "更新工程量", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        UpdateComparePanel.ShowPanel(rows, dwg);
    }

    /// <summary>Gather every text entity that carries a quantity type.</summary>
    internal static List<(ObjectId Id, string TypeExpr, string Unit, string Text, List<string> Handles)>
        CollectQuantityTexts(Database database, ObjectId[]? selected)
    {
        List<(ObjectId, string, string, string, List<string>)> carriers = new();
        using (Transaction tr = database.TransactionManager.StartTransaction())
        {
            IEnumerable<ObjectId> ids;
            // A selection is used as given, without the TEXT/MTEXT filter; non-entities fail the
            // cast below, and entities that are neither DBText nor MText yield a null text and are
            // dropped.
            if (selected != null)
            {
                ids = selected;
            }
            else
            {
                BlockTable bt = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                List<ObjectId> all = new();
                foreach (ObjectId id in ms)
                {
                    // The DXF class name is checked on the ObjectId, so non-text entities are
                    // never opened.
                    if (id.ObjectClass.DxfName == "TEXT" || id.ObjectClass.DxfName == "MTEXT")
                    {
                        all.Add(id);
                    }
                }
                ids = all;
            }
            foreach (ObjectId id in ids)
            {
                // Any exception while reading one entity drops only that entity, and the scan goes
                // on with the rest.
                try
                {
                    Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null)
                    {
                        continue;
                    }
                    string typeExpr = XDataManager.GetQuantityType(ent);
                    if (string.IsNullOrEmpty(typeExpr))
                    {
                        continue;
                    }
                    string? text = ent is DBText t ? t.TextString
                        : ent is MText m ? m.Text : null;
                    string unit = XDataManager.GetQuantityUnit(ent);
                    List<string> handles = XDataManager.ReadLinkedHandles(ent);
                    if (text != null)
                    {
                        carriers.Add((id, typeExpr, unit, text, handles));
                    }
                }
                catch
                {
                }
            }
            // Committing a transaction that only read objects changes nothing in the drawing.
            tr.Commit();
        }
        return carriers;
    }

    /// <summary>True when the TypeExpr has a quantity operator.</summary>
    internal static bool ContainsOperator(string typeExpr)
    {
        // The formula wrapper is stripped first, and a null expression is tested as an empty
        // string, which matches no operator.
        return Regex.IsMatch(
            XDataManager.StripFormula(typeExpr ?? ""),
            @"LengthSum|AreaSum|VolumeSum|CountSum|NumberSum|Length|Area|Volume|Count|Number");
    }

    /// <summary>The stored unit as the old text spells it: "m^2" is "m²" in a palette's total
    /// ("13m²") and "m2" in a formula text; other units are shown without '^'.</summary>
    internal static string DisplayUnit(string unit, string oldText)
    {
        // Example: unit "m^2" with old text "13m²" returns "m²"; with old text "2m2", "m²" is
        // absent, so "m2" is returned. An empty unit is always "contained" and returns "".
        string shown = (unit ?? "").Replace("^2", "²").Replace("^3", "³");
        return oldText.Contains(shown) ? shown : (unit ?? "").Replace("^", "");
    }

    /// <summary>Decimal places of the result shown in the OLD text (after "="),
    /// ignoring the unit. -1 = unknown (old text had no number).</summary>
    internal static int DetectDecimals(string oldText, string displayUnit)
    {
        string result = oldText.Contains('=')
            ? oldText.Substring(oldText.IndexOf('=') + 1).Trim()
            : oldText.Trim();
        if (!string.IsNullOrEmpty(displayUnit))
        {
            // Stripping the unit first keeps the digit in "m2" or "m3" from being read as the
            // result, as in "?m2", which then reports -1.
            result = result.Replace(displayUnit, "");
        }
        Match m = Regex.Match(result, @"-?\d+(\.\d+)?");
        if (!m.Success)
        {
            return -1;
        }
        int dot = m.Value.IndexOf('.');
        // Example: "12.500" has its dot at index 2 and length 6, so 6 - 2 - 1 = 3 decimals; an
        // integer gives 0.
        return dot < 0 ? 0 : m.Value.Length - dot - 1;
    }

    internal static string FormatWithDecimals(double value, int decimals, string displayUnit)
    {
        // An unknown precision (-1) falls back to TrimZero; otherwise a fixed-point format in
        // InvariantCulture always uses '.' as the separator.
        string num = decimals < 0
            ? CadQuantityTakeoffToolbox.Features.Sdk.Panels.QuantityPanelBase.TrimZero(value)
            : value.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
        return num + displayUnit;
    }

    /// <summary>Parse the numeric part of a result text (unit stripped).</summary>
    internal static double TryParseResult(string resultText, string displayUnit)
    {
        if (string.IsNullOrEmpty(resultText))
        {
            // Empty text, or text with no number after the unit is removed, parses as 0.
            return 0;
        }
        string s = resultText;
        if (!string.IsNullOrEmpty(displayUnit))
        {
            s = s.Replace(displayUnit, "");
        }
        Match m = Regex.Match(s, @"-?\d+(\.\d+)?");
        return m.Success
            && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? v : 0;
    }

    /// <summary>
    /// Recompute a carrier's display text and result. Operands are substituted
    /// in TypeExpr order; any geometry that cannot be measured makes the
    /// result incomplete. A Sum operand shows its single values joined by "+",
    /// spelled " + " where the old text is.
    /// </summary>
    internal static (bool Complete, string Text, double Result, int Missing) RecomputeText(
        string typeExpr, List<string> handles, Func<string, int, double?> measure, string oldText = "")
    {
        List<string> exprTokens = XDataManager.TokenizeQuantityType(typeExpr);
        // A single cursor into the handles, shared by all operand tokens, so handles are consumed
        // strictly in token order.
        int idx = 0;
        List<string> computeParts = new List<string>();
        List<string> displayParts = new List<string>();
        int missing = 0;
        foreach (string tk in exprTokens)
        {
            int dim = XDataManager.OperandDimension(tk);
            // Tokens with dimension -2 go into both texts unchanged and consume no handle.
            if (dim == -2)
            {
                computeParts.Add(tk);
                displayParts.Add(tk);
                continue;
            }
            // Only dimensions 1 to 3 get a unit suffix; any other dimension is written as a bare
            // number.
            string unit = dim == 1 ? "m" : dim == 2 ? "m2" : dim == 3 ? "m3" : "";
            if (tk.EndsWith("Sum"))
            {
                double sum = 0;
                int ok = 0;
                List<string> terms = new List<string>();
                // A Sum operand takes all remaining handles, so any operand after it finds none
                // and counts as missing.
                while (idx < handles.Count)
                {
                    double? m = measure(handles[idx++], dim);
                    if (m == null)
                    {
                        // Unmeasurable handles are counted but left out of the sum; any nonzero
                        // missing count later makes the whole result incomplete.
                        missing++;
                        continue;
                    }
                    sum += m.Value;
                    ok++;
                    terms.Add(QuantityPanelBase.TrimZero(m.Value) + unit);
                }
                if (ok > 0)
                {
                    // The computed expression carries full-precision numbers while the display
                    // uses TrimZero, so rounding in the shown terms never affects the result.
                    computeParts.Add(FullPrecision(sum) + unit);
                    // Example: terms "2.44m" and "1.3m" become "2.44m + 1.3m" when the old text
                    // uses " + ", otherwise "2.44m+1.3m".
                    displayParts.Add(string.Join(oldText.Contains(" + ") ? " + " : "+", terms));
                }
                else
                {
                    computeParts.Add("?");
                    displayParts.Add("?");
                }
            }
            else
            {
                // A single operand with no handle left is missing, not zero.
                if (idx >= handles.Count)
                {
                    missing++;
                    computeParts.Add("?");
                    displayParts.Add("?");
                    continue;
                }
                double? m = measure(handles[idx++], dim);
                if (m == null)
                {
                    missing++;
                    computeParts.Add("?");
                    displayParts.Add("?");
                    continue;
                }
                computeParts.Add(FullPrecision(m.Value) + unit);
                displayParts.Add(QuantityPanelBase.TrimZero(m.Value) + unit);
            }
        }
        // Build the result-substituted display text first; substitution can
        // introduce a new '?' (e.g. a total text "= 长度 + ?m" -> "= 2.44m + ?m").
        string displayText = string.Join("", displayParts);
        // A '?' can also come from a pass-through token, so the check does not rely on the missing
        // count alone.
        if (missing > 0 || displayText.Contains('?'))
        {
            return (false, displayText, 0, missing);
        }
        string computeText = string.Join("", computeParts);
        // Only the first item of the calculator's result is used as the numeric result.
        var result = DimensionalCalculator.Compute(computeText);
        // An expression the calculator cannot resolve to a single result
        // keeps its old result.
        return result == null
            ? (false, displayText, 0, 0) : (true, displayText, result.Value.Item1, 0);
    }

    /// <summary>Full-precision number text (InvariantCulture) for the
    /// computed expression, so measured values keep all their digits.</summary>
    internal static string FullPrecision(double value)
    {
        // Up to 29 fractional digits with no trailing zeros and no exponent, so 2.5 gives "2.5"
        // and 3.0 gives "3".
        return value.ToString("0.#############################", CultureInfo.InvariantCulture);
    }
}
