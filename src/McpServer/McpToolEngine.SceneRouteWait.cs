/*
 * Records what is in the active drawing's model space and compares later states against it. It
 * also writes linked-handle extended data onto elements, fires add-in commands and polls for the
 * windows or panels they open. Small helpers read plot result bags, plot file state and JSON
 * selection parameters. SceneSnapshot and SceneDiff both read the drawing through ReadScene inside
 * RunInDoc and share the SceneSnapshots store keyed by snapshot id, so a diff needs an earlier
 * snapshot call. Failures in the tool methods come back as {ok:false, error} dictionaries built by
 * FailDict instead of escaping as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.UiAutomation;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        /// <summary>
        /// Serializes the three values to JSON text and parses it back, so callers get a
        /// JsonElement with the same shape as incoming tool parameters, with keys lines, timeoutMs
        /// and gapMs.
        /// </summary>
        static JsonElement PlotScriptPayload(List<string> lines, int timeoutMs, int gapMs)
        {
            var json = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object>
            {
                ["lines"] = lines,
                ["timeoutMs"] = timeoutMs,
                ["gapMs"] = gapMs,
            });
            // Clone is required because the root element of a disposed JsonDocument is no longer
            // usable; the clone stays valid after the using block ends.
            using (var doc = JsonDocument.Parse(json)) return doc.RootElement.Clone();
        }

        /// <summary>
        /// Returns null both when the bag is not an IDictionary&lt;string, object&gt; and when the
        /// key is absent, so callers cannot tell those cases apart.
        /// </summary>
        static object PlotBagValue(object bag, string key)
        {
            var dict = bag as System.Collections.Generic.IDictionary<string, object>;
            return dict != null && dict.TryGetValue(key, out var value) ? value : null;
        }

        static bool PlotBagBool(object bag, string key)
        {
            // Only a boxed bool true counts; a string "true", a number or a missing key all yield
            // false.
            return PlotBagValue(bag, key) is bool b && b;
        }

        static string PlotBagStr(object bag, string key)
        {
            // Null when the key is missing or the value is null; otherwise the value's own
            // ToString text.
            return PlotBagValue(bag, key)?.ToString();
        }

        static PlotFileSnapshot PlotFileState(string path)
        {
            // Defaults describe a missing file, and they are also what comes back when FileInfo
            // throws, for example on an invalid path, because the catch below swallows every
            // exception.
            var snap = new PlotFileSnapshot { Exists = false, Size = 0, WriteUtc = DateTime.MinValue };
            try
            {
                var fi = new FileInfo(path);
                snap.Exists = fi.Exists;
                // Size and write time are filled in only for an existing file, so a missing file
                // keeps Size 0 and WriteUtc DateTime.MinValue.
                if (fi.Exists) { snap.Size = fi.Length; snap.WriteUtc = fi.LastWriteTimeUtc; }
            }
            catch { }
            return snap;
        }

        // A3 scene_snapshot：固化当前模型空间 → snapshotId，scene_diff 在它与之后的变更间取差集。
        object SceneSnapshot(JsonElement parameters)
        {
            return RunInDoc(() =>
            {
                try
                {
                    var items = ReadScene();
                    // Ids come from an incrementing counter, giving snap1, snap2 and so on.
                    var id = "snap" + (++_snapshotSeed);
                    var snapshot = new SceneSnapshotData
                    {
                        Id = id,
                        TakenAt = DateTime.Now,
                        Items = items.ToDictionary(item => item.Handle, item => item, StringComparer.OrdinalIgnoreCase),
                    };
                    SceneSnapshots[id] = snapshot;
                    // Keeps at most 20 snapshots by evicting the one with the earliest TakenAt.
                    // For example, storing a 21st removes snap1 if it is still the oldest. A
                    // caller holding an evicted id then gets the not-found error from SceneDiff.
                    while (SceneSnapshots.Count > 20)
                    {
                        var oldest = SceneSnapshots.Values.OrderBy(s => s.TakenAt).First();
                        SceneSnapshots.TryRemove(oldest.Id, out _);
                    }
                    // Counts per entity class name and per layer name, such as {"Line": 12,
                    // "Hatch": 3}.
                    var byType = items.GroupBy(item => item.Type).ToDictionary(group => group.Key, group => group.Count());
                    var byLayer = items.GroupBy(item => item.Layer).ToDictionary(group => group.Key, group => group.Count());
                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["data"] = new Dictionary<string, object>
                        {
                            ["snapshotId"] = id,
                            ["count"] = items.Count,
                            ["byType"] = byType,
                            ["byLayer"] = byLayer,
                            ["handles"] = items.Select(item => item.Handle).ToList(),
                            ["bbox"] = items.Count == 0 ? null : (object)new Dictionary<string, object>
                            {
                                ["minx"] = items.Min(item => item.MinX),
                                ["miny"] = items.Min(item => item.MinY),
                                ["maxx"] = items.Max(item => item.MaxX),
                                ["maxy"] = items.Max(item => item.MaxY),
                            },
                        },
                    };
                }
                catch (Exception ex) { return FailDict(ex); }
            });
        }

        // 相对某次 snapshot 的增/删/改：几何或图层或颜色有变算 changed；hatch 区域是边界的函数，几何没变区域就没变。
        object SceneDiff(JsonElement parameters)
        {
            return RunInDoc(() =>
            {
                try
                {
                    var snapshotId = GetS(parameters, "since", "");
                    // An empty or unknown id fails early and lists the known ids so the caller can
                    // pick a valid one.
                    if (string.IsNullOrEmpty(snapshotId) || !SceneSnapshots.TryGetValue(snapshotId, out var before))
                    {
                        return new Dictionary<string, object>
                        {
                            ["ok"] = false,
                            ["error"] = $"找不到快照 '{snapshotId}'；先调 scene_snapshot 拿 snapshotId",
                            ["known"] = SceneSnapshots.Keys.ToList(),
                        };
                    }
                    var now = ReadScene();
                    var after = now.ToDictionary(i => i.Handle, i => i, StringComparer.OrdinalIgnoreCase);
                    // Added means a handle exists now but not in the snapshot, and removed means
                    // the reverse. Both lists keep the full SceneItem so Describe can report type
                    // and layer.
                    var added = after.Keys.Where(h => !before.Items.ContainsKey(h)).Select(h => after[h]).ToList();
                    var removed = before.Items.Keys.Where(h => !after.ContainsKey(h)).Select(h => before.Items[h]).ToList();
                    var changed = new List<string>();
                    foreach (var kv in after)
                    {
                        // Only handles present on both sides can be counted as changed, so added
                        // and removed items never also show up in changed.
                        if (!before.Items.TryGetValue(kv.Key, out var old)) continue;
                        var cur = kv.Value;
                        // Layer names compare by exact string and colour by color index. Each
                        // bounding-box edge compares separately against GeomTolLen, so a shift
                        // within tolerance on every edge goes unreported. Entity type is not
                        // compared.
                        if (old.Layer != cur.Layer || old.Color != cur.Color
                            || Math.Abs(old.MinX - cur.MinX) > GeomTolLen || Math.Abs(old.MaxX - cur.MaxX) > GeomTolLen
                            || Math.Abs(old.MinY - cur.MinY) > GeomTolLen || Math.Abs(old.MaxY - cur.MaxY) > GeomTolLen)
                        {
                            changed.Add(kv.Key);
                        }
                    }
                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["data"] = new Dictionary<string, object>
                        {
                            ["since"] = before.Id,
                            ["addedCount"] = added.Count,
                            ["removedCount"] = removed.Count,
                            ["changedCount"] = changed.Count,
                            ["added"] = added.Select(Describe).ToList(),
                            ["removed"] = removed.Select(Describe).ToList(),
                            ["changed"] = changed,
                            ["addedByType"] = added.GroupBy(item => item.Type).ToDictionary(group => group.Key, group => group.Count()),
                            ["addedByLayer"] = added.GroupBy(item => item.Layer).ToDictionary(group => group.Key, group => group.Count()),
                            ["totalBefore"] = before.Items.Count,
                            ["totalAfter"] = after.Count,
                        },
                    };
                }
                catch (Exception ex) { return FailDict(ex); }
            });
        }

        // 把一组句柄写进工程元素的扩展数据（LinkedHandles 应用名）。元素须 forWrite。
        static void WriteLinkedHandles(Transaction transaction, Database database, Entity entity, IEnumerable<string> handles)
        {
            // The table is opened for write on every call so the application name can be
            // registered before any extended data uses it.
            var regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForWrite);
            if (!regApps.Has("LinkedHandles"))
            {
                var reg = new RegAppTableRecord { Name = "LinkedHandles" };
                regApps.Add(reg);
                transaction.AddNewlyCreatedDBObject(reg, true);
            }
            var rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LinkedHandles"),
                new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            foreach (var handle in handles)
            {
                // Handles are parsed as hexadecimal, so "2A3F" becomes 0x2A3F. Entries that fail
                // to parse are dropped silently, and an empty list still writes an opening and
                // closing brace with nothing between them.
                if (long.TryParse(handle, NumberStyles.HexNumber, null, out var n))
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataHandle, new Handle(n)));
            }
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));
            // The assignment is made before the buffer is disposed, since the entity takes its
            // values from the buffer at that point.
            entity.XData = rb;
            rb.Dispose();
        }

        // 发出一条菜单路由命令，然后等待结果：新窗口或目标控件（PaletteSet 面板）出现则返结果。
        object RouteAndWait(JsonElement parameters)
        {
            var route = GetS(parameters, "route", "");
            if (string.IsNullOrWhiteSpace(route)) return FailDict("缺少参数 route（先用 cadqto_routes 查）");
            route = route.Trim();
            // Rejects anything that is not a single token, so the text sent below cannot carry
            // extra commands or line breaks.
            if (route.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) return FailDict("参数 route 只能是单个命令名（不含空白或控制字符）");
            // Adds the prefix only when it is missing, ignoring case. For example, "takeoff"
            // becomes "CADQTO_takeoff", while "cadqto_takeoff" stays as it is.
            if (!route.StartsWith("CADQTO_", StringComparison.OrdinalIgnoreCase)) route = "CADQTO_" + route;
            var expect = GetS(parameters, "expect", "");
            var timeoutMs = GetI(parameters, "timeoutMs", 8000);
            var documentManager = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            if (documentManager.MdiActiveDocument == null) return FailDict("no active document");

            var pid = Environment.ProcessId;
            // Windows that are already visible with a title are captured before the command is
            // sent, so only windows that appear afterwards count as results.
            var before = new HashSet<string>(Ui.ListWindows(pid).Where(w => w.Visible && !string.IsNullOrEmpty(w.Title)).Select(w => w.Handle), StringComparer.OrdinalIgnoreCase);
            // 直接触发路由。
            string sendError = null;
            _ = Task.Run(async () => { sendError = RunOnUiThread(() => { documentManager.MdiActiveDocument.SendStringToExecute("\x03\x03" + route + "\n", true, false, false); return null; }, timeoutMs); });

            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            List<string> appearedTitles = null;
            var checks = 0;
            // Polls every 250 ms until the deadline. With the default 8000 ms that is about 32
            // checks.
            while (DateTime.Now < deadline)
            {
                Thread.Sleep(250);
                checks++;
                if (sendError != null) return FailDict(sendError);
                var appearedWindow = Ui.ListWindows(pid).Where(w => w.Visible && !string.IsNullOrEmpty(w.Title) && !before.Contains(w.Handle)).ToList();
                // When expect is given, a new window must also contain it in its title, ignoring
                // case. Without expect, any new titled window is a success.
                if (expect.Length > 0) appearedWindow = appearedWindow.Where(w => w.Title.IndexOf(expect, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (appearedWindow.Count > 0)
                {
                    appearedTitles = appearedWindow.Select(window => window.Title).ToList();
                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["data"] = new Dictionary<string, object>
                        {
                            ["route"] = route,
                            ["elapsedMs"] = (int)(timeoutMs - (deadline - DateTime.Now).TotalMilliseconds),
                            ["appeared"] = appearedWindow.Select(window => new Dictionary<string, object> { ["title"] = window.Title, ["className"] = window.ClassName, ["isModal"] = window.IsModal, ["handle"] = window.Handle, ["kind"] = "window" }).ToList(),
                        },
                    };
                }
                // 查找控件树——按显示文字找。
                if (expect.Length > 0 && checks % 4 == 0)
                {
                    var mainWindow = Ui.FindWindow(pid, "");
                    if (mainWindow != null)
                    {
                        // The first matching node is the one reported; windows get priority
                        // because they are checked first on each pass.
                        var nodes = Ui.Find(pid, mainWindow.Title, expect, null, null, true, 1);
                        if (nodes.Count > 0)
                        {
                            return new Dictionary<string, object>
                            {
                                ["ok"] = true,
                                ["data"] = new Dictionary<string, object>
                                {
                                    ["route"] = route,
                                    ["elapsedMs"] = (int)(timeoutMs - (deadline - DateTime.Now).TotalMilliseconds),
                                    ["appeared"] = new List<object> { new Dictionary<string, object> { ["title"] = nodes[0].Name, ["className"] = nodes[0].ClassName, ["isModal"] = false, ["handle"] = "", ["kind"] = "control", ["path"] = nodes[0].Path } },
                                },
                            };
                        }
                    }
                }
            }
            return new Dictionary<string, object>
            {
                ["ok"] = false,
                ["error"] = $"路由已提交，但 {timeoutMs}ms 内既没出现新窗口，主窗树里也没有名为 '{expect}' 的控件（PaletteSet 面板请传面板内独有文字，例如面板标题标签）",
                ["data"] = new Dictionary<string, object> { ["route"] = route, ["appeared"] = appearedTitles ?? new List<string>() },
            };
        }

        static List<SceneItem> ReadScene()
        {
            // With no open document this throws. The tool methods catch it and turn it into a
            // failure dictionary.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                      ?? throw new InvalidOperationException("no active document");
            var db = doc.Database;
            var result = new List<SceneItem>();
            using (var transaction = db.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId objectId in modelSpace)
                {
                    // Model-space records that are not entities are skipped.
                    if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity) continue;
                    var item = new SceneItem
                    {
                        Handle = entity.Handle.ToString(),
                        Type = entity.GetType().Name,
                        Layer = entity.Layer,
                        Color = entity.Color.ColorIndex,
                    };
                    try
                    {
                        // Some entities throw when asked for extents. Their box stays at zeros, so
                        // in a diff only layer or colour changes can mark them as changed.
                        var bounds = entity.GeometricExtents;
                        item.MinX = bounds.MinPoint.X;
                        item.MinY = bounds.MinPoint.Y;
                        item.MaxX = bounds.MaxPoint.X;
                        item.MaxY = bounds.MaxPoint.Y;
                    }
                    catch { /* no readable extents: leave zeros */ }
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Only handle, type and layer are kept, which keeps the added and removed lists small.
        /// </summary>
        static Dictionary<string, object> Describe(SceneItem item) => new Dictionary<string, object>
        {
            ["handle"] = item.Handle,
            ["type"] = item.Type,
            ["layer"] = item.Layer,
        };

        /// <summary>
        /// Error text is the exception type followed by its message, for example
        /// "InvalidOperationException: no active document".
        /// </summary>
        static Dictionary<string, object> FailDict(Exception ex) => new Dictionary<string, object>
        {
            ["ok"] = false,
            ["error"] = $"{ex.GetType().Name}: {ex.Message}",
        };

        static Dictionary<string, object> FailDict(string error) => new Dictionary<string, object>
        {
            ["ok"] = false,
            ["error"] = error,
        };

        static string SelStr(JsonElement args, string key)
        {
            // An args value that is not a JSON object, or a missing key, yields null.
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var value)) return null;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => null,
                _ => value.GetRawText(),
            };
        }

        static string SelStr(JsonElement args, string key, string fallback)
        {
            var value = SelStr(args, key);
            // A missing, null or whitespace-only value falls back, so "  " gives the fallback too.
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        static bool SelBool(JsonElement args, string key)
        {
            // Only a literal JSON true counts. The string "true" or the number 1 yields false.
            return args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
        }

        static int SelLimit(JsonElement args, int def)
        {
            var value = def;
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("limit", out var element))
            {
                // Accepts either a JSON integer or a numeric string. A value that is neither, or
                // does not fit an int, leaves the default in place.
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var i)) value = i;
                else if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var j)) value = j;
            }
            // The result is always between 1 and 5000, default included. For example, "9000"
            // becomes 5000 and 0 becomes 1.
            return Math.Clamp(value, 1, 5000);
        }
    }
}
