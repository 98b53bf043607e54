/*
 * Watches the active drawing's database for edits and erasures of door, window and opening
 * components, and re-fits them through Model3DOpeningBinder once things go quiet. Start hooks
 * document activation and binds the current drawing. OnObjectModified queues the changed
 * component's handle in Pending, and OnObjectErased raises _purgeAll. Both restart a 200 ms
 * Windows Forms timer, whose tick calls Drain. Drain waits until no command is active, then takes
 * the queued work, purges orphans if flagged and resyncs each handle. The _applying flag and the
 * Suspend counter mute both callbacks, so the plug-in's own drawing changes do not queue new work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcMgApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    // 门窗/开洞"跟随"的自动触发器。
    //
    // 订阅当前文档的 ObjectModified / ObjectErased：门窗/开洞构件被修改时登记其句柄，
    // 被删除时标记一次整体失联清理；防抖后用 Model3DOpeningBinder 重新跟随。
    //
    // 事件回调里只做句柄登记与挂定时器；命令运行期间推迟处理，
    // 等命令结束后再在主线程上改图。
    public static class Model3DOpeningWatcher
    {
        /// <summary>
        /// Makes Start and Stop idempotent, so repeated calls never attach the handlers twice.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// The one document whose Database events are currently hooked; BindCurrent moves the hooks
        /// when another drawing becomes active.
        /// </summary>
        private static Document? _bound;
        private static System.Windows.Forms.Timer? _timer;
        /// <summary>
        /// Handles are stored as hex strings, so a component modified many times within one burst
        /// is queued once; both accesses lock the set.
        /// </summary>
        private static readonly HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Work queued for a drawing that is no longer active, kept until that drawing is bound again.
        /// </summary>
        private static readonly Dictionary<Document, (string[] Handles, bool Purge)> Parked = new();
        /// <summary>
        /// Erased components are not queued by handle; instead this flag asks Drain for one
        /// drawing-wide orphan purge.
        /// </summary>
        private static bool _purgeAll;
        /// <summary>
        /// True while Drain is changing the drawing, so the modify and erase events it causes are
        /// ignored.
        /// </summary>
        private static bool _applying;
        /// <summary>
        /// Nesting counter: every live SuspendScope adds one, so callbacks stay silent until the
        /// outermost scope is disposed.
        /// </summary>
        private static int _suspended;
        private const int DebounceMilliseconds = 200;

        /// <summary>
        /// 临时静默：执行期间忽略 ObjectModified/ObjectErased 的所有回调。
        /// 供批量改图操作使用，调用方应以 using 包装，确保结束后恢复。
        /// </summary>
        public static IDisposable Suspend()
        {
            return new SuspendScope();
        }

        /// <summary>
        /// Interlocked keeps the counter exact even when scopes are opened and closed on different
        /// threads.
        /// </summary>
        private sealed class SuspendScope : IDisposable
        {
            public SuspendScope() => System.Threading.Interlocked.Increment(ref _suspended);
            public void Dispose() => System.Threading.Interlocked.Decrement(ref _suspended);
        }

        public static void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            // Because of this subscription, switching drawings moves the database hooks to the
            // newly active document.
            AcMgApp.DocumentManager.DocumentActivated += OnDocumentActivated;
            BindCurrent();
        }

        public static void Stop()
        {
            if (!_started)
            {
                return;
            }

            _started = false;
            // Errors while unhooking are swallowed so that Stop still unbinds and discards the
            // timer.
            try { AcMgApp.DocumentManager.DocumentActivated -= OnDocumentActivated; } catch { }
            Unbind();
            try
            {
                _timer?.Stop();
                _timer?.Dispose();
            }
            catch { }
            // Clearing the field makes the next Kick after a later Start build a fresh timer.
            _timer = null;
        }

        private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
        {
            BindCurrent();
        }

        private static void BindCurrent()
        {
            var doc = AcMgApp.DocumentManager.MdiActiveDocument;
            // Returning when the document is already bound prevents the same handlers from being
            // attached twice.
            if (doc == null || ReferenceEquals(doc, _bound))
            {
                return;
            }

            // Work queued for the previous drawing is set aside until it becomes active again.
            if (_bound != null)
            {
                lock (Pending)
                {
                    if (Pending.Count > 0 || _purgeAll)
                    {
                        Parked[_bound] = (Pending.ToArray(), _purgeAll);
                    }
                    Pending.Clear();
                }
                _purgeAll = false;
            }

            // The previous drawing is unhooked first, so at most one database feeds the queue.
            Unbind();
            _bound = doc;
            if (Parked.TryGetValue(doc, out var parked))
            {
                Parked.Remove(doc);
                lock (Pending)
                {
                    Pending.UnionWith(parked.Handles);
                }
                _purgeAll = _purgeAll || parked.Purge;
                Kick();
            }
            try
            {
                doc.Database.ObjectModified += OnObjectModified;
                doc.Database.ObjectErased += OnObjectErased;
            }
            catch { }
        }

        private static void Unbind()
        {
            if (_bound == null)
            {
                return;
            }
            try
            {
                _bound.Database.ObjectModified -= OnObjectModified;
                _bound.Database.ObjectErased -= OnObjectErased;
            }
            catch { }
            _bound = null;
        }

        private static void OnObjectModified(object? sender, ObjectEventArgs e)
        {
            if (_applying || _suspended > 0)
            {
                return;
            }

            // Cheap filters run in order: non-entities first, then entities with no readable kind,
            // then kinds that are not opening binders.
            if (e?.DBObject is not Entity entity)
            {
                return;
            }

            // 只对门窗/开洞构件本身的修改触发跟随。
            if (!Model3DOpeningBinder.TryReadKind(entity, out var kind))
            {
                return;
            }

            if (!Model3DOpeningBinder.IsOpeningBinder(kind))
            {
                return;
            }

            lock (Pending)
            {
                Pending.Add(entity.Handle.ToString());
            }

            Kick();
        }

        private static void OnObjectErased(object? sender, ObjectErasedEventArgs e)
        {
            if (_applying || _suspended > 0)
            {
                return;
            }

            // 门窗/开洞构件被删除 → 标记一次整体失联清理。
            if (e?.DBObject is not Entity entity)
            {
                return;
            }

            if (!Model3DOpeningBinder.TryReadKind(entity, out var kind))
            {
                return;
            }

            if (!Model3DOpeningBinder.IsOpeningBinder(kind))
            {
                return;
            }

            // The erased entity cannot be resynced, so only the purge flag is raised.
            _purgeAll = true;
            Kick();
        }

        /// <summary>
        /// Debounce: every call stops and restarts the timer. For example, events at 0, 50 and 120
        /// ms produce a single Drain at about 320 ms, and the tick runs on the UI message loop.
        /// </summary>
        private static void Kick()
        {
            if (_timer == null)
            {
                _timer = new System.Windows.Forms.Timer { Interval = DebounceMilliseconds };
                _timer.Tick += (s, e) =>
                {
                    // Stopping first makes each burst fire once; Drain itself may call Kick again
                    // to retry.
                    _timer!.Stop();
                    Drain();
                };
            }

            _timer.Stop();
            _timer.Start();
        }

        private static void Drain()
        {
            var doc = AcMgApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            // The queue belongs to the bound drawing; wait until activation has rebound it.
            if (!ReferenceEquals(doc, _bound))
            {
                Kick();
                return;
            }

            // 命令进行中时推迟处理，等命令结束后再跟随。
            try
            {
                // A non-zero CMDACTIVE means a command is still running, so Drain reschedules
                // every 200 ms until it reaches zero; failing to read the variable also
                // reschedules.
                if (Convert.ToInt16(AcMgApp.GetSystemVariable("CMDACTIVE")) != 0)
                {
                    Kick();
                    return;
                }
            }
            catch
            {
                Kick();
                return;
            }

            string[] handles;
            lock (Pending)
            {
                // Snapshot-and-clear under the lock, so handles that arrive during this pass form
                // a fresh batch.
                handles = Pending.ToArray();
                Pending.Clear();
            }

            var purged = _purgeAll;
            // The flag is reset before the work starts, so an erase during the pass schedules
            // another purge.
            _purgeAll = false;
            if (!purged && handles.Length == 0)
            {
                return;
            }

            _applying = true;
            try
            {
                // 先清理失联记录，再逐个跟随被修改的构件。
                if (purged)
                {
                    // Orphans are purged before the per-handle resync, as the inline note says.
                    foreach (var entry in Model3DOpeningBinder.PurgeOrphansAll(doc))
                    {
                        Model3DOpeningBinder.Trace("  [删除跟随] " + entry);
                    }
                }

                foreach (var text in handles)
                {
                    // Parses the hex string written by OnObjectModified; handles no longer present
                    // in this database are skipped.
                    if (!doc.Database.TryGetObjectId(new Handle(Convert.ToInt64(text, 16)), out var id))
                    {
                        continue;
                    }

                    // Components erased after being queued are also skipped.
                    if (id.IsNull || id.IsErased)
                    {
                        continue;
                    }

                    try
                    {
                        foreach (var entry in Model3DOpeningBinder.Resync(doc, id, true, true))
                        {
                            Model3DOpeningBinder.Trace("  [自动跟随] " + entry);
                        }
                    }
                    catch (Exception ex)
                    {
                        // 单个构件失败不影响其他构件，继续处理后续句柄。
                        Model3DOpeningBinder.Trace("  单樘跟随失败（已跳过）：" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Model3DOpeningBinder.Trace("自动跟随异常：" + ex.Message);
            }
            finally
            {
                // Clearing the flag in finally keeps an exception from muting the watcher
                // permanently.
                _applying = false;
            }
        }
    }
}
