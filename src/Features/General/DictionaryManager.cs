// 命名对象字典（NOD）下各子字典的读写助手，以及清单树 WBS 路径（1、1.2、2.1.3）的排序与换键运算。
// 子字典里的 Xrecord 以「字段名(1000) + 值」成对存放。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class DictionaryManager
{
    // ── 子字典 ──

    /// <summary>只读打开 NOD 下名为 key 的子字典；不存在返回 null。</summary>
    public static DBDictionary? TryOpenForRead(Transaction tr, Database database, string key) =>
        TryOpen(tr, database, key, OpenMode.ForRead);

    /// <summary>写打开 NOD 下名为 key 的子字典；不存在返回 null。</summary>
    public static DBDictionary? TryOpenForWrite(Transaction tr, Database database, string key) =>
        TryOpen(tr, database, key, OpenMode.ForWrite);

    private static DBDictionary? TryOpen(Transaction tr, Database database, string key, OpenMode mode)
    {
        if (tr == null || database == null) return null;
        var root = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!root.Contains(key)) return null;
        return tr.GetObject(root.GetAt(key), mode) as DBDictionary;
    }

    /// <summary>写打开 NOD 下名为 key 的子字典，不存在时新建。</summary>
    public static DBDictionary GetOrCreateForWrite(Transaction tr, Database database, string key)
    {
        var existing = TryOpenForWrite(tr, database, key);
        if (existing != null) return existing;
        var root = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
        var dict = new DBDictionary();
        root.SetAt(key, dict);
        tr.AddNewlyCreatedDBObject(dict, true);
        return dict;
    }

    /// <summary>从 NOD 删除名为 key 的子字典（连同其中的条目）。</summary>
    public static void Remove(Transaction tr, Database database, string key)
    {
        var root = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!root.Contains(key)) return;
        var id = root.GetAt(key);
        root.UpgradeOpen();
        root.Remove(key);
        if (tr.GetObject(id, OpenMode.ForWrite) is DBObject obj && !obj.IsErased) obj.Erase();
    }

    /// <summary>字典里满足 filter 的条目键。</summary>
    public static HashSet<string> GetKeys(DBDictionary dict, Func<string, bool>? filter = null)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (DBDictionaryEntry entry in dict)
            if (filter == null || filter(entry.Key)) keys.Add(entry.Key);
        return keys;
    }

    // ── 字段对 ──

    /// <summary>追加一对「字段名 + 值」；Number 型且能解析的值存为实数，其余存为字符串（null 存为空串）。</summary>
    public static void AppendPair(List<TypedValue> tvs, string field, string? value, string dataType = "Text")
    {
        tvs.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, field ?? ""));
        if (dataType == "Number" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            tvs.Add(new TypedValue((int)DxfCode.ExtendedDataReal, number));
        else
            tvs.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, value ?? ""));
    }

    /// <summary>按对读出 Xrecord 的「字段名 + 值」；名字不是字符串项的一对整体跳过。</summary>
    public static List<(string Field, string Value)> ReadPairs(Xrecord xrec)
    {
        var result = new List<(string, string)>();
        var vals = xrec?.Data?.Cast<TypedValue>().ToList() ?? new List<TypedValue>();
        for (int i = 0; i + 1 < vals.Count; i += 2)
        {
            if (vals[i].TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
            var field = vals[i].Value?.ToString() ?? "";
            if (field.Length == 0) continue;
            result.Add((field, Convert.ToString(vals[i + 1].Value, CultureInfo.InvariantCulture) ?? ""));
        }
        return result;
    }

    // ── WBS 路径 ──

    /// <summary>按层级逐段数值比较：1.2 &lt; 1.10 &lt; 2；前缀在前（1 &lt; 1.1）。</summary>
    public static int ComparePath(string a, string b)
    {
        var pa = (a ?? "").Split('.');
        var pb = (b ?? "").Split('.');
        for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            bool na = long.TryParse(pa[i], out var va), nb = long.TryParse(pb[i], out var vb);
            int c = na && nb ? va.CompareTo(vb) : string.CompareOrdinal(pa[i], pb[i]);
            if (c != 0) return c;
        }
        return pa.Length.CompareTo(pb.Length);
    }

    private static string ParentOf(string wbs)
    {
        int dot = wbs.LastIndexOf('.');
        return dot < 0 ? "" : wbs.Substring(0, dot);
    }

    private static long LastSegment(string wbs) =>
        long.TryParse(wbs.Substring(wbs.LastIndexOf('.') + 1), out var n) ? n : 0;

    /// <summary>parent 下一个未用的子编码：已有 1.1、1.2 时返回 1.3；parent 为空时是顶级编号。</summary>
    public static string NextChild(string parentWbs, IEnumerable<string> keys)
    {
        parentWbs ??= "";
        long max = 0;
        foreach (var k in keys ?? Enumerable.Empty<string>())
            if (ParentOf(k) == parentWbs) max = Math.Max(max, LastSegment(k));
        return (parentWbs.Length > 0 ? parentWbs + "." : "") + (max + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>升级：成为父节点的兄弟，排在祖父下的最后；顶级节点返回 null。</summary>
    public static string? PromoteTarget(IEnumerable<string> keys, string wbs)
    {
        string parent = ParentOf(wbs);
        if (parent.Length == 0) return null;
        return NextChild(ParentOf(parent), keys);
    }

    /// <summary>降级：成为前一个兄弟的最后一个子节点；没有前兄弟返回 null。</summary>
    public static string? DemoteTarget(IEnumerable<string> keys, string wbs)
    {
        string parent = ParentOf(wbs);
        var list = keys.ToList();
        string? previous = list.Where(k => ParentOf(k) == parent && ComparePath(k, wbs) < 0)
            .OrderBy(k => k, Comparer<string>.Create(ComparePath)).LastOrDefault();
        if (previous == null) return null;
        // the node's own subtree does not count as children of the new parent
        return NextChild(previous, list.Where(k => k != wbs && !k.StartsWith(wbs + ".", StringComparison.Ordinal)));
    }

    /// <summary>互换两棵子树的前缀：a 及其子孙换成 b 开头，b 及其子孙换成 a 开头，其余不变。</summary>
    public static string SwapPrefix(string wbs, string a, string b)
    {
        if (wbs == a) return b;
        if (wbs == b) return a;
        if (wbs.StartsWith(a + ".", StringComparison.Ordinal)) return b + wbs.Substring(a.Length);
        if (wbs.StartsWith(b + ".", StringComparison.Ordinal)) return a + wbs.Substring(b.Length);
        return wbs;
    }

    /// <summary>
    /// 按 map 给满足 filter 的条目换键（同一 Xrecord 挂到新键下）。新键与未移动的条目冲突时不做任何修改，返回提示文字；成功返回 null。
    /// </summary>
    public static string? Rekey(DBDictionary dict, Transaction tr, Func<string, string> map, Func<string, bool> filter)
    {
        var moves = new List<(string OldKey, string NewKey, ObjectId Id)>();
        var staying = new HashSet<string>(StringComparer.Ordinal);
        foreach (DBDictionaryEntry entry in dict)
        {
            if (filter != null && !filter(entry.Key)) { staying.Add(entry.Key); continue; }
            string newKey = map(entry.Key);
            if (newKey == entry.Key) staying.Add(entry.Key);
            else moves.Add((entry.Key, newKey, entry.Value));
        }
        if (moves.Count == 0) return null;
        var conflict = moves.FirstOrDefault(m => staying.Contains(m.NewKey));
        if (conflict.NewKey != null) return "目标编码已存在：" + conflict.NewKey;

        if (!dict.IsWriteEnabled) dict.UpgradeOpen();
        // all old keys go first, so moved keys may take each other's place
        foreach (var m in moves) dict.Remove(m.OldKey);
        foreach (var m in moves) dict.SetAt(m.NewKey, tr.GetObject(m.Id, OpenMode.ForWrite));
        return null;
    }
}
