using System;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>功能相关的宿主服务。</summary>
public interface IFeatureServices
{
    /// <summary>宿主版本。</summary>
    string HostVersion { get; }

    /// <summary>记录运行时日志。</summary>
    void Log(string message);

    /// <summary>当前线程是否为可安全触达宿主对象的线程；默认（无宿主调度）视为主线程。</summary>
    bool IsOnHostThread => true;

    /// <summary>把动作编组到宿主安全线程执行；无调度概念时直接执行。</summary>
    void InvokeOnHostThread(Action action) => action?.Invoke();
}
