/*
 * The idempotency journal of the MCP tools and the headless API batches: one record per opId with
 * the tool, a hash of its arguments, its state (in_progress, done, failed) and its times. Begin
 * tells the caller whether the op must run ("missing"), is still running, already finished (its
 * result text is handed back while this process keeps it), or was sent before with other
 * arguments ("conflict"). Records are kept 7 days in %LOCALAPPDATA%/CadQto/op-journal.jsonl, one
 * JSON line per change; the file keeps the states only, result texts stay in memory.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.Core.Orchestration;

/// <summary>
/// Keeps one process-wide map from opId to record. Load fills it lazily on first use and it is then
/// held in _entries for the rest of the process, and every public call that touches it takes Gate
/// first. Begin registers an op as in_progress, and Complete or Fail later update that same record.
/// Each change is also appended as a whole JSON line, so the file works as a log in which the last
/// line per opId is the current state. Status and List only read the map and shape records through
/// View, while ReadOpId, HashArgs and ParseSince are stateless helpers used around these calls.
/// </summary>
public static class OpJournal
{
    /// <summary>
    /// Written as one journal line with default serializer options, so keys keep their PascalCase
    /// property names. Text is excluded, so a record reloaded from the file reports resultAvailable
    /// false.
    /// </summary>
    private sealed class Entry
    {
        public string OpId { get; set; } = "";
        public string Tool { get; set; } = "";
        public string ArgsHash { get; set; } = "";
        public string State { get; set; } = "in_progress";
        public DateTime StartedUtc { get; set; }
        public DateTime? FinishedUtc { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public string? Text { get; set; }
    }

    /// <summary>
    /// Covers the lazy load and every read or change of the map, so Begin's check-then-register
    /// cannot interleave with another thread's.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Records that started before this age are dropped only when the file is loaded, not later in
    /// the same process.
    /// </summary>
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(7);
    /// <summary>
    /// Null until the first Load. After that, changing JournalPath only moves where new lines are
    /// appended; the map is not reread.
    /// </summary>
    private static Dictionary<string, Entry>? _entries;

    /// <summary>账本文件；测试或别的进程可以换路径。</summary>
    public static string JournalPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto", "op-journal.jsonl");

    /// <summary>params._meta.opId（去掉首尾空白）；没有或为空时为 null。</summary>
    public static string? ReadOpId(JsonElement @params)
    {
        if (@params.ValueKind != JsonValueKind.Object) return null;
        if (!@params.TryGetProperty("_meta", out var meta) || meta.ValueKind != JsonValueKind.Object) return null;
        if (!meta.TryGetProperty("opId", out var op) || op.ValueKind != JsonValueKind.String) return null;
        var s = (op.GetString() ?? "").Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>参数文本的短哈希（SHA-256 前 16 位十六进制）。</summary>
    public static string HashArgs(string text)
    {
        using (var sha = SHA256.Create())
        {
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
            // Sixteen hex characters are the first 8 of the 32 hash bytes.
            return Convert.ToHexString(bytes).Substring(0, 16).ToLowerInvariant();
        }
    }

    /// <summary>
    /// 登记一次调用。返回 "missing"（没登记过，或 retryFailed 时上次失败了：现在登记为执行中，调用方去执行），
    /// "done"/"failed"（已结束，resultText 是本进程还保留着的结果正文，否则为 null），
    /// "in_progress"（正在执行），"conflict"（同一个 opId 配了不同的参数）。
    /// </summary>
    public static string Begin(string opId, string tool, string argsText, out string? resultText, bool retryFailed = false)
    {
        resultText = null;
        var hash = HashArgs(argsText);
        lock (Gate)
        {
            var all = Load();
            if (all.TryGetValue(opId, out var e))
            {
                // Tool and arguments must both match, so the same opId and arguments under a
                // different tool is also a conflict.
                if (!string.Equals(e.ArgsHash, hash, StringComparison.Ordinal) || !string.Equals(e.Tool, tool, StringComparison.Ordinal))
                    return "conflict";
                if (e.State == "in_progress") return "in_progress";
                // A finished op hands back its kept text. Only a failed op with retryFailed falls
                // through, and its old record is then replaced by a fresh in_progress one.
                if (!(retryFailed && e.State == "failed"))
                {
                    resultText = e.Text;
                    return e.State;
                }
            }
            var entry = new Entry { OpId = opId, Tool = tool, ArgsHash = hash, State = "in_progress", StartedUtc = DateTime.UtcNow };
            all[opId] = entry;
            Append(entry);
            return "missing";
        }
    }

    public static void Complete(string opId, string? text) => Finish(opId, "done", text);
    public static void Fail(string opId, string? text) => Finish(opId, "failed", text);

    private static void Finish(string opId, string state, string? text)
    {
        lock (Gate)
        {
            var all = Load();
            // An unknown opId, whether never begun or pruned by age at load, is ignored without
            // error.
            if (!all.TryGetValue(opId, out var e)) return;
            e.State = state;
            e.FinishedUtc = DateTime.UtcNow;
            e.Text = text;
            Append(e);
        }
    }

    /// <summary>一个 opId 的状态：{found, opId, state, tool, startedUtc, finishedUtc, resultAvailable, text?}。</summary>
    public static object Status(string opId)
    {
        lock (Gate)
        {
            // An empty opId reports not found instead of looking up the empty key.
            if (string.IsNullOrEmpty(opId) || !Load().TryGetValue(opId, out var e))
                return new Dictionary<string, object?> { ["found"] = false, ["opId"] = opId, ["state"] = "unknown", ["resultAvailable"] = false };
            var d = View(e);
            if (e.Text != null) d["text"] = e.Text;
            return d;
        }
    }

    /// <summary>账本条目，新的在前；since 之后开始的、state 相符的，最多 limit 条（≤0 不限）。</summary>
    public static List<Dictionary<string, object?>> List(DateTime? since, string? state, int limit)
    {
        lock (Gate)
        {
            // Sorting comes before filtering and Take, so limit keeps the most recent matches.
            IEnumerable<Entry> q = Load().Values.OrderByDescending(e => e.StartedUtc);
            if (since.HasValue) q = q.Where(e => e.StartedUtc >= since.Value);
            // State matching ignores case and surrounding spaces.
            if (!string.IsNullOrWhiteSpace(state)) q = q.Where(e => string.Equals(e.State, state.Trim(), StringComparison.OrdinalIgnoreCase));
            if (limit > 0) q = q.Take(limit);
            return q.Select(View).ToList();
        }
    }

    /// <summary>"30m" / "1h" / "7d" / "45s" 相对现在，或 ISO 时间；空或认不出为 null（不限）。</summary>
    public static DateTime? ParseSince(string? since)
    {
        if (string.IsNullOrWhiteSpace(since)) return null;
        var s = since.Trim().ToLowerInvariant();
        // Example: "30m" gives unit m and number 30, so the result is now minus 30 minutes. Here m
        // means minutes. Text ending in a digit skips this branch and goes to the date parse.
        var unit = s[s.Length - 1];
        if ("smhd".IndexOf(unit) >= 0 && double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
        {
            var span = unit == 's' ? TimeSpan.FromSeconds(n) : unit == 'm' ? TimeSpan.FromMinutes(n) : unit == 'h' ? TimeSpan.FromHours(n) : TimeSpan.FromDays(n);
            return DateTime.UtcNow - span;
        }
        // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal converts
        // one with an offset to UTC.
        if (DateTime.TryParse(since.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)) return t;
        return null;
    }

    private static Dictionary<string, object?> View(Entry e) => new Dictionary<string, object?>
    {
        ["found"] = true,
        ["opId"] = e.OpId,
        ["state"] = e.State,
        ["tool"] = e.Tool,
        ["startedUtc"] = e.StartedUtc.ToString("o", CultureInfo.InvariantCulture),
        ["finishedUtc"] = e.FinishedUtc?.ToString("o", CultureInfo.InvariantCulture),
        ["resultAvailable"] = e.Text != null,
    };

    /// <summary>第一次用时读账本文件（同一 opId 以最后一行为准），丢掉 7 天前的。</summary>
    private static Dictionary<string, Entry> Load()
    {
        if (_entries != null) return _entries;
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(JournalPath))
                foreach (var line in File.ReadAllLines(JournalPath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // A line that fails to deserialize is skipped. If the whole file cannot be
                    // read, the map starts empty, so Begin treats every op as missing.
                    try
                    {
                        var e = JsonSerializer.Deserialize<Entry>(line);
                        // Later lines overwrite earlier ones, so a Finish line replaces the Begin
                        // line for the same opId.
                        if (e != null && !string.IsNullOrEmpty(e.OpId)) map[e.OpId] = e;
                    }
                    catch { }
                }
        }
        catch { }
        var cutoff = DateTime.UtcNow - KeepFor;
        // Keys are copied with ToList first, because the dictionary cannot change while it is
        // being enumerated.
        foreach (var old in map.Values.Where(e => e.StartedUtc < cutoff).Select(e => e.OpId).ToList()) map.Remove(old);
        _entries = map;
        return map;
    }

    private static void Append(Entry e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
            // Write failures are swallowed, so the in-memory map stays authoritative for this
            // process even if the file misses a line.
            File.AppendAllText(JournalPath, JsonSerializer.Serialize(e) + "\n", new UTF8Encoding(false));
        }
        catch { }
    }
}
