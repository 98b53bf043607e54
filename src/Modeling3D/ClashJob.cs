/*
 * Runs a pairwise clash check over 3D solids as a resumable sweep that the caller drives in time
 * slices. Create gets the entries and the sweep axis from SolidContactIndex.Prepare and copies its
 * index statistics into Result. Each Step continues the double loop from the stored _i/_j, skips
 * pairs whose boxes are apart, and passes the remaining pairs to ResolvePair, which writes into
 * the shared Result. When the sweep ends or is cancelled, Finalise records the timing and the note
 * once.
 */
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 一片的执行结果。Step 每次跑 budgetMs 就交还控制权，进度条和中止按钮由调用方拿 Progress 驱动。
    /// </summary>
    public sealed class ClashStepResult
    {
        public long ElapsedMs { get; set; }
        public int PairsTested { get; set; }
        public bool Done { get; set; }
        /// <summary>
        /// A cancelled or capped job reports both Done and Stopped as true, and ToString then shows
        /// 已中止 rather than 已完成.
        /// </summary>
        public bool Stopped { get; set; }
        /// <summary>
        /// Progress is measured in outer rows (_i / count), so it moves per row rather than per
        /// pair.
        /// </summary>
        public double Progress { get; set; }
        public override string ToString() => $"{(Done ? (Stopped ? "已中止" : "已完成") : "进行中")} {Progress:P0}；"
            + $"本片 {PairsTested} 对 / {ElapsedMs}ms";
    }

    /// <summary>
    /// 可分片求解的作业：把双层扫描循环拆成 Step(budgetMs)，每次跑一段就返回，
    /// 调用方据此刷新进度和处理中止。
    /// </summary>
    public sealed class ClashJob
    {
        private readonly List<ContactEntry> _entries;
        private readonly ContactSolveOptions _opt;
        private readonly int _axis;
        private int _i;
        private int _j;
        /// <summary>
        /// 行基准 MaxA 外提：它只取决于 _i，不必在窗口循环里反复读。
        /// </summary>
        private double _maxA;
        private int _kernelCalls;
        private bool _cancelled;
        /// <summary>当前行 (_i) 的 MaxA 与 _j 是否已初始化；跨片保留。</summary>
        private bool _initialised;
        /// <summary>
        /// Started in Create before Prepare and never stopped, so it measures wall time since
        /// creation, including the pauses between slices.
        /// </summary>
        private readonly Stopwatch _total;

        /// <summary>
        /// Zero or less means no cap. Reaching the cap ends the job and marks it cancelled.
        /// </summary>
        public int MaxPairs { get; set; }
        public int PairsScanned { get; private set; }
        public bool IsDone { get; private set; }
        public bool IsCancelled => _cancelled;
        public double Progress => _entries.Count == 0 ? 1 : Math.Min(1.0, (double)_i / _entries.Count);
        public ContactBatchResult Result { get; } = new ContactBatchResult();

        private ClashJob(List<ContactEntry> entries, int axis, ContactSolveOptions opt, Stopwatch total)
        {
            _entries = entries;
            _axis = axis;
            _opt = opt;
            _total = total;
        }

        public static ClashJob Create(IEnumerable<Solid3d> solids, ContactSolveOptions options = null)
        {
            var opt = options ?? new ContactSolveOptions();
            var total = new Stopwatch();
            total.Start();
            var prepared = new ContactBatchResult();
            int axis;
            var entries = SolidContactIndex.Prepare(solids, prepared, out axis, opt);
            // Index time covers only Prepare. Finalise later subtracts it to get SolveMs.
            prepared.IndexMs = total.ElapsedMilliseconds;

            var job = new ClashJob(entries, axis, opt, total);
            var r = job.Result;
            // Result is get-only and created by the job, so Prepare's statistics are copied field
            // by field instead of replacing the object.
            r.Solids = prepared.Solids;
            r.NaivePairs = prepared.NaivePairs;
            r.SkippedSolids = prepared.SkippedSolids;
            r.IndexMs = prepared.IndexMs;
            r.BoxesDeclared = prepared.BoxesDeclared;
            r.BoxExtentsRead = prepared.BoxExtentsRead;
            r.BoxVerifySamples = prepared.BoxVerifySamples;
            r.BoxVerifyMismatches = prepared.BoxVerifyMismatches;
            r.BoxHintsRejected = prepared.BoxHintsRejected;
            // With fewer than two solids the job is done at once. Step then returns early and
            // Finalise never runs, so SolveMs and KernelCalls keep their defaults.
            if (entries.Count < 2)
            {
                r.Note = "实体不足两个";
                job.IsDone = true;
            }
            return job;
        }

        public void Cancel() => _cancelled = true;

        /// <summary>
        /// 跑最多 budgetMs 毫秒就返回。budgetMs ≤ 0 表示不设预算（只被 Cancel、MaxPairs 或做完打断）。
        /// </summary>
        public ClashStepResult Step(double budgetMs = 30d)
        {
            var sw = Stopwatch.StartNew();
            // Counts only the pairs resolved in this slice. Result.TestedPairs keeps the running
            // total.
            int slicePairs = 0;
            // Calling Step again after completion does no work and does not finalise a second
            // time.
            if (IsDone) return new ClashStepResult { Done = true, Stopped = _cancelled, Progress = Progress };
            double tol = _opt.Tolerance;
            while (_i < _entries.Count)
            {
                if (_cancelled) break;
                // The budget is checked once per pair, so a slice can run past budgetMs by the
                // length of one ResolvePair call.
                if (budgetMs > 0 && sw.Elapsed.TotalMilliseconds >= budgetMs) break;
                // 片间不丢进度：_i/_j 存在字段里由下一片接续，而不是从 _entries[_i] 重来整行。
                if (!_initialised) { _maxA = SolidContactIndex.MaxOf(_entries[_i].Box, _axis); _j = _i + 1; _initialised = true; }
                if (_j >= _entries.Count) { _i++; _initialised = false; continue; }

                var a = _entries[_i];
                var b = _entries[_j];
                // This ends the whole row, not just the pair. The loop relies on entries being
                // ordered by their minimum along _axis. For example, with _maxA = 10 and tol =
                // 0.01, a b starting at 10.5 means no later entry can touch a.
                if (SolidContactIndex.MinOf(b.Box, _axis) > _maxA + tol) { _i++; _initialised = false; continue; }
                // _j is advanced before the other-axis tests, so a pair skipped by them is not
                // visited again in the next slice.
                _j++;
                PairsScanned++;
                // A pair that overlaps on the sweep axis is still rejected if its boxes are apart
                // on either of the other two axes.
                if (SolidContactIndex.Apart(a.Box, b.Box, SolidContactIndex.NextAxis(_axis, 1), tol)
                    || SolidContactIndex.Apart(a.Box, b.Box, SolidContactIndex.NextAxis(_axis, 2), tol))
                    continue;

                Result.TestedPairs++;
                slicePairs++;
                SolidContactIndex.ResolvePair(a, b, _opt, Result, ref _kernelCalls);
                if (MaxPairs > 0 && Result.TestedPairs >= MaxPairs)
                {
                    IsDone = true;
                    _cancelled = true;
                    break;
                }
            }
            if (_i >= _entries.Count || _cancelled)
            {
                IsDone = true;
                Finalise();
            }
            return new ClashStepResult { ElapsedMs = sw.ElapsedMilliseconds, PairsTested = slicePairs, Done = IsDone, Stopped = _cancelled, Progress = Progress };
        }

        /// <summary>跑到做完为止。</summary>
        public ContactBatchResult RunToEnd(double budgetMs = 0)
        {
            while (!IsDone) Step(budgetMs);
            return Result;
        }

        /// <summary>
        /// 收尾登记：求解耗时、内核调用次数和说明；被中止且未测完时注明结果不完整。
        /// </summary>
        private void Finalise()
        {
            // Because _total keeps running, SolveMs includes the time the caller spent between
            // slices, not only the time spent inside Step.
            Result.SolveMs = _total.ElapsedMilliseconds - Result.IndexMs;
            Result.KernelCalls = _kernelCalls;
            Result.Note = SolidContactIndex.Describe(Result);
            // Hitting MaxPairs also sets _cancelled, so a capped run gets the incomplete note as
            // well, unless every naive pair was tested.
            if (_cancelled && Result.TestedPairs < Result.NaivePairs)
                Result.Note += "；**作业被提前中止，结果不完整**";
        }
    }
}
