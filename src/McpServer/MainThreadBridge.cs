/*
 * Lets other threads run work on AutoCAD's main thread and wait for the answer. Callers queue a
 * job and block on its event. An Idle handler, subscribed once, drains the queue, stores each
 * job's result or exception and signals it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed class MainThreadBridge
    {
        private readonly ConcurrentQueue<Job> _queue = new();
        private readonly object _gate = new();
        private bool _hooked;

        public void EnsureHooked()
        {
            lock (_gate)
            {
                // Checked under the lock so concurrent callers subscribe OnIdle only once.
                if (_hooked) return;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                _hooked = true;
            }
        }

        private void OnIdle(object? sender, EventArgs e)
        {
            // One Idle event runs every job queued so far, not just one.
            while (_queue.TryDequeue(out var job))
            {
                try { job.Result = job.Work(); }
                catch (Exception ex) { job.Error = ex; }
                job.Done.Set();
            }
        }

        public T RunOnMainThread<T>(Func<T> work, int timeoutMs = 20000)
        {
            EnsureHooked();
            var job = new Job { Work = () => work() };
            _queue.Enqueue(job);
            // If AutoCAD raises no Idle within the timeout (20000 ms by default), the caller gets
            // a TimeoutException.
            if (!job.Done.WaitOne(timeoutMs))
                throw new TimeoutException("Main-thread dispatch timed out (AutoCAD not idle?)");
            job.Done.Dispose();
            // An exception from the work is rethrown on the calling thread.
            if (job.Error != null) throw job.Error;
            return (T)job.Result!;
        }

        /// <summary>
        /// Wraps the Action as a function returning null, reusing the generic path.
        /// </summary>
        public void RunOnMainThread(Action work, int timeoutMs = 20000) =>
            RunOnMainThread<object?>(() => { work(); return null; }, timeoutMs);

        private sealed class Job
        {
            public Func<object?>? Work;
            public object? Result;
            public Exception? Error;
            public readonly ManualResetEvent Done = new(false);
        }
    }
}
