/*
 * Loads the optional features assembly from the host assembly's directory and activates its entry
 * object with the host's command, menu and service gateways. The result is kept as one static
 * runtime. Ensure is the only way in: it caches a success in _current and a failure in
 * _attemptedOnceFailed, so later calls return at once. Dispose and Shutdown clear both, which lets
 * a later Ensure try again. FeatureParts reads the part list from the entry by reflection, and
 * DebugLog records each outcome in a local file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Host.AutoCAD;

/// <summary>
/// 加载并托管功能部件程序集的运行时（宿主侧）。
/// 探测宿主目录下是否存在功能部件程序集（<see cref="FeaturesAssemblyName"/>），
/// 存在则装载并激活其入口，不存在或装载异常均静默降级（返回 null），不影响宿主自身。
/// 加载结果与版本写入诊断日志，便于排查问题。
/// </summary>
public sealed class FeatureRuntime : IDisposable
{
    public const string FeaturesAssemblyName = "CadQuantityTakeoffToolbox.Features";
    public const string FeaturesEntryTypeName = "CadQuantityTakeoffToolbox.Features.FeaturesEntry";

    private static FeatureRuntime? _current;
    /// <summary>
    /// Set after a missing file or a failed load. While it is set, Ensure returns null without
    /// trying again, and only Dispose or Shutdown clears it.
    /// </summary>
    private static bool _attemptedOnceFailed;

    private readonly ToolboxContext _context;
    private readonly IFeature _entry;
    private readonly FeatureParts _parts;
    private IDisposable? _nativeResolution;
    private bool _disposed;

    private FeatureRuntime(IHostAdapter host, ToolboxContext context, IFeature entry, FeatureParts parts, string version)
    {
        Host = host;
        _context = context;
        _entry = entry;
        _parts = parts;
        Version = version;
    }

    public static FeatureRuntime? Current => _current;
    public static AutoCadHostAdapter? Adapter => _current?.Host as AutoCadHostAdapter;

    /// <summary>
    /// 宿主程序集所在目录，用于探测功能部件程序集。
    /// </summary>
    public static string HostDirectory =>
        Path.GetDirectoryName(typeof(FeatureRuntime).Assembly.Location) ?? ".";

    /// <summary>宿主适配器（网关）。</summary>
    public IHostAdapter Host { get; }

    /// <summary>功能部件登记视图：LoadedIds、GetLoadedVersion(id)、IsActive(id)。</summary>
    public FeatureParts Features => _parts;

    /// <summary>功能部件入口对象。</summary>
    public object? Api => _entry;

    /// <summary>功能部件的文件根目录，当前即宿主目录。</summary>
    public string FeaturesRoot => HostDirectory;

    /// <summary>功能部件程序集版本（可为空）。</summary>
    public string Version { get; }

    /// <summary>
    /// 探测并加载功能部件程序集；未安装时返回 null（功能模块隐藏）。
    /// 装载异常整体静默，不崩溃。
    /// </summary>
    public static FeatureRuntime? Ensure(IHostAdapter? adapter = null)
    {
        if (_current is not null) return _current;
        if (_attemptedOnceFailed) return null;

        try
        {
            // When no adapter is given, a new AutoCadHostAdapter is built with null. Its Commands,
            // Menu and Services become the gateways handed to the features.
            var host = adapter ?? new AutoCadHostAdapter(null);
            string dir = HostDirectory;
            string featuresDll = Path.Combine(dir, FeaturesAssemblyName + ".dll");

            if (!File.Exists(featuresDll))
            {
                DebugLog($"[Features] 未找到 {FeaturesAssemblyName}.dll（{dir}）—— 功能不可用，" +
                         "但宿主照常运行。安装包缺文件。");
                _attemptedOnceFailed = true;
                return null;
            }

            // ① 原生库解析：Mono 没有 AssemblyLoadContext，原生库按 Mono 自身的探测路径解析（见 README），
            // 这里不挂钩，resolution 保持 null。
            IDisposable? resolution = null;

            Assembly asm = Assembly.LoadFrom(featuresDll);
            // Two different failures throw here: the entry type is absent, or it exists but does
            // not implement IFeature. Both reach the outer catch, which marks the attempt as
            // failed.
            IFeature entry = Activator.CreateInstance(asm.GetType(FeaturesEntryTypeName)
                                                      ?? throw new InvalidOperationException(
                                                          "找不到入口类型 " + FeaturesEntryTypeName))
                                     as IFeature
                ?? throw new InvalidOperationException(FeaturesEntryTypeName + " 未实现 IFeature");

            // ② 激活：以碎片上下文及宿主的命令、菜单、服务网关构造 FeatureContext。
            var parentCtx = new ToolboxContext(parent: null, name: "features");
            var fctx = new FeatureContext("cadqto.features", parentCtx,
                host.Commands, host.Menu, host.Services, null, null);
            // Activate runs before the runtime is stored. If it throws, _current stays null and
            // the attempt counts as failed.
            entry.Activate(fctx);

            // The entry's type name becomes the only part id when the entry exposes no usable
            // PartIds.
            var parts = new FeatureParts(entry, asm, entry.GetType().Name);
            var runtime = new FeatureRuntime(host, parentCtx, entry, parts,
                                             asm.GetName().Version?.ToString() ?? "");
            runtime._nativeResolution = resolution;
            DebugLog($"[Features] {FeaturesAssemblyName} v{runtime.Version} 已装载：{parts.LoadedIds.Count} 个部件 [{string.Join(", ", parts.LoadedIds)}]；" +
                     $"effectCount={parentCtx.EffectCount}");
            _current = runtime;
            return _current;
        }
        catch (Exception ex)
        {
            _attemptedOnceFailed = true;
            DebugLog($"[Features] 装载失败：{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return null;
        }
    }

    /// <summary>
    /// 把命令路由交给宿主的命令网关执行。
    /// 路由为空时返回 false；否则返回 <c>Host.Commands.Invoke(route)</c> 的结果。
    /// </summary>
    public bool GatewayInvoke(string route)
    {
        if (string.IsNullOrEmpty(route)) return false;
        return Host.Commands.Invoke(route);
    }

    /// <summary>
    /// 功能部件自检：功能部件未实现 <c>IFeatureSelfTest</c> 时返回固定提示。
    /// </summary>
    public string SelfTest()
    {
        if (_entry is IFeatureSelfTest featureSelfTest)
        {
            // A null result becomes a placeholder and an exception becomes a message, so callers
            // always get a string.
            try { return featureSelfTest.SelfTest() ?? "(空)"; }
            catch (Exception ex) { return "自检异常: " + ex.GetType().Name + ": " + ex.Message; }
        }

        return "功能未实现自检（IFeatureSelfTest）";
    }

    /// <summary>随主插件卸载完整释放（重复调用安全）。</summary>
    public void Dispose()
    {
        // The flag makes a second call do nothing, so Shutdown and a direct Dispose can both run.
        if (_disposed) return;
        _disposed = true;

        // Each release step has its own try. A failure in one still lets the later steps run and
        // the static state be cleared.
        // 先解除宿主菜单变更回调：撤销菜单项时直接移除其 Ribbon 按钮与空页签。
        if (Host is AutoCadHostAdapter adapter) adapter.HostMenuChanged = null;
        try { _context.Dispose(); }
        catch (Exception ex) { DebugLog("[Features] 撤销注册失败：" + ex.Message); }

        try { Host.OnDisconnecting(); }
        catch { /* 断开阶段异常不再影响宿主退出 */ }

        try { _nativeResolution?.Dispose(); }
        catch { /* 释放本地程序集解析器失败不影响宿主退出 */ }
        _nativeResolution = null;

        _current = null;
        _attemptedOnceFailed = false;
    }

    /// <summary>主插件卸载时释放装载的功能部件。</summary>
    public static void Shutdown()
    {
        // The static is read and cleared before teardown, so it no longer points at the instance
        // being disposed. The flag is reset even if Dispose throws.
        FeatureRuntime? current = _current;
        _current = null;
        try { current?.Dispose(); }
        catch { /* 释放异常不再影响宿主退出 */ }
        _attemptedOnceFailed = false;
    }

    public static void DebugLog(string message)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "cadqto_debug.log"),
                "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message + Environment.NewLine);
        }
        catch { /* 诊断日志写失败绝不影响功能 */ }
    }
}

