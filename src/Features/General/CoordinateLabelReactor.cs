/*
 * Keeps coordinate-label text in step with the leader's labelled point. Each database is hooked
 * once; ObjectModified only queues the ids of MLeaders on the label layer, and the queue is
 * flushed when a command ends or is cancelled, or on the next application Idle. A flush recomputes
 * each label from its first leader vertex and writes the MText only when the text differs. A
 * shared _updating flag makes modification events raised by the flush's own writes get ignored
 * instead of queued again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 坐标标注随动：订阅 Database.ObjectModified，拖动引线端点时用 CommandEnded 聚合刷新，
    /// 避免拖动过程中逐帧重写 MText 导致卡顿。
    /// </summary>
    internal static class CoordinateLabelReactor
    {
        /// <summary>
        /// Keyed by the database's unmanaged pointer so a database is hooked once however many
        /// labels are created.
        /// </summary>
        private static readonly HashSet<nint> HookedDatabases = new HashSet<nint>();
        /// <summary>
        /// A set, so a label modified many times during one drag is refreshed once.
        /// </summary>
        private static readonly HashSet<ObjectId> PendingLabels = new HashSet<ObjectId>();
        /// <summary>
        /// Ensures OnIdle is attached to Application.Idle at most once at a time.
        /// </summary>
        private static bool _idleSubscribed;
        /// <summary>
        /// True while a flush runs; the label writes then raise ObjectModified, and this flag stops
        /// them being queued again.
        /// </summary>
        private static bool _updating;

        public static void EnsureHooked(Document document)
        {
            if (document == null)
            {
                return;
            }

            Database database = document.Database;
            // Add returns false for an already-hooked database, so handlers are never attached
            // twice.
            if (!HookedDatabases.Add(database.UnmanagedObject))
            {
                return;
            }

            database.ObjectModified += OnObjectModified;

            // 拖动命令结束时一次性聚合刷新，避免拖动过程中逐帧重写 MText
            document.CommandEnded += (_, __) => FlushPending();
            document.CommandCancelled += (_, __) => FlushPending();

            GeneralLog.Debug("[坐标标注] 随动已挂（拖动标注即更新坐标）");
        }

        private static void OnObjectModified(object sender, ObjectEventArgs e)
        {
            if (_updating || e.DBObject == null)
            {
                return;
            }

            if (!CoordinateLabelService.IsCoordinateLabel(e.DBObject))
            {
                return;
            }

            // 只收集，不在 ObjectModified 里开事务回写（避免嵌套修改）
            PendingLabels.Add(e.DBObject.ObjectId);
            // The Idle hook covers changes that happen without a command ending.
            SubscribeIdle();
        }

        private static void SubscribeIdle()
        {
            if (_idleSubscribed)
            {
                return;
            }

            _idleSubscribed = true;
            Application.Idle += OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // With nothing queued the handler removes itself and clears the flag, so the next
            // modification subscribes again.
            if (PendingLabels.Count == 0)
            {
                Application.Idle -= OnIdle;
                _idleSubscribed = false;
                return;
            }

            FlushPending();
        }

        private static void FlushPending()
        {
            if (_updating || PendingLabels.Count == 0)
            {
                return;
            }

            // A snapshot is taken and the set cleared before refreshing, so the loop does not
            // iterate the live set.
            List<ObjectId> ids = new List<ObjectId>(PendingLabels);
            PendingLabels.Clear();

            _updating = true;
            try
            {
                foreach (ObjectId id in ids)
                {
                    // Each label is refreshed on its own; a failing label is logged and the rest of
                    // the batch still runs.
                    try
                    {
                        RefreshLabel(id);
                    }
                    catch (System.Exception ex)
                    {
                        GeneralLog.Debug("[坐标标注] 随动更新失败 " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                GeneralLog.Debug("[坐标标注] 随动更新失败 " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                _updating = false;
            }
        }

        private static void RefreshLabel(ObjectId labelId)
        {
            // Returns when the id has no owning database.
            Database database = labelId.Database;
            if (database == null)
            {
                return;
            }

            Document document = Application.DocumentManager.GetDocument(database);
            // A document lock is taken when a document owns the database, since Idle and
            // command-ended callbacks run outside a command; a null document yields no lock.
            using (document?.LockDocument())
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // Opening with erased objects excluded returns null for an erased or non-leader
                // id, which ends the refresh.
                MLeader leader = transaction.GetObject(labelId, OpenMode.ForRead, false) as MLeader;
                if (leader == null)
                {
                    transaction.Commit();
                    return;
                }

                Point3d point = leader.GetFirstVertex(0);
                CoordinateLabelSettings settings = CoordinateLabelSettings.Read(database, transaction);
                string contents = CoordinateLabelService.FormatContents(point, settings);

                // Equal text means no write, e.g. when only the text end of the leader was
                // dragged, so nothing is modified needlessly.
                if (string.Equals(leader.MText == null ? null : leader.MText.Contents, contents, StringComparison.Ordinal))
                {
                    transaction.Commit();
                    return;
                }

                // The MText is fetched, changed and assigned back so the leader stores the new
                // contents.
                leader.UpgradeOpen();
                MText text = leader.MText;
                text.Contents = contents;
                leader.MText = text;
                transaction.Commit();
            }
        }
    }
}
