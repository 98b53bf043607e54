/*
 * Converts takeoff item records between the in-memory NodeData shape and the name/value pairs of
 * an AutoCAD Xrecord, and produces display and formula values from them. BuildBuffer writes the
 * pairs and Parse reads them back, with the Wbs taken from the caller rather than from the record.
 * FieldValue checks the column definitions first, so formula columns are computed on each read and
 * never stored. Formulas pull raw row values through RowValue.
 */
using System.Text.RegularExpressions;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// NOD 欄位資料模型：欄名以 DXF 代碼 1000 字串存放，其後接值。
/// 固定欄位沿用固定欄名；其他自訂欄位動態存放。
/// ManualQty = 數量原始文字。
/// </summary>
public class NodeData
{
    public string Wbs;
    public string Name;
    public string Code;
    public string Conv;
    public string Params;
    public string Feature;
    public string Unit;
    public string Price;
    /// <summary>數量原始文字字串</summary>
    public string? ManualQty;
    /// <summary>其他自訂欄位：欄位名 → 值（含 Linked 項資料）</summary>
    public Dictionary<string, string> Xtra = new();

    /// <summary>
    /// Names that never go into Xtra. Qty and Amount appear here although they have no matching
    /// field, so a record key with either name is not treated as a user field.
    /// </summary>
    public static readonly string[] FixedFields =
        { "Wbs", "Name", "Code", "Conv", "Params", "Feature", "Unit", "Price", "Qty", "Amount", "ManualQty" };

    public static bool IsUserField(string field) => !FixedFields.Contains(field);

    /// <summary>欄位資料型別（查表面板定義；未定義者為 Text）。</summary>
    public static string DataTypeOf(List<ColumnDef> cols, string field)
    {
        // A null column list counts as empty. The first column with a matching Field decides the
        // type, and a blank DataType counts as Text.
        foreach (var c in cols ?? new())
            if (c.Field == field) return string.IsNullOrEmpty(c.DataType) ? "Text" : c.DataType;
        return "Text";
    }

    /// <summary>是否為公式欄（數值型且有公式）。</summary>
    public static bool IsFormulaField(List<ColumnDef> cols, string field)
    {
        foreach (var c in cols ?? new())
            if (c.Field == field) return c.DataType == "Number"
                && !string.IsNullOrEmpty(c.Formula);
        return false;
    }

    public static ResultBuffer BuildBuffer(NodeData nd, List<ColumnDef> cols)
    {
        var tvs = new List<TypedValue>();
        // Each field is passed to DictionaryManager.AppendPair as a name followed by its value.
        // Wbs is not written, because Parse gets it as a parameter.
        void Put(string field, string value)
        {
            DictionaryManager.AppendPair(tvs, field, value);
        }
        Put("Name",   nd.Name);
        Put("Code",   nd.Code);
        Put("Conv",   nd.Conv);
        Put("Params", nd.Params);
        Put("Feature", nd.Feature);
        Put("Unit",   nd.Unit);
        Put("Price",  nd.Price);
        // ManualQty is stored under the key Qty, and Parse maps Qty back to ManualQty.
        Put("Qty",    nd.ManualQty);
        // 使用者欄位：依欄名排序（穩定）；公式欄為計算值，不存
        foreach (var kv in nd.Xtra.OrderBy(k => k.Key, StringComparer.Ordinal))
            if (!IsFormulaField(cols, kv.Key))
                DictionaryManager.AppendPair(tvs, kv.Key, kv.Value, DataTypeOf(cols, kv.Key));
        return new ResultBuffer(tvs.ToArray());
    }

