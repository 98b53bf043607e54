/*
 * Implements agent-facing tools that work on the active AutoCAD drawing and on this process's own
 * windows, each returning a dictionary with an "ok" flag plus either "data" or "error". SceneDiff
 * uses ReadScene to compare the current model-space entities, keyed by handle, with a stored
 * snapshot. SceneFixture builds a fixed test scene on a dedicated layer and links its text labels
 * to circles through LinkedHandles xdata written by WriteLinkedHandles. RouteAndWait sends a
 * CADQTO_ command from a background task, then polls the window list, and now and then the main
 * window's control tree, until evidence appears or the timeout passes. The ui_ tools only read
 * window and control information through Ui, and every tool except RouteAndWait catches exceptions
 * and turns them into error dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.UiAutomation;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        // -----------------------------------------------------------------
        // Snapshot bookkeeping
        // -----------------------------------------------------------------

        /// <summary>
        /// What is on the canvas now compared with a snapshot taken earlier.
        ///
        /// Matching is by handle, not by geometry or layer, so a moved circle reads as a
        /// change rather than a delete-plus-add.
        /// </summary>
        private object SceneDiff(System.Text.Json.JsonElement parameters)
        {
            return RunInDoc(() =>
            {
                try
                {
                    SceneSnapshotData before;
                    // "since" defaults to empty, so a call without it always takes the error
                    // branch; the error lists the snapshot IDs currently stored so the caller can
                    // pick a valid one.
                    var since = GetS(parameters, "since", "");
                    if (string.IsNullOrEmpty(since) || !SceneSnapshots.TryGetValue(since, out before))
                    {
                        return new Dictionary<string, object>
                        {
                            ["ok"] = false,
                            ["error"] = "找不到快照 '" + since + "'；先调 scene_snapshot 拿 snapshotId",
                            ["known"] = SceneSnapshots.Keys.ToList()
                        };
                    }

                    // The current scene is keyed by handle ignoring case, so the lookups made
                    // against "after" below match whatever letter case "before" used.
                    var after = ReadScene().ToDictionary(i => i.Handle, i => i, StringComparer.OrdinalIgnoreCase);

                    // Example: before holds 1A and 1B, after holds 1B and 2C; added is [2C],
                    // removed is [1A], and only 1B goes on to the change check below.
                    var added = after.Keys.Where(h => !before.Items.ContainsKey(h))
                                          .Select(h => after[h]).ToList();
                    var removed = before.Items.Keys.Where(h => !after.ContainsKey(h))
                                               .Select(h => before.Items[h]).ToList();

                    // Same handle, different layer, colour or extents.
                    var changed = new List<string>();
                    // Only handles present in both sets are compared, and the type is not part of
                    // the comparison.
                    foreach (var pair in after)
                    {
                        SceneItem was;
                        if (!before.Items.TryGetValue(pair.Key, out was)) continue;
                        var now = pair.Value;
                        // Colour is the ACI index read by ReadScene, and each extent edge gets a
                        // 1e-6 tolerance so floating-point noise does not count as a change; items
                        // with no readable extents keep their unset values on both sides and so
                        // compare equal on geometry.
                        if (was.Layer != now.Layer || was.Color != now.Color
                            || Math.Abs(was.MinX - now.MinX) > 1e-6
                            || Math.Abs(was.MaxX - now.MaxX) > 1e-6
                            || Math.Abs(was.MinY - now.MinY) > 1e-6
                            || Math.Abs(was.MaxY - now.MaxY) > 1e-6)
                        {
                            changed.Add(pair.Key);
                        }
                    }

                    // Added and removed entries are expanded through Describe into handle, type
                    // and layer, while changed lists bare handles only.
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
                            // The headline numbers, so simple checks don't need to
                            // list every entity.
                            ["addedByType"] = added.GroupBy(item => item.Type)
                                .ToDictionary(group => group.Key, group => group.Count()),
                            ["addedByLayer"] = added.GroupBy(item => item.Layer)
                                .ToDictionary(group => group.Key, group => group.Count()),
                            ["totalBefore"] = before.Items.Count,
                            ["totalAfter"] = after.Count
                        }
                    };
                }
                catch (Exception ex)
                {
                    // Also catches ReadScene throwing when no document is active.
                    return FailDict(ex);
                }
            });
        }

        // -----------------------------------------------------------------
        // Scene fixtures
        // -----------------------------------------------------------------

        /// <summary>
        /// Writes a small, known network onto the canvas so the agent has something to
        /// analyse and edit without hand-drawing or pressing a button.
        ///
        /// Everything goes on one layer which is wiped first, so repeated calls
        /// give the same scene instead of piling shapes up. The labels carry the
        /// LinkedHandles xdata pointing at the circles.
        /// </summary>
        private object SceneFixture(System.Text.Json.JsonElement parameters)
        {
            return RunInDoc(() =>
            {
                // Checked before any transaction starts, so a missing document returns an error
                // without touching anything.
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null) return FailDict("no active document");
                var database = document.Database;

                // The name defaults to "network", and wiping is on unless "wipe" is passed as 0.
                var fixture = GetS(parameters, "name", "network");
                var wipe = GetI(parameters, "wipe", 1) != 0;

                try
                {
                    var created = new List<Dictionary<string, object>>();

                    using (var transaction = database.TransactionManager.StartTransaction())
                    {
                        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                        // The layer is created once with ACI colour 2 and reused on later calls.
                        if (!layers.Has(FixtureLayer))
                        {
                            layers.UpgradeOpen();
                            var record = new LayerTableRecord
                            {
                                Name = FixtureLayer,
                                Color = Color.FromColorIndex(ColorMethod.ByAci, 2)
                            };
                            layers.Add(record);
                            transaction.AddNewlyCreatedDBObject(record, true);
                        }

                        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                        var space = (BlockTableRecord)transaction.GetObject(
                            blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        if (wipe)
                        {
                            // IDs are collected in one pass and erased in a second, so model space
                            // is not modified while it is being enumerated; the layer match
                            // ignores case.
                            var stale = new List<ObjectId>();
                            foreach (ObjectId id in space)
                            {
                                var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                                if (entity != null && string.Equals(
                                        entity.Layer, FixtureLayer, StringComparison.OrdinalIgnoreCase))
                                {
                                    stale.Add(id);
                                }
                            }
                            foreach (var id in stale)
                            {
                                ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).Erase();
                            }
                        }

                        // The name check comes after layer creation and the wipe, but Abort rolls
                        // the whole transaction back, so an unknown fixture name leaves the
                        // drawing exactly as it was.
                        if (!fixture.Equals("network", StringComparison.OrdinalIgnoreCase))
                        {
                            transaction.Abort();
                            return FailDict("未知 fixture '" + fixture + "'（目前只有 network）");
                        }

                        // Six circles in a zigzag row and two labels: the first label
                        // links the first three circles, the second label the other three.
                        var featureHandles = new List<string>();
                        // Centres are x = index * 1200 and y = (index % 2) * 900, giving (0,0),
                        // (1200,900), (2400,0), (3600,900), (4800,0), (6000,900), each with radius
                        // 250.
                        for (int index = 0; index < 6; index++)
                        {
                            var feature = new Circle(
                                new Point3d(index * 1200, (index % 2) * 900, 0),
                                Vector3d.ZAxis,
                                250);
                            feature.Layer = FixtureLayer;
                            space.AppendEntity(feature);
                            transaction.AddNewlyCreatedDBObject(feature, true);
                            // The handle is read after AppendEntity, once the circle belongs to
                            // the database, and is stored as the hex string that
                            // WriteLinkedHandles parses back.
                            featureHandles.Add(feature.Handle.ToString());
                            created.Add(new Dictionary<string, object>
                            {
                                ["handle"] = feature.Handle.ToString(),
                                ["type"] = "Circle"
                            });
                        }

                        // Both labels sit at x 7200, just right of the last circle at 6000, one on
                        // each row of the zigzag.
                        var arrowA = new DBText
                        {
                            TextString = "测试组A",
                            Position = new Point3d(7200, 0, 0),
                            Height = 300
                        };
                        arrowA.Layer = FixtureLayer;
                        space.AppendEntity(arrowA);
                        transaction.AddNewlyCreatedDBObject(arrowA, true);
                        // Take(3) links the circles at x 0, 1200 and 2400.
                        WriteLinkedHandles(transaction, database, arrowA, featureHandles.Take(3));
                        // The created list reports labels as "Text", whereas ReadScene would
                        // report the same entities by their class name.
                        created.Add(new Dictionary<string, object>
                        {
                            ["handle"] = arrowA.Handle.ToString(),
                            ["type"] = "Text"
                        });

                        var arrowB = new DBText
                        {
                            TextString = "测试组B",
                            Position = new Point3d(7200, 900, 0),
                            Height = 300
                        };
                        arrowB.Layer = FixtureLayer;
                        space.AppendEntity(arrowB);
                        transaction.AddNewlyCreatedDBObject(arrowB, true);
                        // Skip(3) links the remaining circles at x 3600, 4800 and 6000.
                        WriteLinkedHandles(transaction, database, arrowB, featureHandles.Skip(3));
                        created.Add(new Dictionary<string, object>
                        {
                            ["handle"] = arrowB.Handle.ToString(),
                            ["type"] = "Text"
                        });

                        // Nothing is saved unless this line is reached; an exception earlier
                        // disposes the transaction uncommitted and the catch reports it.
                        transaction.Commit();
                    }

                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["data"] = new Dictionary<string, object>
                        {
                            ["fixture"] = fixture,
                            ["layer"] = FixtureLayer,
                            ["wiped"] = wipe,
                            ["created"] = created
                        }
                    };
                }
                catch (Exception ex)
                {
                    return FailDict(ex);
                }
            });
        }

        /// <summary>
        /// Writes LinkedHandles xdata: the RegApp name, then the handles
        /// between "{" and "}" control strings.
        /// </summary>
        private static void WriteLinkedHandles(
            Transaction transaction,
            Database database,
            Entity entity,
            IEnumerable<string> handles)
        {
            // A registered application name must exist in the RegApp table before xdata under that
            // name can be attached, so it is added here on first use.
            var apps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForWrite);
            if (!apps.Has("LinkedHandles"))
            {
                var record = new RegAppTableRecord { Name = "LinkedHandles" };
                apps.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }

            // The resulting xdata reads: 1001 app name, 1002 "{", one 1005 handle per linked
            // entity, 1002 "}".
            var buffer = new ResultBuffer();
            buffer.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LinkedHandles"));
            buffer.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "{"));
            foreach (var hex in handles)
            {
                long value;
                // Strings that do not parse as hexadecimal are skipped silently, so an empty or
                // all-invalid handle list still writes the braces with nothing between them.
                if (long.TryParse(hex,
                        System.Globalization.NumberStyles.HexNumber,
                        null, out value))
                {
                    buffer.Add(new TypedValue(
                        (int)DxfCode.ExtendedDataHandle,
                        new Handle(value)));
                }
            }
            buffer.Add(new TypedValue((int)DxfCode.ExtendedDataControlString, "}"));

            // The buffer is disposed right after it is assigned to the entity.
            entity.XData = buffer;
            buffer.Dispose();
        }

        /// <summary>
        /// Runs a CADQTO_* console route and waits until a new window appears, or
        /// until a control carrying the expected text shows up in the main window.
        /// </summary>
        private object RouteAndWait(System.Text.Json.JsonElement parameters)
        {
            // Unlike the scene tools this does not run inside RunInDoc; it polls on the calling
            // thread and only the command submission goes to the UI thread.
            var route = GetS(parameters, "route", "");
            if (string.IsNullOrWhiteSpace(route))
            {
                return FailDict("缺少参数 route（先用 cadqto_routes 查）");
            }
            // The route goes to the command line followed by "\n", so a space, newline or control
            // character would end the command early and feed the rest in as further input.
            if (route.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            {
                return FailDict("route '" + route + "' 只能是单个命令名（不能含空格、换行或控制字符）");
            }
            // Example: "SCAN" becomes "CADQTO_SCAN", while "cadqto_scan" is left unchanged because
            // the prefix check ignores case.
            if (!route.StartsWith("CADQTO_", StringComparison.OrdinalIgnoreCase))
            {
                route = "CADQTO_" + route;
            }

            // Text that proves the route did something. Matched against new window
            // titles and, failing that, against controls in the main window.
            var expect = GetS(parameters, "expect", "");
            // The same timeout bounds both the polling loop and the wait inside RunOnUiThread.
            var timeoutMs = GetI(parameters, "timeoutMs", 8000);

            var documentManager = Application.DocumentManager;
            if (documentManager.MdiActiveDocument == null)
            {
                return FailDict("no active document");
            }

            // AutoCAD and this code share one process, so its windows are AutoCAD's windows.
            var pid = System.Environment.ProcessId;

            // Windows that already exist, so something reopened rather than fresh
            // (Show on a hidden palette) is still seen as a change.
            var windowsBefore = new HashSet<string>(
                Ui.ListWindows(pid).Where(window => window.Visible && !string.IsNullOrEmpty(window.Title))
                    .Select(window => window.Handle),
                StringComparer.OrdinalIgnoreCase);

            string sendError = null;
            // Submission is fire-and-forget: the loop below starts polling at once, and a non-null
            // result from RunOnUiThread is picked up as a failure on the next poll.
            System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(50);

                sendError = RunOnUiThread(() =>
                {
                    // The flags activate the document, leave inactive documents alone and suppress
                    // command echo.
                    documentManager.MdiActiveDocument.SendStringToExecute(route + "\n", true, false, false);
                    return null;
                }, timeoutMs);
            });

            // The deadline uses wall-clock time, and the loop exits as soon as it passes.
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            List<string> appearedBefore = null;
            var attempts = 0;
            while (DateTime.Now < deadline)
            {
                // The sleep comes before the first check, so the earliest possible success is
                // about 250 ms after submission.
                System.Threading.Thread.Sleep(250);
                attempts++;
                if (sendError != null)
                {
                    return FailDict(sendError);
                }

                var windows = Ui.ListWindows(pid)
                    .Where(window => window.Visible && !string.IsNullOrEmpty(window.Title))
                    .Where(window => !windowsBefore.Contains(window.Handle))
                    .ToList();

                // With expect set, a new window counts only if its title contains the text or its
                // class name contains "Dialog"; without expect, any new visible titled window
                // counts.
                if (expect.Length > 0)
                {
                    windows = windows.Where(window =>
                        window.Title.IndexOf(expect, StringComparison.OrdinalIgnoreCase) >= 0
                        || window.ClassName.IndexOf("Dialog", StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();
                }

                if (windows.Count > 0)
                {
                    // Assigned only just before returning success.
                    appearedBefore = windows.Select(window => window.Title).ToList();
                    return new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["data"] = new Dictionary<string, object>
                        {
                            ["route"] = route,
                            ["elapsedMs"] = (int)(timeoutMs - (deadline - DateTime.Now).TotalMilliseconds),
                            ["appeared"] = windows.Select(window => new Dictionary<string, object>
                            {
                                ["title"] = window.Title,
                                ["className"] = window.ClassName,
                                ["isModal"] = window.IsModal,
                                ["handle"] = window.Handle,
                                ["kind"] = "window"
                            }).ToList()
                        }
                    };
                }

                // Expected text may live inside the already-open main window, which is
                // not a new window at all.
                if (expect.Length > 0 && attempts % 4 == 0)
                {
                    // Every fourth poll, roughly once a second at 250 ms per poll, the window
                    // Ui.FindWindow returns for an empty title is searched for a control matching
                    // expect.
                    var mainWindow = Ui.FindWindow(pid, "");
                    if (mainWindow != null)
                    {
                        // Per the argument order used in UiFind: the window is given by title, the
                        // name is the expected text, there is no type or regex filter, offscreen
                        // controls are included and at most one match is returned.
                        var hit = Ui.Find(pid, mainWindow.Title, expect, null, null, true, 1);
                        if (hit.Count > 0)
                        {
                            return new Dictionary<string, object>
                            {
                                ["ok"] = true,
                                ["data"] = new Dictionary<string, object>
                                {
                                    ["route"] = route,
                                    ["elapsedMs"] = (int)(timeoutMs - (deadline - DateTime.Now).TotalMilliseconds),
                                    ["appeared"] = new List<object>
                                    {
                                        new Dictionary<string, object>
                                        {
                                            // A control match reports its name as the title and
                                            // has no window handle; "kind" and "path" tell it
                                            // apart from a window match.
                                            ["title"] = hit[0].Name,
                                            ["className"] = hit[0].ClassName,
                                            ["isModal"] = false,
                                            ["handle"] = "",
                                            ["kind"] = "control",
                                            ["path"] = hit[0].Path
                                        }
                                    }
                                }
                            };
                        }
                    }
                }
            }

            // Reached only when the deadline passes with neither a new window nor a matching
            // control and no send error was reported.
            return new Dictionary<string, object>
            {
                ["ok"] = false,
                ["error"] = "路由已提交，但 " + timeoutMs + "ms 内既没出现新窗口，主窗树里也没有名为 '" +
                    expect + "' 的控件（PaletteSet 面板请传面板内独有文字，例如面板标题标签）",
                ["data"] = new Dictionary<string, object>
                {
                    ["route"] = route,
                    ["appeared"] = appearedBefore ?? new List<string>()
                }
            };
        }

        // -----------------------------------------------------------------
        // Scene reading
        // -----------------------------------------------------------------

        private static List<SceneItem> ReadScene()
        {
            // Throws instead of returning an error dictionary; callers such as SceneDiff catch it.
            // Only model space is read, and the read-only transaction is disposed without Commit.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) throw new InvalidOperationException("no active document");

            var database = document.Database;
            var items = new List<SceneItem>();

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var space = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                foreach (ObjectId id in space)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                    // Non-entity objects are skipped, so the count covers entities only.
                    if (entity == null) continue;

                    var item = new SceneItem
                    {
                        Handle = entity.Handle.ToString(),
                        Type = entity.GetType().Name,
                        Layer = entity.Layer,
                        Color = entity.Color.ColorIndex
                    };

                    try
                    {
                        // GeometricExtents throws for entities without finite bounds; the item is
                        // still added, with its extents left unset.
                        var extents = entity.GeometricExtents;
                        item.MinX = extents.MinPoint.X;
                        item.MinY = extents.MinPoint.Y;
                        item.MaxX = extents.MaxPoint.X;
                        item.MaxY = extents.MaxPoint.Y;
                    }
                    catch
                    {
                        // Some entities have no extents (a construction line, for example).
                    }

                    items.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// A compact entry without colour or extents, used for the added and removed lists in
        /// SceneDiff.
        /// </summary>
        private static Dictionary<string, object> Describe(SceneItem item)
        {
            return new Dictionary<string, object>
            {
                ["handle"] = item.Handle,
                ["type"] = item.Type,
                ["layer"] = item.Layer
            };
        }

        /// <summary>
        /// Produces, for example, "InvalidOperationException: no active document" from ReadScene.
        /// </summary>
        private static Dictionary<string, object> FailDict(Exception ex)
        {
            return new Dictionary<string, object>
            {
                ["ok"] = false,
                ["error"] = ex.GetType().Name + ": " + ex.Message
            };
        }

        /// <summary>
        /// Passes the message through unchanged, for validation errors that have no exception.
        /// </summary>
        private static Dictionary<string, object> FailDict(string error)
        {
            return new Dictionary<string, object>
            {
                ["ok"] = false,
                ["error"] = error
            };
        }

        // -----------------------------------------------------------------
        // UI automation — read tools. Nothing here touches AutoCAD's database.
        // -----------------------------------------------------------------

        private static int UiPid { get { return System.Environment.ProcessId; } }

        /// <summary>
        /// Success envelope for the UI tools; unlike the scene tools it also names the action, and
        /// data may be null.
        /// </summary>
        private static Dictionary<string, object> UiOk(string action, object data = null)
        {
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["action"] = action,
                ["data"] = data
            };
        }

        /// <summary>
        /// Failure envelope with no action field.
        /// </summary>
        private static Dictionary<string, object> UiFail(string error)
        {
            return new Dictionary<string, object> { ["ok"] = false, ["error"] = error };
        }

        private object UiWindows(System.Text.Json.JsonElement parameters)
        {
            try
            {
                // Returned unfiltered, unlike RouteAndWait, which keeps only visible windows with
                // a title.
                var windows = Ui.ListWindows(UiPid);
                return UiOk("ui_windows", new Dictionary<string, object>
                {
                    ["pid"] = UiPid,
                    ["count"] = windows.Count,
                    ["windows"] = windows
                });
            }
            catch (Exception ex)
            {
                return UiFail(ex.GetType().Name + ": " + ex.Message);
            }
        }

        private object UiTree(System.Text.Json.JsonElement parameters)
        {
            try
            {
                // An empty window name is passed through to Ui.DumpTree; depth defaults to 6 and
                // the node cap to 400.
                var window = GetS(parameters, "window", "");
                var depth = GetI(parameters, "depth", 6);
                var max = GetI(parameters, "max", 400);
                var tree = Ui.DumpTree(UiPid, window, depth, max);
                return UiOk("ui_tree", tree);
            }
            catch (Exception ex)
            {
                return UiFail(ex.GetType().Name + ": " + ex.Message);
            }
        }

        private object UiFind(System.Text.Json.JsonElement parameters)
        {
            try
            {
                // Absent name, type and regex arrive as null, offscreen controls are excluded
                // unless includeOffscreen is non-zero, and at most 40 matches are returned by
                // default.
                var matches = Ui.Find(
                    UiPid,
                    GetS(parameters, "window", ""),
                    GetS(parameters, "name", null),
                    GetS(parameters, "type", null),
                    GetS(parameters, "regex", null),
                    GetI(parameters, "includeOffscreen", 0) != 0,
                    GetI(parameters, "max", 40));
                return UiOk("ui_find", new Dictionary<string, object>
                {
                    ["count"] = matches.Count,
                    ["matches"] = matches
                });
            }
            catch (Exception ex)
            {
                return UiFail(ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
