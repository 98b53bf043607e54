/*
 * Runs quantity takeoff batches. Start cleans the file list, registers a task record in a shared
 * concurrent map and hands it to a background run with one job per drawing. Each job waits for a
 * semaphore slot, copies its drawing into a private folder, scripts the console CAD engine and
 * maps the plugin's JSON into that drawing's result. Failures stay with their drawing, and batch
 * totals and status are set once every job ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.Host.Web;

/// <summary>
/// 图纸工序算量的执行器：对每张图起一个 accoreconsole，加载 headless 插件，由它写 result.json；
/// 这里读回来。多张图并行（信号量控并发），单图失败不拖垮整批。
/// </summary>
public sealed class TakeoffService
{
    /// <summary>
    /// Keyed by task id; entries are never removed, so All and Get see every batch started since
    /// the service began.
    /// </summary>
    private readonly ConcurrentDictionary<string, TakeoffTask> _tasks = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _slots;
    private readonly ILogger<TakeoffService> _log;

    public string AccorePath { get; }
    public string HeadlessDir { get; }
    public int MaxParallel { get; }

    public TakeoffService(IConfiguration config, ILogger<TakeoffService> log)
    {
        _log = log;
        AccorePath = ResolveAccore(config["CADQTO_ACCORE"]);
        HeadlessDir = ResolveHeadlessDir(config["CADQTO_HEADLESS_DIR"]);
        // A missing, non-numeric, zero or negative setting falls back to 2; "0" and "abc" both
        // give two parallel engines.
        MaxParallel = int.TryParse(config["CADQTO_MAX_PARALLEL"], out var p) && p > 0 ? p : 2;
        _slots = new SemaphoreSlim(MaxParallel);
    }

    public IReadOnlyCollection<TakeoffTask> All => _tasks.Values.ToList();

    public TakeoffTask? Get(string id) => _tasks.TryGetValue(id, out var t) ? t : null;

    /// <summary>启动一个批次任务；立即返回任务 id，图纸在后台逐张算。</summary>
    public TakeoffTask Start(IEnumerable<string> files)
    {
        // Drops blank entries, strips spaces and quotes, then dedupes case-insensitively, so
        // "a.dwg" and " \"A.DWG\" " are one drawing.
        var list = files.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim().Trim('"'))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var task = new TakeoffTask
        {
            Id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6],
            Total = list.Count,
            Status = "running",
            Drawings = list.Select(f => new DwgResult { Source = f }).ToList(),
        };
        // Stored before the unawaited background run starts, so Get finds the task at once while
        // its drawings are still pending.
        _tasks[task.Id] = task;
        _ = Task.Run(() => RunAsync(task));
        return task;
    }

    private async Task RunAsync(TakeoffTask task)
    {
        _log.LogInformation("任务 {Id} 开始：{Count} 张图，并行度 {P}", task.Id, task.Total, MaxParallel);
        // All jobs are created together; the semaphore decides how many engines actually run.
        var jobs = task.Drawings.Select((d, i) => RunOneAsync(task, d, i)).ToArray();
        try { await Task.WhenAll(jobs); }
        catch (Exception ex) { _log.LogError(ex, "任务 {Id} 异常", task.Id); }
        task.Done = task.Drawings.Count(d => d.Status == "done");
        task.Failed = task.Drawings.Count(d => d.Status == "failed");
        // Failed only when every drawing failed and there was at least one: 3 of 3 failed gives
        // "failed", 2 of 3 gives "done", and an empty batch gives "done".
        task.Status = task.Failed == task.Total && task.Total > 0 ? "failed" : "done";
        task.FinishedAt = DateTime.Now;
        _log.LogInformation("任务 {Id} 结束：成功 {Ok} / 失败 {Bad} / 共 {Total}", task.Id, task.Done, task.Failed, task.Total);
    }

    private async Task RunOneAsync(TakeoffTask task, DwgResult result, int index)
    {
        // Taken before the try, so the finally releases only a slot this job holds.
        await _slots.WaitAsync();
        var sw = Stopwatch.StartNew();
        // 每张图一份私有工作区：headless 会往当前目录写结果，得各自隔开、互不覆盖。
        var workDir = Path.Combine(WorkRoot, task.Id, index.ToString("D3"));
        try
        {
            result.Status = "running";
            if (!File.Exists(result.Source)) throw new FileNotFoundException("图纸不存在：" + result.Source);
            if (!File.Exists(AccorePath)) throw new FileNotFoundException("找不到 accoreconsole：" + AccorePath);
            var dll = Path.Combine(HeadlessDir, "CadQuantityTakeoffToolbox.Host.AutoCAD.Headless.dll");
            if (!File.Exists(dll)) throw new FileNotFoundException("找不到 headless 插件（CADQTO_HEADLESS_DIR）：" + HeadlessDir);

            Directory.CreateDirectory(workDir);
            var dwg = Path.Combine(workDir, "input.dwg");
            File.Copy(result.Source, dwg, overwrite: true);
            var jsonPath = Path.Combine(workDir, "result.json");

            var scr = Path.Combine(workDir, "run.scr");
            // Dialogs are turned off so the load command reads the plugin path from the next line;
            // quitting ends the engine so the wait below returns.
            var script = "_.FILEDIA\r\n0\r\n" +
                         "_.NETLOAD\r\n\"" + dll + "\"\r\n" +
                         "CADQTO_HEADLESS_TAKEOFF\r\n" +
                         "_.QUIT\r\n";
            File.WriteAllText(scr, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

            var psi = new ProcessStartInfo(AccorePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workDir,
            };
            psi.ArgumentList.Add("/i"); psi.ArgumentList.Add(dwg);
            psi.ArgumentList.Add("/s"); psi.ArgumentList.Add(scr);
            psi.ArgumentList.Add("/l"); psi.ArgumentList.Add("zh-CN");
            // The plugin gets its output path from this variable, not from the script.
            psi.Environment["CADQTO_HEADLESS_OUT"] = jsonPath;
            psi.Environment["CADQTO_CIVIL_DIR"] = workDir;

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("accoreconsole 启动失败");
            // Both pipes are drained concurrently so a full output buffer cannot stall the engine
            // before it exits.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            try { await proc.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { } throw new TimeoutException("accoreconsole 超过 10 分钟未结束"); }

            // A missing result file, not the exit code, signals failure; the exit code only goes
            // into the message.
            if (!File.Exists(jsonPath))
            {
                // NETLOAD 如果失败，accoreconsole 不会报退出码，只会产出没有 result.json
                throw new InvalidOperationException($"没有产出 result.json（accoreconsole 退出码 {proc.ExitCode}）—— 多半是 NETLOAD 失败或图纸打不开");
            }

            var json = await File.ReadAllTextAsync(jsonPath);
            var output = JsonSerializer.Deserialize<HeadlessJson>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? throw new InvalidOperationException("result.json 解析为空");
            // The plugin may report its own failure; its error text becomes the drawing's error.
            if (!output.Ok) throw new InvalidOperationException(output.Error ?? "headless 返回失败");

            result.Items = output.Items.Select(i => new TakeoffLineDto
            {
                ItemCode = i.ItemCode,
                ItemName = i.ItemName,
                Unit = i.Unit,
                Quantity = i.Quantity,
                Count = i.Count,
            }).ToList();
            result.SelectedCount = output.SelectedCount;
            result.MemberCount = output.MemberCount;
            result.Diagnostics = output.Diagnostics ?? new();
            result.Status = "done";
        }
        catch (Exception ex)
        {
            // Missing files, timeouts and bad JSON all end here, so one drawing's failure never
            // reaches WhenAll or the other drawings.
            result.Status = "failed";
            result.Error = ex.Message;
            _log.LogWarning("图纸算量失败 {File}：{Msg}", Path.GetFileName(result.Source), ex.Message);
        }
        finally
        {
            // Covers checks, copy, engine run and parsing, but not the wait for a slot.
            result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            _slots.Release();
        }
    }

    public static string WorkRoot
    {
        get
        {
            // Each read creates the folder if needed; task folders under it stay after the run.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "CadQto", "gw");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    private static string ResolveAccore(string? configured)
    {
        // A configured path counts only if the file exists; otherwise the matching install
        // subfolder whose name sorts last, ignoring case, wins.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        const string dir = @"C:\Program Files\Autodesk";
        if (Directory.Exists(dir))
        {
            var found = Directory.GetDirectories(dir, "AutoCAD *")
                                 .Select(d => Path.Combine(d, "accoreconsole.exe"))
                                 .Where(File.Exists)
                                 .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)
                                 .FirstOrDefault();
            if (found is not null) return found;
        }
        // Returned even if absent; each drawing then fails with a file-not-found error.
        return @"C:\Program Files\Autodesk\AutoCAD 2027\accoreconsole.exe";
    }

    private static string ResolveHeadlessDir(string? configured)
    {
        // An invalid configured folder is ignored and the per-user default returned without
        // checking it exists.
        if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured)) return configured;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "CadQto", "headless");
    }

    // headless 插件输出的 JSON 形状
    private sealed class HeadlessJson
    {
        public bool Ok { get; set; }
        public string? Dwg { get; set; }
        public string? Error { get; set; }
        public int SelectedCount { get; set; }
        public int MemberCount { get; set; }
        public List<string>? Diagnostics { get; set; }
        /// <summary>
        /// Defaults to empty so a result with no items maps to zero lines.
        /// </summary>
        public List<HeadlessItem> Items { get; set; } = new();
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