/// <summary>
/// 装载结果的视图：通过反射读取入口对象的 PartIds/Parts 属性；
/// 读取失败或为空时以回退标识作为唯一部件。
/// </summary>
public sealed class FeatureParts
{
    /// <summary>
    /// Holds the ids exposed by the entry, or a one-element list holding the fallback id.
    /// </summary>
    private readonly IReadOnlyList<string> _partIds;
    /// <summary>
    /// Maps each part id to the part object at the same position, and lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, object> _map = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _version;

    internal FeatureParts(object? entry, Assembly assembly, string fallbackId)
    {
        _version = assembly.GetName().Version?.ToString() ?? "";
        IReadOnlyList<string>? partIds = null;
        try
        {
            Type? t = entry?.GetType();
            partIds = t?.GetProperty("PartIds",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?
                .GetValue(entry) as IReadOnlyList<string>;
            var parts = t?.GetProperty("Parts",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?
                .GetValue(entry) as System.Collections.IEnumerable;
            // Ids and parts are paired by index, and pairing stops at the shorter list. For
            // example, three ids and two parts map only the first two ids. A duplicate id,
            // compared without case, keeps the later part.
            if (partIds is not null && parts is not null)
            {
                var list = parts.Cast<object?>().ToList();
                for (int i = 0; i < partIds.Count && i < list.Count; i++)
                    _map[partIds[i]] = list[i]!;
            }
        }
        catch { /* 登记读取失败不影响 */ }
        // The fallback id stands alone if PartIds was missing, was not an IReadOnlyList<string>,
        // was empty, or could not be read. The map can then be empty.
        _partIds = partIds is null || partIds.Count == 0 ? new[] { fallbackId } : partIds;
    }

    public IReadOnlyList<string> LoadedIds => _partIds;
    /// <summary>
    /// Every part reports the assembly version, whatever id is passed.
    /// </summary>
    public string GetLoadedVersion(string id) => _version;
    public bool IsActive(string id) => _partIds.Any(p => string.Equals(p, id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A null id returns null instead of reaching the dictionary, which throws on a null key.
    /// </summary>
    public object? GetInstance(string id) => id is not null && _map.TryGetValue(id, out var o) ? o : null;
}