    public static NodeData Parse(Xrecord xrec, string wbs)
    {
        var vals = xrec.Data?.Cast<TypedValue>().ToList() ?? new List<TypedValue>();
        
        var nd = new NodeData { Wbs = wbs, Xtra = new() };
        // Reads the record two entries at a time as (name, value). A trailing entry with no
        // partner is ignored.
        for (int i = 0; i + 1 < vals.Count; i += 2)
        {
            if (vals[i].TypeCode != 1000)
                continue; // 跳過非欄名項

            var key = vals[i].Value?.ToString() ?? "";
            if (key.Length == 0)
                continue;
            var val = vals[i + 1].Value?.ToString() ?? "";
            switch (key)
            {
                case "Name":   nd.Name  = val; break;
                case "Code":   nd.Code  = val; break;
                case "Conv":   nd.Conv  = val; break;
                case "Params": nd.Params = val; break;
                case "Feature": nd.Feature = val; break;
                case "Unit":   nd.Unit  = val; break;
                case "Price":  nd.Price = val; break;
                case "Qty":    nd.ManualQty  = val; break;
                default:
                    // Keys named Wbs, Amount or ManualQty fall through to here and are dropped,
                    // since IsUserField rejects fixed names.
                    if (IsUserField(key))
                        nd.Xtra[key] = val;
                    break;
            }
        }
        return nd;
    }

    /// <summary>
    /// 欄位顯示/列印值；公式欄（數值型且有 Formula）即時計算，缺值以 0 帶入。
    /// </summary>
    public static string FieldValue(NodeData nd, string field, List<ColumnDef> cols)
    {
        // Formula columns win over stored values. For example, a Number column with formula
        // {L}*{W} is always computed, even when Xtra holds a value under that field.
        foreach (var c in cols)
            if (c.Field == field && c.DataType == "Number" && !string.IsNullOrEmpty(c.Formula))
                return ComputeFormula(nd, c.Formula!, cols);
        return field switch
        {
            "Wbs"   => nd.Wbs,
            "Code"  => nd.Code,
            "Name"  => nd.Name,
            "Feature" => nd.Feature,
            "Unit"  => nd.Unit,
            "Conv"  => nd.Conv,
            "Params" => nd.Params,
            "Qty"    => "",
            "Price" => nd.Price,
            "Amount" => "",
            _       => UserFieldValue(nd, field, cols),
        };
    }

    /// <summary>公式求值：{欄} 代入依型別取值（缺值 0），四則運算；無效時回空。</summary>
    public static string ComputeFormula(NodeData nd, string formula, List<ColumnDef> cols)
    {
        if (string.IsNullOrEmpty(formula)) return "";
        // Each {field} token is replaced by that field's raw value. A missing or non-numeric value
        // becomes 0, so with L="2.5" and W absent, "{L}*{W}" becomes "2.5*0".
        var s = Regex.Replace(formula, @"\{([^}]+)\}", m =>
        {
            var v = RowValue(nd, m.Groups[1].Value.Trim(), cols);
            return double.TryParse(v, out var d) ? d.ToString("R") : "0";
        });
        var r = DimensionalCalculator.Compute(s);
        // The first item of the result is rounded to at most three decimals, so 1.23456 shows as
        // "1.235". A null result gives "".
        return r.HasValue ? r.Value.Item1.ToString("0.###") : "";
    }

    public static string RowValue(NodeData nd, string field, List<ColumnDef> cols)
    {
        switch (field)
        {
            case "Wbs": return nd.Wbs;
            case "Code": return nd.Code;
            case "Name": return nd.Name;
            case "Feature": return nd.Feature;
            case "Unit": return nd.Unit;
            case "Conv": return nd.Conv;
            case "Price": return nd.Price;
            case "Qty": return nd.ManualQty ?? "";
        }
        // Values come back unconverted, so a YesNo field contributes 1 or 0 to a formula rather
        // than 是 or 否.
        return nd.Xtra.TryGetValue(field, out var v) ? v : "";
    }

    /// <summary>
    /// 使用者欄位顯示值：勾選型資料（YesNo）儲存 "1"/"0"，顯示轉為「是」/「否」。
    /// </summary>
    public static string UserFieldValue(NodeData nd, string field, List<ColumnDef> cols)
    {
        if (!nd.Xtra.TryGetValue(field, out var v)) return "";
        // 儲存 "1"/"0"；顯示轉「是」/「否」
        return DataTypeOf(cols, field) == "YesNo" ? (v == "1" ? "是" : "否") : v;
    }
}
