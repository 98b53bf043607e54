/*
 * Audits the active drawing without writing to it and reports a list of check rows plus a capped
 * penalty score. It also declares the helper types the engine uses for command driving, drawing
 * comparison, unit context and 2D curve math. The audit first reuses the zero-length and duplicate
 * tools by passing them fixed JSON arguments and reading back their JSON replies. It then walks
 * every entity of every space in one transaction and the layer and block tables in two more,
 * committing each. Every finding goes through the local AddCheck into the shared items list, and
 * the counters gathered along the way feed the score at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // 图纸质量检查：每条只统计、附句柄，不碰图纸。分数只作排序，不作质量标准。
    private object QaHealthReportCore()
    {
        // Without an active document nothing can be read, so the method returns the failure object
        // at once instead of an empty report.
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return StyFail("no_document", "没有打开的图纸", null);
        }

        Database db = doc.Database;
        var items = new List<Dictionary<string, object>>();

        // -1 marks a count that could not be read; the score treats any negative value as no
        // penalty, and the counts object reports it as -1.
        int zero_count = -1, dup_count = -1;

        // ① 零长曲线：委托现成的 quality_zero_length 而不是再写一遍，两个工具说同一个数；space 固定为 "all"。
        try
        {
            // This check depends only on the reply's fields count, items[].handle and
            // scannedCurves; the -1 given for count is what the detail text below reads as an
            // unreadable count.
            object sub = QaZeroLength(StyArg("{\"space\":\"all\",\"limit\":20}"));
            JsonElement zr = StyToJson(sub);
            zero_count = StyJsInt(zr, "count", -1);
            List<string> zero_ev = new List<string>();
            // Items without a handle are skipped, so evidence can hold fewer handles than the
            // reply's items.
            if (zr.TryGetProperty("items", out JsonElement zi) && zi.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement x in zi.EnumerateArray())
                {
                    string h = StyJsStr(x, "handle");
                    if (h != null)
                    {
                        zero_ev.Add(h);
                    }
                }
            }
            Dictionary<string, Object> ze = new Dictionary<string, Object>();
            ze["evidence"] = zero_ev.ToArray();
            // scannedCurves is copied only when it is a JSON number, so the row lacks the key
            // rather than carrying a value of another type.
            if (zr.TryGetProperty("scannedCurves", out JsonElement zs) && zs.ValueKind == JsonValueKind.Number)
            {
                ze["scannedCurves"] = zs.GetInt32();
            }
            AddCheck("零长度曲线", zero_count, zero_count < 0
                ? "读不到 count（QaZeroLength 返回结构变了）"
                : zero_count == 0 ? "没有发现" : "证据只给前 20 个句柄；修法见 quality_zero_length 的 hint", ze);
        }
        catch (Exception e)
        {
            // On any exception the row's value is null and zero_count stays -1, which costs no
            // score.
            AddCheck("零长度曲线", null, "quality_zero_length 调用失败：" + e.Message, null);
        }

        // ② 重复实体：委托 quality_duplicate，容差 1e-6；只统计不删除。
        try
        {
            object sub = QaDuplicate(StyArg("{\"space\":\"all\",\"limit\":10,\"tolerance\":1e-6}"));
            JsonElement dr = StyToJson(sub);
            // An explicit ok:false reply means the duplicate scan did not run; dup_count then
            // stays -1 and the row value is null, so a skipped scan costs no score.
            if (dr.TryGetProperty("ok", out JsonElement okEl) && okEl.ValueKind == JsonValueKind.False)
            {
                AddCheck("重复实体", null, "扫描被跳过：" + (StyJsStr(dr, "message") ?? "未知原因"), null);
            }
            else
            {
                dup_count = StyJsInt(dr, "count", -1);
                List<object> dup_ev = new List<object>();
                if (dr.TryGetProperty("pairs", out JsonElement pl) && pl.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement x in pl.EnumerateArray())
                    {
                        dup_ev.Add(new { a = StyJsStr(x, "a"), b = StyJsStr(x, "b"), type = StyJsStr(x, "type") });
                    }
                }
                // scanned defaults to 0 and is used only in the detail text, not in the score.
                int scanned = StyJsInt(dr, "scanned", 0);
                AddCheck("重复实体", dup_count,
                    "容差 1e-6，扫描 " + scanned + " 个实体；只统计不删除", new Dictionary<string, object> { ["evidence"] = dup_ev.ToArray() });
            }
        }
        catch (Exception e)
        {
            AddCheck("重复实体", null, "quality_duplicate 调用失败：" + e.Message, null);
        }

        Dictionary<string, int> by_type = new Dictionary<string, int>(StringComparer.Ordinal);
        List<string> empty_texts = new List<string>();
        List<object> oob_evidence = new List<object>();
        // Layer names are collected case-insensitively, so the later empty-layer test matches a
        // table name that differs in case from an entity's Layer string.
        HashSet<string> used_layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int total = 0, oob_unmeasurable = 0, empty_total = 0, oob = 0;
        // The limits are read once before the loop; limits of (0,0)-(420,297), within tolerance,
        // set no_limits, and then the out-of-limits test is skipped for every entity and its count
        // is reported as null.
        Point2d limMin = db.Limmin;
        Point2d limMax = db.Limmax;
        // 出厂默认图限 (0,0)-(420,297) 视为没设过：越界判断无意义，跳过。
        bool no_limits = Math.Abs(limMin.X) < GeomTolAng && Math.Abs(limMin.Y) < GeomTolAng
            && Math.Abs(limMax.X - 420.0) < GeomTolLen && Math.Abs(limMax.Y - 297.0) < GeomTolLen;

        // ③④：一次事务里统计实体、空文字、越界
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            List<(ObjectId, string)> boards;
            string bad;
            // The space is always all here, so a failure comes from SelResolveSpaces itself, and
            // the rows already added to items are discarded with the failure return.
            if (!SelResolveSpaces(db, tr, "all", out boards, out bad))
            {
                return StyFail("invalid_input", bad, "space 由本方法固定为 all");
            }
            // b.Item1 is the space to collect from and b.Item2 its label, which is copied into
            // each out-of-limits evidence item.
            foreach ((ObjectId, string) b in boards)
            {
                foreach ((ObjectId, Entity) pr in SelCollect(tr, b.Item1, null))
                {
                    ObjectId id = pr.Item1;
                    Entity e = pr.Item2;
                    total++;
                    // A null layer is stored as an empty string, so it is never matched against a
                    // layer name in the layer pass.
                    used_layers.Add(e.Layer ?? "");
                    string tn = e.GetType().Name;
                    int tc;
                    // Counts per runtime class name, e.g. three Line entities and one Polyline
                    // give {Line:3, Polyline:1}.
                    by_type[tn] = by_type.TryGetValue(tn, out tc) ? tc + 1 : 1;
                    // 空/仅空格文字：占位后忘了填的房间名/构件编号
                    string txt = null;
                    // Only DBText and MText are tested; for other entities txt stays null and the
                    // blank test is false. Each read is wrapped so one unreadable text leaves txt
                    // null instead of aborting the pass.
                    if (e is DBText dt)
                    {
                        try { txt = dt.TextString; }
                        catch { }
                    }
                    else if (e is MText mt)
                    {
                        try { txt = mt.Text; }
                        catch { }
                    }
                    // Trim strips spaces and line breaks, so both "" and " \n" count as blank;
                    // every hit raises empty_total but only the first 20 handles are kept.
                    if (txt != null && txt.Trim().Length == 0)
                    {
                        empty_total++;
                        if (empty_texts.Count < 20)
                        {
                            empty_texts.Add(id.Handle.ToString());
                        }
                    }
                    // 越界：包围盒超出图形界限即计数；取不到包围盒的实体不参与。
                    if (no_limits)
                    {
                        // This continue comes after the type and text tallies, so entities are
                        // still counted when the limits are the default.
                        continue;
                    }
                    try
                    {
                        // Each side of the box is compared with the limit widened by GeomTolAng;
                        // one side past that margin is enough, and the entity is counted once
                        // however many sides exceed.
                        Extents3d ex = e.GeometricExtents;
                        if (ex.MinPoint.X < limMin.X - GeomTolAng
                            || ex.MinPoint.Y < limMin.Y - GeomTolAng
                            || ex.MaxPoint.X > limMax.X + GeomTolAng
                            || ex.MaxPoint.Y > limMax.Y + GeomTolAng)
                        {
                            oob++;
                            if (oob_evidence.Count < 20)
                            {
                                oob_evidence.Add(new { handle = id.Handle.ToString(), type = tn, space = b.Item2 });
                            }
                        }
                    }
                    catch
                    {
                        // An entity whose extents throw is counted as unmeasurable and left out of
                        // oob, so it neither adds to the penalty nor appears as evidence.
                        oob_unmeasurable++;
                    }
                }
            }
            // Every object in this transaction was opened for read only, so the commit changes
            // nothing in the drawing.
            tr.Commit();
        }

        // OrderByDescending is a stable sort, so equal counts keep their first-seen order;
        // typeKinds still reports every distinct type, even those past the 20 kept.
        Dictionary<string, int> top = by_type.OrderByDescending(kv => kv.Value).Take(20)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        AddCheck("实体总数", total,
            "当前图所有布局 + 模型空间，按类型前 20 名见 byType",
            new Dictionary<string, object> { ["byType"] = top, ["typeKinds"] = by_type.Count });
        AddCheck("空文字/仅空格文字", empty_total, empty_total == 0 ? "没有发现" : "含纯空格/换行的 DBText、MText；算量里常是占位后忘了填的房间名/构件编号",
            new Dictionary<string, object> { ["evidence"] = empty_texts.ToArray() });
        // With default limits the row value is null instead of 0, so a skipped check is not read
        // as a clean result.
        if (no_limits)
        {
            AddCheck("越界实体", null, "图形界限是出厂默认 420×297，越界判断无意义，已跳过（先 drawing_limits 设真实界限）", null);
        }
        else
        {
            AddCheck("越界实体", oob,
                "界限 (" + limMin.X + "," + limMin.Y + ")-(" + limMax.X + "," + limMax.Y + ")"
                + (oob_unmeasurable > 0 ? "；" + oob_unmeasurable + " 个无几何实体未参与" : ""),
                new Dictionary<string, object> { ["evidence"] = oob_evidence.ToArray() });
        }

        // 图层开关/冻结：关闭与冻结的图层在算量里最容易漏算
        int layer_total = 0, layer_off = 0, layer_frozen = 0, layer_empty = 0;
        List<string> off_names = new List<string>(), frozen_names = new List<string>(), empty_layer_names = new List<string>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // This pass needs used_layers from the entity pass, so it must run after it; a layer
            // counts as empty when no entity in any space sits on it.
            foreach (ObjectId lid in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                if (!(tr.GetObject(lid, OpenMode.ForRead) is LayerTableRecord ltr))
                {
                    continue;
                }
                layer_total++;
                // A layer can be both off and frozen and then counts in both totals; the score
                // adds the two, so such a layer costs 2 points.
                if (ltr.IsOff)
                {
                    layer_off++;
                    if (off_names.Count < 20)
                    {
                        off_names.Add(ltr.Name);
                    }
                }
                if (ltr.IsFrozen)
                {
                    layer_frozen++;
                    if (frozen_names.Count < 20)
                    {
                        frozen_names.Add(ltr.Name);
                    }
                }
                if (!used_layers.Contains(ltr.Name))
                {
                    layer_empty++;
                    if (empty_layer_names.Count < 20)
                    {
                        empty_layer_names.Add(ltr.Name);
                    }
                }
            }
            tr.Commit();
        }
        AddCheck("图层", layer_total,
            "关闭 " + layer_off + " / 冻结 " + layer_frozen + " / 无实体 " + layer_empty + "；关闭与冻结的图层在算量里最容易漏算",
            new Dictionary<string, object> { ["off"] = layer_off, ["frozen"] = layer_frozen, ["empty"] = layer_empty,
                ["offNames"] = off_names.ToArray(), ["frozenNames"] = frozen_names.ToArray(), ["emptyNames"] = empty_layer_names.ToArray() });

        // 块定义：零引用块可 purge（图纸膨胀的主因），外部参照未解析则整块部位算量会漏掉。
        int block_defs = 0, zero_ref = 0, xrefs = 0, xref_bad = 0;
        List<string> zero_ref_names = new List<string>();
        List<object> xref_bad_items = new List<object>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                // Layout and anonymous block records are skipped, so they are neither counted nor
                // checked for references.
                if (!(tr.GetObject(bid, OpenMode.ForRead) is BlockTableRecord btr) || btr.IsLayout || btr.IsAnonymous)
                {
                    continue;
                }
                bool isXref = false;
                // A record whose xref flag cannot be read is treated as an ordinary block.
                try { isXref = btr.IsFromExternalReference; } catch { }
                if (isXref)
                {
                    xrefs++;
                    string status = null;
                    // The status is compared by its enum name; an unreadable status becomes
                    // unknown, which also counts as unresolved.
                    try { status = btr.XrefStatus.ToString(); } catch { status = "unknown"; }
                    if (!string.Equals(status, "Resolved", StringComparison.OrdinalIgnoreCase))
                    {
                        xref_bad++;
                        if (xref_bad_items.Count < 20)
                        {
                            xref_bad_items.Add(new { name = btr.Name, status, path = StySafeStr(() => btr.PathName) });
                        }
                    }
                    // Xrefs leave before the reference count, so they never count as
                    // zero-reference blocks and are not in block_defs.
                    continue;
                }
                block_defs++;
                int refs = -1;
                // A failed count leaves refs at -1, and only an exact 0 counts as zero-reference,
                // so a failure is not reported as unused.
                try { refs = btr.GetBlockReferenceIds(true, true).Count; }
                catch { refs = -1; }
                if (refs == 0)
                {
                    zero_ref++;
                    if (zero_ref_names.Count < 20)
                    {
                        zero_ref_names.Add(btr.Name);
                    }
                }
            }
            tr.Commit();
        }
        AddCheck("块定义", block_defs, "零引用 " + zero_ref + " 个（可 purge，图纸膨胀的主因）",
            new Dictionary<string, object> { ["zeroRef"] = zero_ref, ["zeroRefNames"] = zero_ref_names.ToArray() });
        AddCheck("外部参照", xrefs, xref_bad == 0 ? "全部已解析" : "未解析 " + xref_bad + " 个：这些部位算量会整块漏掉",
            new Dictionary<string, object> { ["unresolved"] = xref_bad, ["unresolvedItems"] = xref_bad_items.ToArray() });

        // 分数：未解析外部参照（算量会整块漏掉）、重复、零长、空文字、关闭/冻结层、零引用块、越界
        double score = 100;
        // Each category subtracts a weight per finding under its own cap, e.g. 2 unresolved xrefs
        // take 20, 15 duplicate pairs take min(20,30)=20 and 3 zero-length curves take 3, leaving
        // 57 before the other categories.
        score -= Math.Min(30, xref_bad * 10);
        // A negative dup_count or zero_count means unreadable and is clamped to zero penalty.
        score -= Math.Min(20, (dup_count > 0 ? dup_count : 0) * 2);
        score -= Math.Min(15.0, (zero_count > 0 ? zero_count : 0) * 1.0);
        score -= Math.Min(10.0, empty_total * 0.5);
        score -= Math.Min(10.0, (layer_off + layer_frozen) * 1.0);
        score -= Math.Min(10.0, zero_ref * 0.5);
        // The out-of-limits penalty applies only when limits were set, e.g. 60 entities out of
        // bounds take min(10,12)=10.
        if (!no_limits) { score -= Math.Min(10.0, oob * 0.2); }
        // The caps add up to 105, so the floor at 0 can be reached; rounding to one decimal uses
        // the default to-even rule, e.g. 87.25 becomes 87.2.
        if (score < 0) { score = 0; }
        score = Math.Round(score, 1);
        string outline = "score 是经验加权（未解析外部参照 -10/个、重复 -2/对、零长 -1/条、空文字 -0.5/条、关闭冻结层 -1/个、零引用块 -0.5/个、越界 -0.2/个，各类单独封顶，最低 0）。只用于排序，不是质量标准。";

        // counts repeats the raw figures: outOfLimits is null when the limits are default, and
        // zeroLength and duplicates keep -1 when unreadable.
        return new
        {
            ok = true,
            items = items.ToArray(),
            score,
            scoreNote = outline,
            counts = new
            {
                entities = total,
                zeroLength = zero_count,
                duplicates = dup_count,
                emptyTexts = empty_total,
                layers = layer_total,
                layersOff = layer_off,
                layersFrozen = layer_frozen,
                blocks = block_defs,
                blocksZeroRef = zero_ref,
                xrefs,
                xrefsUnresolved = xref_bad,
                outOfLimits = no_limits ? (int?)null : oob,
                limitsAreDefault = no_limits,
            },
        };

        // Local function appending to the items list declared at the top; extra keys are copied
        // after metric, value and detail, so an extra key with one of those names replaces it.
        void AddCheck(string metric, object value, string detail, Dictionary<string, object> extra = null)
        {
            var row = new Dictionary<string, object> { ["metric"] = metric, ["value"] = value, ["detail"] = detail };
            if (extra != null)
            {
                foreach (KeyValuePair<string, object> kv in extra)
                {
                    row[kv.Key] = kv.Value;
                }
            }
            items.Add(row);
        }
    }

    /// <summary>
    /// Mutable record of one command run: Status starts as queued, and CmdActiveAfter and
    /// EntitiesCreated start at -1, so an unset figure is told apart from a real zero.
    /// </summary>
    private sealed class CommandJob
    {
        public string Id { get; set; }
        public string Command { get; set; }
        public DateTime Started { get; set; }
        public string Detail { get; set; }
        public DateTime? Finished { get; set; }
        public List<string> BeforeHandles { get; set; }
        public bool ExpectedEscTermination { get; set; }
        public bool TerminatedByEsc { get; set; }
        public int SelfHealEscCount { get; set; }
        public string Status { get; set; } = "queued";
        public int CmdActiveAfter { get; set; } = -1;
        public int EntitiesCreated { get; set; } = -1;
    }

    /// <summary>
    /// Defaults describe an assumed millimetre drawing: Known false, Source assumed_mm, 0.001
    /// metres per unit and a factor of 1.
    /// </summary>
    private sealed class UnitContext
    {
        public int Insunits;
        public bool Known;
        public string SourceUnit = "mm";
        public string OutUnit = "mm";
        public string Source = "assumed_mm";
        public double MetersPerUnit = 0.001;
        public double Factor = 1.0;
    }

    /// <summary>
    /// Snapshot of one entity for comparing drawings: handle, layer, type, an anchor point,
    /// fingerprint and property strings, and a Paired flag for marking a record as matched.
    /// </summary>
    private sealed class CmpRec
    {
        public string Handle;
        public string Layer;
        public string Type;
        public Point3d Anchor;
        public string Fingerprint;
        public string Props;
        public bool Paired;
    }

    /// <summary>
    /// The lists start empty so callers can add to them without null checks; Unchanged is only a
    /// count.
    /// </summary>
    private sealed class CmpPairResult
    {
        public int Unchanged;
        public List<CmpRec> Added = new List<CmpRec>();
        public List<CmpRec> Removed = new List<CmpRec>();
        public List<CmpModifiedPair> Modified = new List<CmpModifiedPair>();
    }

    private sealed class CmpModifiedPair
    {
        public CmpRec Cur;
        public CmpRec Other;
        public string Reason;
    }

    /// <summary>
    /// Sends a command one line at a time through the engine's SendLines, keeping the last prompt
    /// seen, a per-line trace, the total milliseconds spent and whether every line was dispatched.
    /// </summary>
    private sealed class CmdDriver
    {
        private readonly McpToolEngine _engine;
        private readonly int _gapMs;
        private readonly int _pollMs;
        public int ElapsedMs;
        public string Command = "";
        public string LastPrompt = "";
        public List<Dictionary<string, object>> Trace = new List<Dictionary<string, object>>();
        public bool AllSent = true;

        public CmdDriver(McpToolEngine engine, int gapMs, int pollMs)
        {
            _engine = engine;
            _gapMs = gapMs;
            // The poll interval is raised to at least 300 ms, e.g. 100 becomes 300, while the gap
            // between lines is kept as given.
            _pollMs = Math.Max(300, pollMs);
        }

        public bool Start(string command)
        {
            // Command is stored before sending, so it is set even when the first send fails; Start
            // returns Send's dispatched flag.
            Command = command;
            return Send(command, false);
        }

        public bool Send(string line, bool force = true)
        {
            // Each call passes a one-line list; the reply is a dictionary whose keys are read
            // defensively below. An answer goes to the command that Start began, which keeps the
            // command line busy, so it is forced; Start itself is not.
            Dictionary<string, object> reply = _engine.SendLines(new List<string> { line }, force, _gapMs, _pollMs, false);
            // A missing or non-string lastPrompt becomes an empty string rather than null.
            LastPrompt = reply.TryGetValue("lastPrompt", out object lp) ? lp as string ?? "" : "";
            if (reply.TryGetValue("elapsedMs", out object el) && el is int ms)
            {
                ElapsedMs += ms;
            }
            // A reply without a boolean sent counts as dispatched, while a missing quiescent
            // counts as not quiescent.
            bool sent = reply.TryGetValue("sent", out object s) && s is bool sentFlag ? sentFlag : true;
            bool quiescent = reply.TryGetValue("quiescent", out object q) && q is bool quiet && quiet;
            Trace.Add(new Dictionary<string, object>
            {
                ["sent"] = line,
                ["prompt"] = LastPrompt,
                ["quiescent"] = quiescent,
                ["dispatched"] = sent,
            });
            // AllSent starts true and only ever turns false, so one undispatched line marks the
            // whole run.
            if (!sent)
            {
                AllSent = false;
            }
            return sent;
        }

        /// <summary>
        /// Polls LASTPROMPT every 120 ms until a keyword appears, the command prompt returns, or
        /// timeoutMs passes. It returns the first matching keyword in argument order, by
        /// case-insensitive substring, e.g. ("point","enter") against "Specify next point or
        /// [Undo]" returns "point"; otherwise it returns null.
        /// </summary>
        public string WaitAny(int timeoutMs, params string[] keywords)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds <= timeoutMs)
            {
                string prompt = ReadLastPrompt();
                if (!string.IsNullOrEmpty(prompt))
                {
                    LastPrompt = prompt;
                    foreach (string kw in keywords)
                    {
                        if (prompt.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return kw;
                        }
                    }
                    // The command-prompt test runs only after a non-empty prompt missed every
                    // keyword, so a finished command ends the wait early with null instead of
                    // running to the timeout.
                    if (AtCommandPromptNow())
                    {
                        return null;
                    }
                }
                Thread.Sleep(120);
            }
            // Only a wait that times out adds its time to ElapsedMs; the early returns above leave
            // it unchanged.
            ElapsedMs += (int)sw.ElapsedMilliseconds;
            return null;
        }

        /// <summary>
        /// Polls every 150 ms and returns true once the active editor is quiescent or the command
        /// prompt shows; exceptions from the editor check are swallowed, so the prompt test still
        /// runs on that pass.
        /// </summary>
        public bool WaitQuiescent(int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds <= timeoutMs)
            {
                try
                {
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null && doc.Editor.IsQuiescent)
                    {
                        return true;
                    }
                }
                catch { }
                if (AtCommandPromptNow())
                {
                    return true;
                }
                Thread.Sleep(150);
            }
            ElapsedMs += (int)sw.ElapsedMilliseconds;
            return false;
        }

        /// <summary>
        /// A read failure and a non-string value both yield an empty string, which WaitAny treats
        /// as no prompt yet.
        /// </summary>
        private static string ReadLastPrompt()
        {
            try
            {
                return Application.GetSystemVariable("LASTPROMPT") as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns false when there is no active document or the check throws, so the wait loops
        /// keep polling.
        /// </summary>
        private static bool AtCommandPromptNow()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                return doc != null && AtCommandPrompt(doc);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Immutable 2D vector for the curve math; Cross is the signed z of the planar cross product,
    /// positive when b lies counter-clockwise of a, and Perp turns by +90 degrees, e.g. (1,0)
    /// becomes (0,1).
    /// </summary>
    private readonly struct GeP2
    {
        public readonly double X;
        public readonly double Y;

        public GeP2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static GeP2 operator +(GeP2 a, GeP2 b) => new GeP2(a.X + b.X, a.Y + b.Y);
        public static GeP2 operator -(GeP2 a, GeP2 b) => new GeP2(a.X - b.X, a.Y - b.Y);
        public static GeP2 operator *(GeP2 a, double k) => new GeP2(a.X * k, a.Y * k);
        public static GeP2 operator *(double k, GeP2 a) => new GeP2(a.X * k, a.Y * k);

        public static double Dot(GeP2 a, GeP2 b) => a.X * b.X + a.Y * b.Y;
        public static double Cross(GeP2 a, GeP2 b) => a.X * b.Y - a.Y * b.X;

        public double Len => Math.Sqrt(X * X + Y * Y);

        public GeP2 Unit()
        {
            double len = Len;
            // A vector shorter than 1e-15 yields (0,0) instead of dividing by a near-zero length.
            if (len < 1e-15)
            {
                return new GeP2(0, 0);
            }
            return new GeP2(X / len, Y / len);
        }

        public GeP2 Perp => new GeP2(-Y, X);

        public double[] Arr => new[] { X, Y };

        public override string ToString()
        {
            // Round-trip format in the invariant culture, so the text is x,y with a dot decimal
            // point and parses back to the same doubles in any locale.
            return X.ToString("R", CultureInfo.InvariantCulture) + "," + Y.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    private sealed partial class GeCurve
    {
        /// <summary>
        /// Lines and polylines use Verts; arcs and circles use Center, R, start angle A0 and Sweep;
        /// Length drives the arc-length walk for polylines.
        /// </summary>
        public GeKind Kind;
        public ObjectId Id;
        public string Handle;
        public double Z;
        public string Layer;
        public int ColorIndex;
        public bool Closed;
        public GeP2 Center;
        public double R;
        public double A0;
        public double Sweep;
        public double Length;

        public bool IsCircular => Kind == GeKind.Arc || Kind == GeKind.Circle;

        public string TypeName => Kind.ToString();

        /// <summary>
        /// Maps s, clamped to 0..1, to a point: interpolation along a line, A0 plus s times Sweep
        /// for arcs and circles, otherwise a walk along the vertex chain by arc length.
        /// </summary>
        public GeP2 At(double s)
        {
            if (s < 0)
            {
                s = 0;
            }
            if (s > 1)
            {
                s = 1;
            }
            switch (Kind)
            {
                case GeKind.Line:
                    return Verts[0] + (Verts[1] - Verts[0]) * s;
                case GeKind.Arc:
                case GeKind.Circle:
                {
                    double ang = A0 + Sweep * s;
                    return new GeP2(Center.X + R * Math.Cos(ang), Center.Y + R * Math.Sin(ang));
                }
                default:
                {
                    // e.g. open vertices (0,0),(3,0),(3,4) with Length 7 and s=0.5 give target
                    // 3.5, which passes the first segment of 3 and lands at t=0.125 on the second,
                    // point (3,0.5).
                    double target = s * Length;
                    double walked = 0;
                    int n = Verts.Count;
                    // A closed chain adds the wrap-around segment from the last vertex to the
                    // first through the modulo index.
                    int segs = Closed ? n : n - 1;
                    for (int k = 0; k < segs; k++)
                    {
                        GeP2 a = Verts[k];
                        GeP2 b = Verts[(k + 1) % n];
                        double len = (b - a).Len;
                        // The last segment always takes the target, so a rounding gap in Length
                        // cannot run past the end; a segment shorter than GeomTolLen returns its
                        // start point.
                        if (target <= walked + len || k == segs - 1)
                        {
                            double t = len < GeomTolLen ? 0 : (target - walked) / len;
                            return a + (b - a) * t;
                        }
                        walked += len;
                    }
                    // Reached only when the chain has no segments, e.g. a single vertex.
                    return Verts[0];
                }
            }
        }

        /// <summary>
        /// Inverse of At without clamping: projects p on the line direction, turns its angle into a
        /// fraction of Sweep for arcs and circles, and for chains returns the arc-length fraction
        /// of the nearest point.
        /// </summary>
        public double ParamRaw(GeP2 p)
        {
            switch (Kind)
            {
                case GeKind.Line:
                {
                    GeP2 d = Verts[1] - Verts[0];
                    double dd = GeP2.Dot(d, d);
                    if (dd < 1e-18)
                    {
                        return 0;
                    }
                    // The projection can fall outside 0..1, e.g. line (0,0)-(10,0) and p=(15,2)
                    // give 1.5; Param clamps it.
                    return GeP2.Dot(p - Verts[0], d) / dd;
                }
                case GeKind.Arc:
                case GeKind.Circle:
                    // A sweep below the angular tolerance would divide by nearly zero, so the
                    // parameter is 0.
                    if (Sweep < GeomTolAng)
                    {
                        return 0;
                    }
                    return GeNorm2Pi(Math.Atan2(p.Y - Center.Y, p.X - Center.X) - A0) / Sweep;
                default:
                {
                    int n = Verts.Count;
                    int segs = Closed ? n : n - 1;
                    double best = 0;
                    double bestDist = double.MaxValue;
                    double walked = 0;
                    for (int k = 0; k < segs; k++)
                    {
                        GeP2 a = Verts[k];
                        GeP2 d = Verts[(k + 1) % n] - a;
                        double dd = GeP2.Dot(d, d);
                        // Each foot point is clamped onto its segment, and only a strictly smaller
                        // distance replaces the best, so on a tie the earlier segment wins.
                        double t = Math.Clamp(dd < 1e-18 ? 0 : GeP2.Dot(p - a, d) / dd, 0, 1);
                        double dist = (p - (a + d * t)).Len;
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            // Dividing by at least GeomTolLen keeps a zero-length chain from
                            // dividing by zero.
                            best = (walked + t * d.Len) / Math.Max(Length, GeomTolLen);
                        }
                        walked += d.Len;
                    }
                    return best;
                }
            }
        }

        public double Param(GeP2 p)
        {
            // Clamps the raw parameter into 0..1, e.g. 1.5 becomes 1 and -0.2 becomes 0.
            return Math.Clamp(ParamRaw(p), 0, 1);
        }
    }
}
