/*
 * Holds an optional host synchronization context and runs actions on it synchronously, inline when
 * none is set or the caller is already on it.
 */
using System;
using System.Threading;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 宿主安全线程的调度句柄：记录宿主的同步上下文，
/// 任何线程想触达宿主文档模型都先用 <see cref="Invoke"/> 编组到该线程。
/// </summary>
public sealed class HostThreadDispatcher
{
    /// <summary>宿主同步上下文；为空时视为无需调度，动作直接执行。</summary>
    public SynchronizationContext? Context { get; set; }

    public bool IsOnHostThread => Context == null || ReferenceEquals(SynchronizationContext.Current, Context);

    /// <summary>把动作在宿主线程同步执行；无调度上下文时直接执行。</summary>
    public void Invoke(Action action)
    {
        if (action == null) return;
        var context = Context;
        // The local copy keeps a concurrent reassignment from changing the context between this
        // check and Send.
        if (context == null || ReferenceEquals(SynchronizationContext.Current, context))
        {
            action();
            return;
        }

        context.Send(_ => action(), null);
    }
}
