/*
 * Lists and creates table styles and multileader styles in the active drawing, and switches the
 * current multileader style. Each public method checks its JSON input first, then passes a
 * delegate to RunInDoc, and all database work happens inside transactions in that delegate.
 * Listing walks a style dictionary and marks the entry whose ObjectId equals the database's
 * current style; StyNameOf then resolves the current name. Creation either rejects an existing
 * name or removes the old record and writes a fresh one. Every outcome is an anonymous object with
 * an ok flag, and failures come from StyFail.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

// 样式库：#tools 填"自定义样式"这块空白。
//   · 表格样式 → 直接 DBDictionary.SetAt 写进表格样式字典。
//   · 多重引线样式 → MLeaderStyle.PostMLeaderStyleToDb 投递，投递后再打开读回尺寸。
//   · 当前多重引线样式 → 先写 CMLEADERSTYLE 系统变量，不行再直接写 db.MLeaderstyle（见 MLeaderStyleSetCurrent）。
public sealed partial class McpToolEngine
{
    public object TableStyleList(JsonElement args)
    {
        return RunInDoc(delegate
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return (object)StyFail("no_document", "没有打开的图纸"); }
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary td = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
                // The current style is matched by ObjectId, so an item is marked current only if
                // its dictionary entry points at that exact id.
                ObjectId curId = db.Tablestyle;
                List<object> items = new List<object>();
                int skipped = 0;
                // Entries that do not open as a TableStyle go into skipped rather than items, so
                // count plus skipped equals the number of dictionary entries.
                foreach (DBDictionaryEntry e in td)
                {
                    TableStyle ts = tr.GetObject(e.Value, OpenMode.ForRead) as TableStyle;
                    if (ts == null) { skipped++; continue; }   // 字典里偶见空引用/软删对象
                    items.Add(new
                    {
                        name = e.Key,
                        isCurrent = e.Value == curId,
                        // TableStyle 上没有"这条样式在本图有没有被改过"的标志，
                        // 这里永久返 null，避免"属性读不到当它是 false"的误读。
                        hasOverrides = (bool?)null,
                    });
                }
                // The current name is resolved while the transaction is still open, because
                // StyNameOf reads the style object through tr.
                string curName = StyNameOf(tr, curId);
                tr.Commit();
                return (object)new
                {
                    ok = true,
                    count = items.Count,
                    skipped = skipped,
                    current = curName,
                    items = items,
                    note = "hasOverrides 恒为 null：TableStyle 没有公开的\"是否有覆盖\"标志",
                };
            }
        });
    }

    public object TableStyleCreate(JsonElement args)
    {
        // A missing or whitespace-only name is rejected before any drawing work. Because of the
        // trim, " 算量表 " and "算量表" name the same style.
        string name = (GetS(args, "name", "") ?? "").Trim();
        if (name.Length == 0) { return StyFail("invalid_input", "缺少 name", "例如 {\"name\":\"算量表\"}"); }
        bool overwrite = StyFlag(args, "overwrite", false);
        return RunInDoc(delegate
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return (object)StyFail("no_document", "没有打开的图纸"); }
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The dictionary is opened for write up front because Remove and SetAt below may
                // both change it.
                DBDictionary td = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForWrite);
                bool existed = td.Contains(name);
                if (existed && !overwrite)
                {
                    // Returning without Commit means the transaction is disposed uncommitted and
                    // aborts, so the dictionary is left untouched.
                    return (object)StyFail("exists", "表格样式已存在：" + name,
                        "要重建同名样式请传 overwrite:true（会先删除旧记录）");
                }
                // overwrite 等价于"删旧 + 新建"。
                if (existed) { td.Remove(name); }
                // The new record starts from TableStyle defaults; nothing is carried over from a
                // record removed just above.
                TableStyle ts = new TableStyle();
                td.SetAt(name, ts);
                // SetAt puts the style in the dictionary and AddNewlyCreatedDBObject registers it
                // with the transaction; the ObjectId read next is taken only after both steps.
                tr.AddNewlyCreatedDBObject(ts, true);
                ObjectId newId = ts.ObjectId;
                tr.Commit();
                return (object)new
                {
                    // replaced is true only when an older record with the same name was removed
                    // first.
                    ok = true, name = name, replaced = existed,
                    handle = newId.IsNull ? null : newId.Handle.ToString(),
                };
            }
        });
    }

    // ────────────────────────── 多重引线样式 ──────────────────────────

    public object MLeaderStyleList(JsonElement args)
    {
        return RunInDoc(delegate
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return (object)StyFail("no_document", "没有打开的图纸"); }
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary md = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
                ObjectId curId = db.MLeaderstyle;
                List<object> items = new List<object>();
                int skipped = 0;
                foreach (DBDictionaryEntry e in md)
                {
                    MLeaderStyle ms = tr.GetObject(e.Value, OpenMode.ForRead) as MLeaderStyle;
                    if (ms == null) { skipped++; continue; }
                    items.Add(new
                    {
                        name = e.Key,
                        textHeight = StySafeD(() => ms.TextHeight),
                        arrowSize = StySafeD(() => ms.ArrowSize),
                        scale = StySafeD(() => ms.Scale),   // Scale 在 UI 里叫"比例"，也是最常用的微调口
                        leaderType = StySafeB(() => ms.EnableLanding),
                        isCurrent = e.Value == curId,
                    });
                }
                string curName = StyNameOf(tr, curId);
                tr.Commit();
                return (object)new { ok = true, count = items.Count, skipped = skipped, current = curName, items = items };
            }
        });
    }

    public object MLeaderStyleCreate(JsonElement args)
    {
        string name = (GetS(args, "name", "") ?? "").Trim();
        if (name.Length == 0) { return StyFail("invalid_input", "缺少 name", "例如 {\"name\":\"算量引线\",\"textHeight\":2.5,\"arrowSize\":2.5}"); }
        bool overwrite = StyFlag(args, "overwrite", false);
        // 只有显式传了（>0）才覆盖默认值
        double textHeight = GetD(args, "textHeight", 0.0);
        double arrowSize = GetD(args, "arrowSize", 0.0);
        return RunInDoc(delegate
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return (object)StyFail("no_document", "没有打开的图纸"); }
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary md = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForWrite);
                bool existed = md.Contains(name);
                if (existed && !overwrite)
                {
                    return (object)StyFail("exists", "多重引线样式已存在：" + name,
                        "要重建同名样式请传 overwrite:true（会先删除旧记录）");
                }

                if (existed) { md.Remove(name); }
                MLeaderStyle ms = new MLeaderStyle();
                // Sizes are set on the in-memory style before posting so the posted record carries
                // them. They are then written again after posting, on the stored record.
                if (textHeight > 0) { ms.TextHeight = textHeight; }
                if (arrowSize > 0) { ms.ArrowSize = arrowSize; }
                ObjectId newId;
                try
                {
                    // PostMLeaderStyleToDb adds the style to the database under name and returns
                    // its id. Unlike the table style path, the new object is not registered with
                    // AddNewlyCreatedDBObject here.
                    newId = ms.PostMLeaderStyleToDb(db, name);
                }
                catch (Exception ex)
                {
                    // Returning without Commit aborts tr, which also undoes the earlier md.Remove
                    // of an existing record.
                    return (object)StyFail("engine", "PostMLeaderStyleToDb 失败：" + ex.Message,
                        "多半是模板里 MLSTYLE 字典被锁或同名残留；先 MLeaderStyleList 确认没有同名项");
                }

                // 投递后再以写方式打开、补写尺寸并读回实际值：
                // 读回能当场证明"尺寸确实落库了"
                double? gotTextHeight = null;
                double? gotArrow = null;
                // changed stays false when both textHeight and arrowSize were 0 or less, because
                // then nothing is rewritten after posting.
                bool changed = false;
                try
                {
                    MLeaderStyle saved = tr.GetObject(newId, OpenMode.ForWrite) as MLeaderStyle;
                    if (saved != null)
                    {
                        if (textHeight > 0) { saved.TextHeight = textHeight; changed = true; }
                        if (arrowSize > 0) { saved.ArrowSize = arrowSize; changed = true; }
                        // The reported sizes are read from the stored record after the rewrite, so
                        // they include defaults when no size was given.
                        gotTextHeight = saved.TextHeight;
                        gotArrow = saved.ArrowSize;
                    }
                }
                catch (Exception ex)
                {
                    // 投递的对象可能不属于当前 tr，读回会失败。
                    // 样式本身已落库（newId 有效），所以整体仍是 ok:true，只是读回不到。
                    tr.Commit();
                    // The commit just above keeps the removal of any old record and the posted
                    // style, even though the read-back failed.
                    return (object)new
                    {
                        ok = true,
                        name = name, replaced = existed,
                        handle = newId.IsNull ? null : newId.Handle.ToString(),
                        readBackUnavailable = ex.Message,
                        note = "样式已建，但读回失败（投递对象可能不在当前事务）；值以投递前设置为准",
                    };
                }

                tr.Commit();
                return (object)new
                {
                    ok = true,
                    name = name, replaced = existed,
                    handle = newId.IsNull ? null : newId.Handle.ToString(),
                    patchedAfterPost = changed, textHeight = gotTextHeight, arrowSize = gotArrow,
                };
            }
        });
    }

    public object MLeaderStyleSetCurrent(JsonElement args)
    {
        string name = (GetS(args, "name", "") ?? "").Trim();
        if (name.Length == 0) { return StyFail("invalid_input", "缺少 name", null); }
        return RunInDoc(delegate
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return (object)StyFail("no_document", "没有打开的图纸"); }
            Database db = doc.Database;

            // 先在事务里确认样式确实存在
            ObjectId targetId;
            // The first transaction only checks that the style exists and captures its id; it is
            // committed and closed before the system variable is touched.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary md = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
                if (!md.Contains(name))
                {
                    return (object)StyFail("not_found", "没有这个多重引线样式：" + name,
                        "先 MLeaderStyleList 看现有名字（大小写敏感）");
                }
                // The dictionary indexer returns object; the cast keeps the ObjectId for the
                // database fallback further down.
                targetId = (ObjectId)md[name];
                tr.Commit();
            }

            // ═══ 切样式先走 CMLEADERSTYLE 系统变量，直接写 db.MLeaderstyle 只作兜底 ═══
            bool ok = false; string via = "CMLEADERSTYLE";
            Exception lastErr = null;
            // CMLEADERSTYLE 切换在锁敏感会话里可能需要重试才会真落库
            for (int attempt = 0; attempt < 3 && !ok; attempt++)
            {
                if (attempt > 0) { System.Threading.Thread.Sleep(200); }
                try
                {
                    // Any exception counts as a failed attempt and is kept in lastErr for the
                    // partial message; the first success ends the loop.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMLEADERSTYLE", name);
                    ok = true;
                }
                catch (Exception ex) { ok = false; lastErr = ex; }
            }
            if (!ok)
            {
                // 兜底：直接写 Database
                via = "db.MLeaderstyle";
                // Reached only when all three system variable attempts threw. via is changed first
                // so the result names this path.
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        db.MLeaderstyle = targetId;
                        tr.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // kind partial means the style was found but neither path switched it; the
                    // message joins the last system variable error and the database error.
                    return (object)new
                    {
                        ok = false, kind = "partial",
                        name = name, via = via,
                        message = "样式存在但切换未完成：CMLEADERSTYLE → " + (lastErr == null ? "?" : lastErr.Message)
                            + "；db.MLeaderstyle → " + ex.Message,
                        hint = "刚创建的样式需要过一会儿再切（或先保存图纸）；既有样式（如 Standard）可正常切换",
                    };
                }
            }

            string curName;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The current name is read back from the database in a fresh transaction,
                // whichever path ran.
                curName = StyNameOf(tr, db.MLeaderstyle);
                tr.Commit();
            }
            return (object)new
            {
                // ok is true if the system variable write succeeded, or if the read-back name
                // equals name when case is ignored. After a successful db.MLeaderstyle fallback,
                // current equals name, so ok is true while sysvarWritten stays false.
                ok = ok || string.Equals(curName ?? "", name, StringComparison.OrdinalIgnoreCase),
                name = name, current = curName, sysvarWritten = ok, via = via,
            };
        });
    }
}
