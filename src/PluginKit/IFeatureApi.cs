/*
 * Lists callable operations and invokes one by route string with JSON text arguments.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>功能插件对外提供的操作：列出可调用的操作，并按路由与 JSON 参数调用。</summary>
public interface IFeatureApi
{
    IReadOnlyList<FeatureApiOperation> ApiOperations { get; }

    FeatureApiResult ApiInvoke(string route, string argsJson);
}
