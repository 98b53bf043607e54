/*
 * Implements the add-in's maintenance commands. Each command takes the active document, returns
 * silently if there is none, hands the work to QtoMaintenance, QtoCatalog, QtoRelationsStore or
 * Model3DTypeLibrary, and prints the returned result and follow-up hints to the command line.
 * MaintenanceMenu is a keyword menu that calls the same static methods, so every action also runs
 * as its own command. Three private helpers are shared. AskPath reads a string with a fallback,
 * DefaultTypesPath puts an exchange file next to the drawing, and InferTypeIdFromSelection takes a
 * single typeId from the preselected entities. Commands that report catalog contents call
 * Invalidate and then EnsureLoaded first, so the figures come from a fresh load for this drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 数据维护命令：类型库初始化 / 迁移 / ID 重排 / 导出导入 / 扣减关系。
/// 让「已经画好但没绑定定义库」的图纸也能算。
/// </summary>
internal static class QtoMaintenanceCommands
{
    /// <summary>数据维护总入口。</summary>
    [CadCommand("QTOFIX")]
    public static void MaintenanceMenu()
    {
        // Every command opens this way: when no document is active, for example with all drawings
        // closed, it returns without printing anything.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;

        // 选项顺序里把最常用的放前面（默认回车就是它）。
        var catalog = new (string kw, string zh, Action run)[]
        {
            ("Types", "初始化类型库（QTOINITTYPES）", InitTypes),
            ("Upgrade", "迁移/补类型到 Q2（QTOUPGRADETYPES）", UpgradeTypes),
            ("Ids", "重排 ID（QTOFIXIDS）", FixIds),
            ("ExportTypes", "导出类型库（QTOEXPORTTYPES）", ExportTypes),
            ("ImportTypes", "导入类型库（QTOIMPORTTYPES）", ImportTypes),
            ("Deduct", "重建扣减关系（QTODEDUCT）", BuildDeductions),
            ("List", "看类型清单（QTOTYPELIST）", ListTypes),
            ("Codes", "填类型编码（QTOTYPECODES）", SetTypeCodes),
            ("ExportCatalog", "导出清单库（QTOEXPORTCATALOG）", ExportCatalog),
            ("RuleSet", "绑定定额集（QTORULESET）", RuleSet),
        };
        // Each keyword comes from the catalog tuples, and the bracketed prompt text lists display
        // words in the same order. catalog[0] is the default, so pressing Enter runs InitTypes.
        // QTOCATALOG (ShowCatalog) is not in this menu and runs only as its own command.
        var opts = new PromptKeywordOptions("\n[算量] 数据维护 [初始化/迁移/重排ID/导出类型/导入类型/扣减/清单/编码/导出库/定额集]");
        foreach (var c in catalog) opts.Keywords.Add(c.kw);
        opts.Keywords.Default = catalog[0].kw;
        opts.AppendKeywordsToMessage = true;

        var picked = ed.GetKeywords(opts);
        if (picked.Status != PromptStatus.OK) return; // 取消只退出，不闪退

        // The catalog holds value tuples, so a miss gives the default tuple rather than null. That
        // default has a null run, which is why the check below tests entry.run.
        var entry = catalog.FirstOrDefault(c => c.kw == picked.StringResult);
        if (entry.run is null) { ed.WriteMessage("\n[算量] 未识别：" + picked.StringResult); return; }
        entry.run();
    }

    /// <summary>QTOUPGRADETYPES：老类型 → 3D 类型，并把"补类型"落盘成定义。</summary>
    [CadCommand("QTOUPGRADETYPES")]
    public static void UpgradeTypes()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        // The result is printed through its string form, followed by each note on its own line.
        // The hint about filling codes appears only when Migrated is above zero.
        var r = QtoMaintenance.Migrate(doc.Database);
        doc.Editor.WriteMessage($"\n  QTOUPGRADETYPES → {r}");
        foreach (var n in r.Notes)
            doc.Editor.WriteMessage("\n    · " + n);
        if (r.Migrated > 0)
            doc.Editor.WriteMessage("\n  提示：迁移只搬定义不改几何；清单口径请用 QTOEXPORTTYPES 导出后在类型库里填编码。");
    }

    /// <summary>QTOINITTYPES：只补没有的类型（不动已有的）。</summary>
    [CadCommand("QTOINITTYPES")]
    public static void InitTypes()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        // Existing types are left alone, so Created counts only the types added on this run. Zero
        // means the library was already complete.
        var r = QtoMaintenance.EnsureTypes(doc.Database);
        doc.Editor.WriteMessage($"\n  QTOINITTYPES → {r}");
        if (r.Created > 0)
            doc.Editor.WriteMessage("\n  补出来的类型没有清单编码（不猜口径）：请在类型库里填。");
    }

    /// <summary>QTOFIXIDS：重复/缺失 ID 重排（几何不动）。</summary>
    [CadCommand("QTOFIXIDS")]
    public static void FixIds()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        // Renamed counts the duplicate or missing IDs that were given new values. When it is zero,
        // only the summary line is printed.
        var r = QtoMaintenance.FixIds(doc.Database);
        doc.Editor.WriteMessage($"\n  QTOFIXIDS → {r}");
        if (r.Renamed > 0)
            doc.Editor.WriteMessage("\n  重复 ID 已重排（保留第一个，其余新分配）—— 几何未动，仅影响追溯。");
    }

    /// <summary>QTOEXPORTTYPES：导出类型库到文件。</summary>
    [CadCommand("QTOEXPORTTYPES")]
    public static void ExportTypes()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        // AskPath returns the trimmed input, this non-null fallback, or null on cancel, which ends
        // the command; so path! below is never null.
        var defaultPath = DefaultTypesPath(doc.Database);
        string? path = AskPath(doc.Editor, "\n导出类型库到 <文件>：", defaultPath, nullOnCancel: true);
        if (path is null) return;
        // The count is only reported when err is null; a non-null err means failure and n is
        // ignored.
        int n = QtoMaintenance.ExportTypes(doc.Database, path!, out string? err);
        doc.Editor.WriteMessage(err is null
            ? $"\n  QTOEXPORTTYPES → {n} 条类型已写入 {path}"
            : "\n  导出失败：" + err);
    }

    /// <summary>QTOIMPORTTYPES：从文件导入类型库。</summary>
    [CadCommand("QTOIMPORTTYPES")]
    public static void ImportTypes()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        string? path = AskPath(doc.Editor, "\n从 <文件> 导入类型库：", DefaultTypesPath(doc.Database), nullOnCancel: true);
        if (path is null) return;
        // The rejected count is added to the message only when it is above zero. The message text
        // gives the reason as records failing typeId/kind validation.
        int n = QtoMaintenance.ImportTypes(doc.Database, path!, out int rejected, out string? err);
        doc.Editor.WriteMessage(err is not null
            ? "\n  导入失败：" + err
            : $"\n  QTOIMPORTTYPES → 应用 {n} 条" + (rejected > 0 ? $"，拒绝 {rejected} 条（typeId/kind 校验未过）" : string.Empty));
    }

    /// <summary>QTODEDUCT：重建扣减关系并存入图纸。</summary>
    [CadCommand("QTODEDUCT")]
    public static void BuildDeductions()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        // The Generated and NoDirectionRule counters on the result decide which of the two hints
        // below are printed. Both can appear together; a note (nothing stored) replaces the first.
        var r = QtoRelationsStore.Generate(doc.Database, 1.0);
        doc.Editor.WriteMessage($"\n  QTODEDUCT → {r}");
        if (r.Note != null) doc.Editor.WriteMessage("\n  " + r.Note);
        else if (r.Generated > 0)
            doc.Editor.WriteMessage("\n  关系已存入图纸（CADQTO_RELATIONS）；一键汇总会按 netness=net 自动扣。");
        if (r.NoDirectionRule > 0)
            doc.Editor.WriteMessage("\n  有贴面对没有方向规则（不知道该谁扣谁）—— 方向必须显式，不猜。");
    }


    /// <summary>QTOTYPELIST：看图纸里的类型和清单编码（算不出量的常见原因一眼看出）。</summary>
    [CadCommand("QTOTYPELIST")]
    public static void ListTypes()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database; var ed = doc.Editor;
        // 清单库是外部数据：先装上再统计
        QtoCatalog.Invalidate(); QtoCatalog.EnsureLoaded(db);
        // The survey yields one entry per type with its entity count. Through the out parameter it
        // also gives the number of entities whose typeId has no matching type record.
        var usage = QtoMaintenance.SurveyTypes(db, out int danglingEntities);

        // This count drives both the headline and the "next step" hints at the end.
        int missing = usage.Count(t => t.MissingCodes);
        ed.WriteMessage($"\n  QTOTYPELIST → 类型 {usage.Count} 条，其中 {missing} 条**缺清单编码**（缺编码 = 算不出量）");
        ed.WriteMessage("\n  类型ID                          kind            图元  清单编码");
        foreach (var t in usage)
        {
            // 缺编码的明确写出"（空）"
            string codes = t.MissingCodes ? "（空）" : string.Join("+", t.Record!.Codes);
            // The alignment specifiers pad typeId to 30 columns and kind to 14, and right-align
            // the count in 4, so rows line up under the header. Codes are joined with "+", so
            // ["4-1-24","4-5-18"] prints as 4-1-24+4-5-18. Record is read with ?. because it may
            // be null.
            ed.WriteMessage($"\n  {t.Record?.TypeId ?? "",-30} {t.Record?.Kind ?? "",-14} {t.Entities,4}  {codes}");
        }
        if (danglingEntities > 0)
            ed.WriteMessage($"\n  ⚠ {danglingEntities} 个图元引用的 typeId 在类型库里不存在 —— 跑 QTOINITTYPES 补建");
        if (missing > 0)
        {
            ed.WriteMessage("\n  下一步：选中构件后跑 QTOTYPECODES（会自动带出它的 typeId），或直接 QTOTYPECODES 输入 typeId。");
            ed.WriteMessage("\n  编码见 QTOCATALOG 的清单库（内置 " + QtoCatalog.Count + " 条）。");
        }
    }

    /// <summary>
    /// QTOTYPECODES：给一个 typeId 设清单编码。
    /// 码空格/逗号分隔（"4-1-24 4-5-18"），不输入=清空。未收录的也允许填 —— 写入时提示。
    /// </summary>
    [CadCommand("QTOTYPECODES")]
    public static void SetTypeCodes()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database; var ed = doc.Editor;

        // ① 选中构件会带出它的 typeId，省得手抄（最常见的入口）
        string? typeId = InferTypeIdFromSelection(doc);
        // The prompt is used only when the selection gave no single typeId. On cancel, AskPath
        // returns the empty fallback, so the whitespace check covers both cancel and blank input.
        if (typeId is null)
        {
            typeId = AskPath(ed, "\n输入 typeId（QTOTYPELIST 可看全部）：", string.Empty);
            if (string.IsNullOrWhiteSpace(typeId))
            {
                ed.WriteMessage("\n  已取消：没有 typeId。先 QTOTYPELIST 看看有哪些类型。");
                return;
            }
        }
        // Codes can only be attached to an existing type, so the command stops here before asking
        // for codes.
        if (Model3DTypeLibrary.Get(db, typeId) is null)
        {
            ed.WriteMessage($"\n  类型 {typeId} 不存在 —— 先建模（会自动建类型）或跑 QTOINITTYPES 补建。");
            return;
        }

        // ② 码：空格/逗号分隔；空=清空。
        string? raw = AskPath(ed, $"\n{typeId} 的清单编码（逗号/空格分隔，回车=清空）：", string.Empty, nullOnCancel: true);
        if (raw is null) return;
        // Pressing Enter returns the empty fallback, and ParseCodes receives that as raw.
        var codes = QtoMaintenance.ParseCodes(raw);

        // Unknown lists the codes the catalog does not contain; they are still written. Ok
        // controls the closing hint.
        var r = QtoMaintenance.SetCodes(db, typeId, null, codes);
        ed.WriteMessage($"\n  QTOTYPECODES → {r}");
        if (r.Unknown.Count > 0)
            ed.WriteMessage("\n  ⚠ 未收录的编码已写入，但求值时会显示「清单库未收录」—— 等定额更新或改 QTOCATALOG 的外部库。");
        if (r.Ok)
            ed.WriteMessage("\n  提示：跑 HZTJ 看结果；`net` 项要先跑 QTODEDUCT 生成扣减关系。");
    }

    /// <summary>QTOEXPORTCATALOG：把当前内置清单导出成文件 — 是复制出来改、不是让改内置。</summary>
    [CadCommand("QTOEXPORTCATALOG")]
    public static void ExportCatalog()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database; var ed = doc.Editor;
        // When the drawing has no binding, the built-in rule set name is used. It serves only to
        // build the default file name.
        string ruleSet = Model3DTypeLibrary.GetRuleSetId(db) ?? "GB50854-2013";
        string defaultPath = "catalog.json";
        // For a saved drawing at <dir>/a.dwg bound to X, the default becomes <dir>/CadQto/X.json.
        // For an unsaved drawing, or if reading Filename throws, "catalog.json" in the current
        // directory remains.
        try
        {
            string fn = db.Filename;
            if (!string.IsNullOrWhiteSpace(fn))
                defaultPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fn) ?? ".", "CadQto", ruleSet + ".json");
        }
        catch { }
        string? path = AskPath(ed, "\n导出清单库到 <文件>：", defaultPath, nullOnCancel: true);
        if (path is null) return;
        // exportedRuleSet is what the export reports it wrote. The message prints that value
        // rather than the ruleSet used for the default path.
        int n = QtoMaintenance.ExportCatalog(db, path!, out string? exportedRuleSet, out string? err);
        ed.WriteMessage(err is null
            ? $"\n  QTOEXPORTCATALOG → {n} 条编码（ruleSetId={exportedRuleSet}）已写入 {path}"
            : "\n  导出失败：" + err);
        if (err is null)
            ed.WriteMessage("\n  改完放进 <dwg目录>/CadQto/ 并把图纸 ruleSetId 指过去（或设 CADQTO_CATALOG 环境变量）。");
    }

    /// <summary>QTORULESET：查看/绑定 ruleSetId。</summary>
    [CadCommand("QTORULESET")]
    public static void RuleSet()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database; var ed = doc.Editor;

        // Null means the drawing has no binding, and the message says the built-in set is used.
        string? current = Model3DTypeLibrary.GetRuleSetId(db);
        ed.WriteMessage("\n  当前定额集：" + (current ?? "（未绑定，按内置 GB50854-2013）"));
        ed.WriteMessage("\n  内置版本：GB50854-2013");
        // Cancel or blank input leaves the binding unchanged.
        string? pick = AskPath(ed, "\n新的 ruleSetId（回车=不改）：", string.Empty);
        if (string.IsNullOrWhiteSpace(pick)) return;

        try
        {
            // If SetRuleSetId throws, Commit is never reached, and disposing the uncommitted
            // transaction aborts the change. The user then sees the exception type and message.
            using var tr = db.TransactionManager.StartTransaction();
            Model3DTypeLibrary.SetRuleSetId(tr, db, pick!.Trim());
            tr.Commit();
        }
        catch (System.Exception e)
        {
            ed.WriteMessage("\n  写入失败：" + e.GetType().Name + " " + e.Message);
            return;
        }
        // 装载一次，把"绑了但找不到文件"当场说清 —— 这是典型的误以为绑了就能用
        QtoCatalog.Invalidate(); QtoCatalog.EnsureLoaded(db);
        // LastLoadNote comes from the reload just above, so it shows at once whether the bound
        // file was actually found.
        ed.WriteMessage($"\n  QTORULESET → 已绑定 {pick!.Trim()}");
        ed.WriteMessage("\n  装载：" + QtoCatalog.LastLoadNote);
        ed.WriteMessage($"\n  提示：文件应放在 <dwg目录>/CadQto/{pick.Trim()}.json（或设环境变量 CADQTO_CATALOG）。");
    }

    /// <summary>QTOCATALOG：查清单库+定额集（一眼看出"内置的还是图纸绑的"）。</summary>
    [CadCommand("QTOCATALOG")]
    public static void ShowCatalog()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var db = doc.Database; var ed = doc.Editor;
        // The catalog is reloaded so the counts and load note match this drawing's current
        // binding.
        QtoCatalog.Invalidate(); QtoCatalog.EnsureLoaded(db);

        ed.WriteMessage($"\n  清单库：{QtoCatalog.Count} 条编码、{QtoCatalog.RuleCount} 条扣减规则");
        ed.WriteMessage("\n  装载：" + QtoCatalog.LastLoadNote);
        ed.WriteMessage("\n  定额集：" + (Model3DTypeLibrary.GetRuleSetId(db) ?? "（未绑定）"));
        ed.WriteMessage("\n  类型库：" + Model3DTypeLibrary.ListTypeIds(db).Count + " 条");
        // These relations are read from the drawing. An empty list prints the hint to run
        // QTODEDUCT.
        var rels = QtoRelationsStore.Load(db);
        ed.WriteMessage("\n  扣减关系：" + rels.Count + " 条" + (rels.Count == 0 ? "（跑 QTODEDUCT 生成）" : string.Empty));
    }

    /// <summary>选中集里的构件归属哪个类型 —— 只有唯一时才返回，避免给错构件设错编码。</summary>
    private static string? InferTypeIdFromSelection(Document doc)
    {
        try
        {
            // Only a selection made before the command is used. With nothing preselected, the
            // status is not OK and the method returns null.
            var psr = doc.Editor.SelectImplied();   // 不弹提示：有选中就用，没有也不催
            if (psr.Status != PromptStatus.OK || psr.Value is null) return null;

            var ids = new List<string>();
            using var tr = doc.Database.TransactionManager.StartTransaction();
            // Each entity is checked under every payload app, so one entity can add several
            // typeIds. Duplicates are dropped case-insensitively: "Wall" and "wall" count once,
            // and the first spelling is kept.
            foreach (ObjectId id in psr.Value.GetObjectIds())
            {
                if (id.IsErased) continue;
                Entity? ent;
                // Entities that fail to open are skipped rather than aborting the whole inference.
                try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (ent is null) continue;
                foreach (string app in CadData.PayloadApps)
                {
                    if (Model3DXData.TryRead(ent, app, out var r2)
                        && !string.IsNullOrWhiteSpace(r2.TypeId)
                        && !ids.Contains(r2.TypeId!, StringComparer.OrdinalIgnoreCase))
                        ids.Add(r2.TypeId!);
                }
            }
            // The transaction only reads, and it is committed before the result is examined.
            tr.Commit();

            // One type returns that type. Several types are listed and then give null, so the
            // caller asks for input; no typeIds give null silently.
            if (ids.Count == 1) return ids[0];
            if (ids.Count > 1)
            {
                doc.Editor.WriteMessage($"\n  选中的构件属于 {ids.Count} 个类型，不能确定给谁设编码：");
                foreach (var t in ids) doc.Editor.WriteMessage("\n    · " + t);
                doc.Editor.WriteMessage("\n  请只选同一类型的构件，或直接输入 typeId。");
            }
            return null;
        }
        catch
        {
            // Any exception makes the caller fall back to typed input.
            return null;
        }
    }

    /// <summary>默认交换文件路径：图纸目录/图纸名.types.json。</summary>
    private static string DefaultTypesPath(Database db)
    {
        try
        {
            // For <dir>/plan.dwg this gives <dir>/plan.types.json. An empty Filename, or an
            // exception while reading it, falls through to "types.json" in the current directory.
            string? fn = db?.Filename;
            if (!string.IsNullOrWhiteSpace(fn))
                return System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(fn) ?? ".",
                    System.IO.Path.GetFileNameWithoutExtension(fn) + ".types.json");
        }
        catch
        {
            // 图纸未保存时拿不到路径 → 用当前目录兜底
        }
        return "types.json";
    }

    /// <summary>命令行要路径（允许空格、带引号也行）；取消/空输入返回默认值（nullOnCancel 时取消返回 null）。</summary>
    private static string? AskPath(Editor ed, string prompt, string fallback, bool nullOnCancel = false)
    {
        try
        {
            // AllowSpaces lets paths containing spaces be entered. UseDefaultValue offers the
            // fallback as the Enter default.
            var opt = new PromptStringOptions(prompt)
            {
                AllowSpaces = true,
                DefaultValue = fallback,
                UseDefaultValue = true,
            };
            var r = ed.GetString(opt);
            if (nullOnCancel && r.Status == PromptStatus.Cancel) return null;
            // Whitespace is trimmed first and then surrounding quotes, so "\"my types.json\""
            // becomes my types.json.
            if (r.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(r.StringResult))
                return r.StringResult.Trim().Trim('"');
        }
        catch
        {
            // 允许无命令行环境（脚本化）兜底
        }
        // A non-OK status, blank input or an exception all end here with the fallback.
        return fallback;
    }
}
