// 复合计算面板（Windows Forms，FHJS 在 WPF 面板 CompositeCalcPanel 加载失败时的降级面板）：
// 用所选图元的长度/面积/体积/数量与数字、+ - * / ( ) 拼出算式，按四则运算求值，
// 再把「算式 = 结果」写成工程量文字（LinkedHandles 按操作数顺序、QuantityType 为算式的 .Formula 写法），
// 工程量更新（GCLGX）按同一算式重算它并保留「算式 =」。
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// Keeps three lists in step: _tokens (the QuantityType form), _shown (display text, one entry per
/// token) and _handles (one handle per operand token, in order). Backspace, Import and WriteText
/// depend on that pairing.
/// </summary>
public class CompositeCalculationPanel : UserControl
{
    // 算式记号（QuantityType 写法：Length/Area/Volume/Count、数字、运算符）与其显示文字一一对应；
    // 操作数记号另按顺序记下所取图元的句柄。
    private readonly List<string> _tokens = new();
    private readonly List<string> _shown = new();
    private readonly List<string> _handles = new();
    /// <summary>
    /// Read-only, so the formula can only change through the buttons, which keeps the three lists
    /// consistent.
    /// </summary>
    private readonly TextBox _txtFormula;
    private readonly TextBox _txtNumber;
    private readonly Label _lblResult;

