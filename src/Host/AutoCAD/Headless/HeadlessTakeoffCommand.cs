/*
 * The headless takeoff plug-in that the web gateway's script NETLOADs into the console engine. Its
 * command CADQTO_HEADLESS_TAKEOFF takes off the whole drawing with the building takeoff (model space
 * → CivilSelectionSource → CivilCalculator + CivilBlockCounter, rules from CivilFeature.DataDir())
 * and writes the JSON that the gateway's TakeoffService reads to CADQTO_HEADLESS_OUT. A failure is
 * written into that JSON as ok=false with its message, so the gateway shows it for this drawing.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Host.AutoCAD.Headless;

public static class HeadlessTakeoffCommand
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    /// <summary>全图算量（无界面）：结果写到 CADQTO_HEADLESS_OUT 指向的 result.json。</summary>
    [CommandMethod("CADQTO_HEADLESS_TAKEOFF")]
    public static void Run()
    {
        var outPath = Environment.GetEnvironmentVariable("CADQTO_HEADLESS_OUT");
        // An empty or whitespace-only setting falls back to result.json in the current working
        // directory.
        if (string.IsNullOrWhiteSpace(outPath)) outPath = Path.Combine(Environment.CurrentDirectory, "result.json");
        var doc = Application.DocumentManager.MdiActiveDocument;
        // Dwg is set before the try, so a failed run still names its drawing in the JSON. It is
        // null when there is no active document.
        var result = new HeadlessResult { Dwg = doc?.Name };
        try
        {
            if (doc == null) throw new InvalidOperationException("没有活动文档");
            var dir = CivilFeature.DataDir();
            Directory.CreateDirectory(dir);
            var rules = CivilRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null);
            var ids = TakeoffShell.CollectModelSpace(doc, TakeoffShell.Collect.LinearAndBlock);
            // The count is stored before any later step can throw, so a failure still reports how
            // many entities were collected.
            result.SelectedCount = ids.Length;

            CivilSelectionSource.Result sel;
            // The transaction covers only reading the selection from the database. It is committed
            // before counting and calculating, which work on sel alone.
            using (var trans = doc.TransactionManager.StartTransaction())
            {
                sel = CivilSelectionSource.FromSelection(doc.Database, trans, ids, rules);
                trans.Commit();
            }
            var blocks = CivilBlockCounter.Count(rules, sel.Blocks);
            // Member lines come first and block lines follow, and Items keeps that order.
            var lines = CivilCalculator.Calculate(rules, sel.Members).Concat(blocks.Lines).ToList();
            result.MemberCount = sel.Members.Count;
            result.Diagnostics.AddRange(sel.ErrorSummary());
            result.Diagnostics.AddRange(blocks.Errors);
            result.Items.AddRange(lines.Select(l => new HeadlessItem
            {
                ItemCode = l.ItemCode, ItemName = l.ItemName, Unit = l.Unit, Quantity = l.Quantity, Count = l.Count,
            }));
            // Ok needs at least one line. For example, 120 collected entities that yield no lines
            // give Ok false with an error naming 120, and the diagnostics are still kept.
            result.Ok = lines.Count > 0;
            if (!result.Ok) result.Error = $"没有识别出可算的构件（共 {ids.Length} 个图元）";
        }
        catch (System.Exception ex)
        {
            result.Ok = false;
            // The error text is the exception's type name and message, e.g.
            // "InvalidOperationException: " followed by the no-document message.
            result.Error = ex.GetType().Name + ": " + ex.Message;
        }
        // The write sits after the try/catch, so the JSON is written for both success and failure.
        File.WriteAllText(outPath, JsonSerializer.Serialize(result, Json));
        doc?.Editor.WriteMessage($"\n[headless] {(result.Ok ? "完成" : "失败：" + result.Error)}，清单量 {result.Items.Count} 条 → {outPath}\n");
    }

    /// <summary>
    /// Diagnostics and Items are get-only lists created empty, so they serialize as [] rather than
    /// null.
    /// </summary>
    private sealed class HeadlessResult
    {
        public bool Ok { get; set; }
        public string? Dwg { get; set; }
        public string? Error { get; set; }
        public int SelectedCount { get; set; }
        public int MemberCount { get; set; }
        public List<string> Diagnostics { get; } = new();
        public List<HeadlessItem> Items { get; } = new();
    }

    private sealed class HeadlessItem
    {
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? Unit { get; set; }
        public double Quantity { get; set; }
        public int Count { get; set; }
    }
}
