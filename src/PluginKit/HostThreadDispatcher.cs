/*
 * Runs work on a host's UI thread through the SynchronizationContext an adapter stores in Context.
 * Calls made on that context, or while Context is null, run inline. All other calls are marshalled
 * with Send, which runs the action synchronously before Invoke returns.
 */
using System;
using System.Threading;

namespace CadQuantityTakeoffToolbox.PluginKit
{
    /// <summary>可复用的宿主线程派发基元（各适配器自持一份 SynchronizationContext）。</summary>
    public sealed class HostThreadDispatcher
    {
        /// <summary>宿主线程上捕获的同步上下文；null = 直接执行。</summary>
        public SynchronizationContext Context { get; set; }

        public bool IsOnHostThread => Context == null || SynchronizationContext.Current == Context;

        public void Invoke(Action action)
        {
            if (action == null) { return; }
            var ctx = Context;
            if (ctx == null || SynchronizationContext.Current == ctx)
            {
                action();
                return;
            }
            ctx.Send(_ => action(), null);
        }
    }
}
