/*
 * Adds a process-wide fallback for native library loads in the default load context. Each
 * HookDefaultContext call appends existing directories to a shared probe list and raises a
 * reference count. The first call attaches one ResolvingUnmanagedDll handler, and releasing the
 * last handle detaches it. The handler probes a snapshot of the list through Candidates and loads
 * the first file that NativeLibrary can open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 原生库解析：
/// - <see cref="HookDefaultContext(string[])"/> 钩住默认上下文的 <c>ResolvingUnmanagedDll</c>；
/// - 在登记的目录及其 <c>runtimes/win-x64/native</c> 子目录中探测。
/// </summary>
public static class NativeLibraryResolution
{
    private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
    private const uint LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint AddDllDirectory(string newDirectory);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool RemoveDllDirectory(nint cookie);

    private static readonly object _gate = new();
    private static readonly List<string> _probeDirs = new();
    private static readonly List<nint> _cookies = new();
    private static Func<Assembly, string, nint>? _handler;
    private static int _refs;

    /// <summary>
    /// 钩住默认上下文的未托管加载，目录集合随每次调用动态扩充。
    /// 返回的句柄在功能关闭时释放。
    /// </summary>
    public static IDisposable HookDefaultContext(params string[] probeDirectories)
        => HookDefaultContext((IEnumerable<string>)probeDirectories);

    public static IDisposable HookDefaultContext(IEnumerable<string> probeDirectories)
    {
        // Blank entries are dropped, trailing separators trimmed and duplicates removed ignoring
        // case; directories that do not exist are filtered out.
        var dirs = (probeDirectories ?? Enumerable.Empty<string>())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .ToArray();
        if (dirs.Length == 0)
        {
            // With nothing to probe, the handle does nothing and the reference count is left
            // untouched.
            return Disposables.Create(() => { });
        }

        lock (_gate)
        {
            if (_refs == 0)
            {
                _handler = (_, name) =>
                {
                    string[] snapshot;
                    // Copying under the lock lets probing run without holding it while other calls
                    // append directories.
                    lock (_gate) snapshot = _probeDirs.ToArray();
                    return Probe(snapshot, name);
                };
                AssemblyLoadContext.Default.ResolvingUnmanagedDll += _handler;
            }
            // Counted per call, not per directory, so each returned handle balances exactly one
            // increment.
            _refs++;
            foreach (var d in dirs)
            {
                if (!_probeDirs.Contains(d, StringComparer.OrdinalIgnoreCase))
                {
                    _probeDirs.Add(d);
                }
            }
        }

        return Disposables.Create(() =>
        {
            lock (_gate)
            {
                // ActionDisposable runs this at most once per handle; the guard also keeps the
                // count from going below zero.
                if (_refs > 0) _refs--;
                if (_refs == 0 && _handler != null)
                {
                    try { AssemblyLoadContext.Default.ResolvingUnmanagedDll -= _handler; } catch { }
                    _handler = null;
                }
            }
        });
    }

    private static nint Probe(string[] dirs, string name)
    {
        if (string.IsNullOrEmpty(name)) return nint.Zero;

        foreach (var candidate in Candidates(dirs, name))
        {
            if (File.Exists(candidate))
            {
                // A file that exists but fails to load is skipped for the next candidate;
                // returning zero tells the runtime nothing was resolved here.
                try { return NativeLibrary.Load(candidate); } catch { }
            }
        }
        return nint.Zero;
    }

    private static IEnumerable<string> Candidates(string[] dirs, string name)
    {
        foreach (var dir in dirs)
        {
            // For name "foo" in dir D the order is D/foo, D/foo.dll,
            // D/runtimes/win-x64/native/foo, then foo.dll there; the .dll variants are skipped
            // when the name already ends in .dll.
            yield return Path.Combine(dir, name);
            if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                yield return Path.Combine(dir, name + ".dll");
            yield return Path.Combine(dir, "runtimes", "win-x64", "native", name);
            if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                yield return Path.Combine(dir, "runtimes", "win-x64", "native", name + ".dll");
        }
    }
}