    /// <summary>按四则运算规则（+ - * / 与括号，运算数为数字）求值。</summary>
    public static double Evaluate(string expr)
    {
        if (string.IsNullOrWhiteSpace(expr)) throw new ArgumentException("算式为空");
        // DataTable.Compute parses the expression with an invariant locale, so "." is the decimal
        // point; "2*(3+1)" yields 8. The result may come back as an integer or decimal type, hence
        // the Convert to double.
        using var table = new DataTable { Locale = CultureInfo.InvariantCulture };
        var value = table.Compute(expr, null);
        if (value == null || value is DBNull) throw new ArgumentException("算式没有结果：" + expr);
        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    public CompositeCalculationPanel()
    {
        Dock = DockStyle.Fill;
        Font = DialogStyle.UiFont;
        var m = DialogStyle.DialogMetrics.For(this);

        _txtFormula = new TextBox { Dock = DockStyle.Top, ReadOnly = true, Multiline = true, Height = m.Dp(60), BackColor = SystemColors.Window };
        _lblResult = new Label { Dock = DockStyle.Top, Height = m.Dp(28), Text = "结果：", TextAlign = ContentAlignment.MiddleLeft };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(m.Dp(4)) };
        Button Btn(string text, Action click)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(m.Dp(56), m.Dp(30)) };
            b.Click += (_, _) => click();
            buttons.Controls.Add(b);
            return b;
        }

        // The dimension codes are 1 length, 2 area, 3 volume and 0 count; they are the codes that
        // LabelOf and UnitOf map.
        Btn("长度", () => PickOperand("Length", 1));
        Btn("面积", () => PickOperand("Area", 2));
        Btn("体积", () => PickOperand("Volume", 3));
        Btn("数量", () => PickOperand("Count", 0));
        // Each flow break follows the last button of a group, so operands, operators, number entry
        // and actions sit on separate rows.
        buttons.SetFlowBreak(buttons.Controls[buttons.Controls.Count - 1], true);
        foreach (var op in new[] { "+", "-", "*", "/", "(", ")" })
            Btn(op, () => AddToken(op, op));
        buttons.SetFlowBreak(buttons.Controls[buttons.Controls.Count - 1], true);
        _txtNumber = new TextBox { Width = m.Dp(90) };
        buttons.Controls.Add(_txtNumber);
        Btn("加入数字", AddNumber);
        buttons.SetFlowBreak(buttons.Controls[buttons.Controls.Count - 1], true);
        Btn("退格", Backspace);
        Btn("清空", Clear);
        Btn("计算", () => Compute());
        Btn("生成工程量", Generate);

        // Added in reverse of their visual order. WinForms docks the last-added control first, so
        // the formula box ends up on top, the result label below it, and the buttons fill the
        // rest.
        Controls.Add(buttons);
        Controls.Add(_lblResult);
        Controls.Add(_txtFormula);
    }

    /// <summary>算式的 QuantityType 写法，如 Length*2+Area。</summary>
    internal string TypeExpression => string.Concat(_tokens);

    internal IReadOnlyList<string> Handles => _handles;

    private void AddToken(string token, string shown)
    {
        _tokens.Add(token);
        _shown.Add(shown);
        RefreshFormula();
    }

    private void AddNumber()
    {
        var text = (_txtNumber.Text ?? "").Trim();
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            MessageBox.Show("请输入数字。", "复合计算", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Invariant parse and format, with no exponent form. For example 1e-5 becomes "0.00001"
        // and 2.50 becomes "2.5", both readable by DataTable.
        var token = value.ToString("0.#############", CultureInfo.InvariantCulture);
        AddToken(token, token);
        _txtNumber.Clear();
    }

    /// <summary>在图上选一个图元作为操作数，显示其实测量（m / m² / m³ / 个）。</summary>
    private void PickOperand(string token, int dim)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var picked = doc.Editor.GetEntity("\n选择" + LabelOf(dim) + "图元: ");
        if (picked.Status != PromptStatus.OK) return;
        AddOperand(doc.Database, picked.ObjectId.Handle.ToString(), token, dim);
    }

    /// <summary>
    /// The handle is recorded only when the measurement succeeds; a null measurement adds nothing.
    /// The displayed value (for example "12.5m2") is taken at pick time, while the token stays
    /// "Area".
    /// </summary>
    internal bool AddOperand(Database db, string handle, string token, int dim)
    {
        var measured = QuantityMeasure.MeasureHandle(db, handle, dim);
        if (measured == null)
        {
            MessageBox.Show("该图元没有" + LabelOf(dim) + "。", "复合计算", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        _handles.Add(handle);
        AddToken(token, QuantityPanelBase.TrimZero(measured.Value) + UnitOf(dim));
        return true;
    }

    /// <summary>若有待导入的工程量文字（其他面板按算式转交过来），载入它的算式与关联图元。</summary>
    public void ConsumePendingImport()
    {
        // The pending id is cleared before importing, so a text is consumed once. Erased or null
        // ids are ignored and left pending.
        var id = XDataManager.PendingImport;
        if (id.IsNull || id.IsErased || id.IsEffectivelyErased) return;
        XDataManager.ClearPendingImport();
        ImportFromText(id);
    }

    /// <summary>按工程量文字上的 QuantityType 算式与 LinkedHandles 重建算式（操作数按顺序对应句柄）。</summary>
    internal void ImportFromText(ObjectId textId)
    {
        string expr;
        List<string> handles;
        using (var tr = textId.Database.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(textId, OpenMode.ForRead) is not Entity text) return;
            expr = XDataManager.GetQuantityType(text) ?? "";
            handles = XDataManager.ReadLinkedHandles(text);
            tr.Commit();
        }
        Clear();
        int next = 0;
        foreach (var token in XDataManager.TokenizeQuantityType(expr))
        {
            int dim = XDataManager.OperandDimension(token);
            // -2 marks a token that is not an operand (a number, operator or parenthesis); it is
            // added unchanged.
            if (dim == -2) { AddToken(token, token); continue; }
            // 汇总记号（如 LengthSum）按单个同维度操作数逐个载入其余句柄
            string single = token.EndsWith("Sum") ? token.Substring(0, token.Length - 3) : token;
            // A Sum token takes every remaining handle. With handles [A, B, C] and the expression
            // "LengthSum", the formula is rebuilt as Length + Length + Length over A, B and C.
            // Other operands take one handle each, and the loop stops when the handles run out.
            int take = token.EndsWith("Sum") ? handles.Count - next : 1;
            for (int i = 0; i < take && next < handles.Count; i++, next++)
            {
                if (i > 0) AddToken("+", "+");
                AddOperand(textId.Database, handles[next], single, dim);
            }
        }
    }

    /// <summary>
    /// Removing an operand token also drops the last handle, which keeps the pairing between
    /// operand tokens and handles.
    /// </summary>
    private void Backspace()
    {
        if (_tokens.Count == 0) return;
        int last = _tokens.Count - 1;
        if (XDataManager.OperandDimension(_tokens[last]) != -2) _handles.RemoveAt(_handles.Count - 1);
        _tokens.RemoveAt(last);
        _shown.RemoveAt(last);
        RefreshFormula();
    }

    private void Clear()
    {
        _tokens.Clear();
        _shown.Clear();
        _handles.Clear();
        RefreshFormula();
    }

    private void RefreshFormula()
    {
        _txtFormula.Text = string.Join(" ", _shown);
        _lblResult.Text = "结果：";
    }

    /// <summary>按当前实测值重算算式；显示并返回 (算式文字, 结果)，算不出时返回 null。</summary>
    internal (string Text, double Value, string Unit)? Compute()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null || _tokens.Count == 0) return null;
        var db = doc.Database;
        // The expression is re-measured from the handles each time, so the result reflects the
        // entities' current geometry rather than the values shown when they were picked. complete
        // is false when any operand can no longer be measured.
        var (complete, text, _, _) = QuantityUpdateCommand.RecomputeText(TypeExpression, _handles.ToList(),
            (handle, dim) => QuantityMeasure.MeasureHandle(db, handle, dim));
        var numeric = text;
        // 与工程量文字同样的单位写法（m、m2、m3）；求值前去掉单位
        foreach (var u in new[] { "m3", "m2", "m" }) numeric = numeric.Replace(u, "");
        double value;
        try
        {
            if (!complete) throw new ArgumentException("有操作数无法测量");
            value = Evaluate(numeric);
        }
        catch (Exception ex)
        {
            _lblResult.Text = "结果：算式无法计算（" + ex.Message + "）";
            return null;
        }
        var unit = ResultUnit();
        _lblResult.Text = "结果：" + QuantityPanelBase.TrimZero(value) + unit;
        return (text, value, unit);
    }

    /// <summary>只有一种量纲的操作数时结果沿用该单位，否则不带单位。</summary>
    private string ResultUnit()
    {
        // Count operands (dimension 0) take part too. Length*2 gives "m", Length+Area gives no
        // unit, and Count alone gives "".
        var dims = _tokens.Select(XDataManager.OperandDimension).Where(d => d >= 0).Distinct().ToList();
        return dims.Count == 1 ? UnitOf(dims[0]) : "";
    }

    /// <summary>计算后指定插入点，写出「算式 = 结果」工程量文字。</summary>
    private void Generate()
    {
        var result = Compute();
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (result == null || doc == null) return;
        var pt = doc.Editor.GetPoint("\n指定文字插入点: ");
        if (pt.Status != PromptStatus.OK) return;
        // The QuantityUnit XData uses the caret form, so "m2" is stored as "m^2".
        WriteText(doc.Database, pt.Value, result.Value.Text + " = " + QuantityPanelBase.TrimZero(result.Value.Value) + result.Value.Unit,
            result.Value.Unit.Replace("2", "^2").Replace("3", "^3"));
        doc.Editor.WriteMessage("\n  复合计算: " + result.Value.Text + " = " + QuantityPanelBase.TrimZero(result.Value.Value) + result.Value.Unit
                                + "  |  关联 " + _handles.Count + " 个");
    }

    internal ObjectId WriteText(Database db, Point3d pt, string contents, string unit)
    {
        // 2.5 is used unless TEXTSIZE reads as a positive number; read failures are ignored.
        var height = 2.5;
        try
        {
            var ts = Convert.ToDouble(Application.GetSystemVariable("TEXTSIZE"), CultureInfo.InvariantCulture);
            if (ts > 0) height = ts;
        }
        catch { }
        // The using declarations dispose in reverse order, so the transaction is disposed before
        // the document lock is released.
        using var doclock = Application.DocumentManager.MdiActiveDocument?.LockDocument();
        using var txn = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)txn.GetObject(db.BlockTableId, OpenMode.ForRead);
        // The text always goes into model space, whatever space is current.
        var ms = (BlockTableRecord)txn.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var mtext = new MText { Contents = contents, TextHeight = height, Location = pt, Attachment = AttachmentPoint.MiddleCenter, Width = height * 40 };
        ms.AppendEntity(mtext);
        txn.AddNewlyCreatedDBObject(mtext, true);
        // The registered application names are ensured before any XData using them is written.
        XDataManager.EnsureRegApps(txn, "LinkedHandles", "QuantityType", "QuantityUnit");
        XDataManager.WriteLinkedHandles(mtext, txn, _handles.ToList());
        XDataManager.SetQuantityType(mtext, txn, XDataManager.FormatFormula(TypeExpression));
        XDataManager.SetQuantityUnit(mtext, txn, unit);
        txn.Commit();
        return mtext.ObjectId;
    }

    /// <summary>
    /// Any dimension other than 1–3 is treated as a count.
    /// </summary>
    private static string LabelOf(int dim) => dim switch { 1 => "长度", 2 => "面积", 3 => "体积", _ => "数量" };

    /// <summary>
    /// Counts carry no unit; the strings match the unit text that Compute strips before evaluating.
    /// </summary>
    private static string UnitOf(int dim) => dim switch { 1 => "m", 2 => "m2", 3 => "m3", _ => "" };
}
