/*
 * Scoped teardown for toolbox runtime state. Effect records undo actions as run-once handles.
 * Provide stores a service keyed by its exact type and registers its removal as an effect. Get
 * searches this context and then its parent chain. Disposing a context undoes its effects newest
 * first and then clears its services; the parent is left untouched.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 工具箱运行时的可拆卸上下文：功能登记的副作用（命令、事件、原生库解析钩子等）
/// 在释放时按<b>登记逆序</b>撤销，关闭只是副作用的逆序归零，
/// 而不是各功能手工记住一串清理调用。
/// </summary>
public sealed class ToolboxContext : IDisposable
{
    private readonly List<IDisposable> _effects = new();
    private readonly Dictionary<Type, object> _services = new();
    private readonly ToolboxContext? _parent;
    private bool _disposed;

    public ToolboxContext(ToolboxContext? parent = null, string name = "root")
    {
        _parent = parent;
        Name = name;
    }

    /// <summary>上下文名称（诊断/日志用）。</summary>
    public string Name { get; }

    /// <summary>已登记的副作用数量（自检用）。</summary>
    public int EffectCount => _effects.Count;

    /// <summary>
    /// 登记一个副作用的撤销动作，返回句柄；句柄释放时执行撤销（只执行一次）。
    /// 上下文释放时副作用按登记<b>逆序</b>撤销（后登记的先撤）。
    /// </summary>
    public IDisposable Effect(Action undo)
    {
        if (undo is null) throw new ArgumentNullException(nameof(undo));
        var handle = new ActionDisposable(undo);
        // The handle stays in the list even if released early; the later Dispose call on it is
        // then a no-op.
        _effects.Add(handle);
        return handle;
    }

    /// <summary>登记一个按服务类型索引的服务实例；句柄释放时若仍为当前实例则移除。</summary>
    public IDisposable Provide<TService>(TService service) where TService : class
    {
        var key = typeof(TService);
        // Replaces any earlier instance of the same type: after Provide(A) then Provide(B),
        // releasing A's handle leaves B in place.
        _services[key] = service;
        return Effect(() =>
        {
            // 换新由新的 Provide 完成；这里只在最后一次仍是当前实例时移除，
            // 避免旧句柄释放时把新实例抹掉。
            if (_services.TryGetValue(key, out var cur) && ReferenceEquals(cur, service))
            {
                _services.Remove(key);
            }
        });
    }

    /// <summary>按具体服务类型取实例；本级没有时向上级查（如叶子查根的宿主服务）。</summary>
    public TService? Get<TService>() where TService : class
    {
        var key = typeof(TService);
        // Keys are the exact type argument, so a service provided as a concrete type is not found
        // by Get of its interface.
        if (_services.TryGetValue(key, out var s))
        {
            return (TService)s;
        }
        return _parent?.Get<TService>();
    }

    /// <summary>撤销所有副作用（逆序、吞异常逐项继续，保证清理不会半途而废）。</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        for (var i = _effects.Count - 1; i >= 0; i--)
        {
            try
            {
                _effects[i].Dispose();
            }
            catch
            {
                // 单项撤销失败不阻断其余清理。
            }
        }

        _effects.Clear();
        // Services are cleared only after every undo has run, so each Provide undo still finds its
        // entry.
        _services.Clear();
    }
}

/// <summary>幂等的撤销动作包装：只跑一次，跑过后 no-op。</summary>
public sealed class ActionDisposable : IDisposable
{
    private Action? _action;

    public ActionDisposable(Action action)
    {
        _action = action;
    }

    public void Dispose()
    {
        var a = _action;
        // Cleared before invoking, so an undo that throws or re-enters is never run a second time.
        _action = null;
        a?.Invoke();
    }
}

/// <summary>零依赖的句柄工厂。</summary>
public static class Disposables
{
    public static IDisposable Create(Action undo) => new ActionDisposable(undo);
}
