/*
 * Lets adapters add directories to search for native libraries when the runtime's default probing
 * fails. The first HookDefaultContext call attaches one handler to
 * AssemblyLoadContext.Default.ResolvingUnmanagedDll. Later calls only add directories and raise a
 * reference count, and each dispose lowers the count, removing the handler at zero. The handler
 * tries directories in the order they were registered and returns the first candidate file that
 * exists and loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace CadQuantityTakeoffToolbox.PluginKit
{
    /// <summary>
    /// 全适配器公用的原生库解析基元：AssemblyLoadContext.Default.ResolvingUnmanagedDll 托底，
    /// 在探测目录及其 runtimes/win-x64/native 下查找。
    /// </summary>
    public static class NativeLibraryResolution
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr AddDllDirectory(string newDirectory);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool RemoveDllDirectory(IntPtr cookie);

        private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x1000;
        private const uint LOAD_LIBRARY_SEARCH_USER_DIRS = 0x400;

        /// <summary>
        /// Shared by every hook; changed only while holding _gate.
        /// </summary>
        private static Func<System.Reflection.Assembly, string, IntPtr> _handler;
        private static int _refs;
        private static readonly object _gate = new object();
        private static readonly List<string> _probeDirs = new List<string>();
        private static readonly List<IntPtr> _cookies = new List<IntPtr>();

        /// <summary>订阅托底解析（宿主卸载走 IDisposable）。引用计数：最后一次 dispose 才摘钩。</summary>
        public static IDisposable HookDefaultContext(params string[] probeDirectories) =>
            HookDefaultContext((IEnumerable<string>)probeDirectories);

        public static IDisposable HookDefaultContext(IEnumerable<string> probeDirectories)
        {
            // Drops blanks and trims trailing slashes so "lib/" and "lib" count once, removes
            // case-insensitive duplicates, and keeps only existing directories. If none remain, it
            // returns a no-op disposable and leaves the count unchanged.
            var dirs = (probeDirectories ?? Enumerable.Empty<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.TrimEnd('\\', '/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(System.IO.Directory.Exists)
                .ToArray();
            if (dirs.Length == 0) { return Disposables.Create(() => { }); }

            lock (_gate)
            {
                if (_refs == 0)
                {
                    // The handler copies the directory list on each call, so directories added by
                    // later hooks are searched as well.
                    _handler = (assembly, name) =>
                    {
                        string[] snapshot;
                        lock (_gate) { snapshot = _probeDirs.ToArray(); }
                        return Probe(snapshot, name);
                    };
                    AssemblyLoadContext.Default.ResolvingUnmanagedDll += _handler;
                }
                _refs++;
                foreach (var dir in dirs)
                {
                    if (!_probeDirs.Contains(dir, StringComparer.OrdinalIgnoreCase)) { _probeDirs.Add(dir); }
                }
            }

            return Disposables.Create(() =>
            {
                lock (_gate)
                {
                    // Only the handler is removed at the last dispose, and a later hook attaches
                    // it again. The directories stay in the list.
                    if (_refs > 0) { _refs--; }
                    if (_refs == 0 && _handler != null)
                    {
                        try { AssemblyLoadContext.Default.ResolvingUnmanagedDll -= _handler; } catch { }
                        _handler = null;
                    }
                }
            });
        }

        /// <summary>
        /// Returns IntPtr.Zero when nothing is found, so resolution fails normally. A candidate
        /// that exists but fails to load is skipped.
        /// </summary>
        private static IntPtr Probe(string[] dirs, string name)
        {
            if (string.IsNullOrEmpty(name)) { return IntPtr.Zero; }
            foreach (var path in Candidates(dirs, name))
            {
                if (!System.IO.File.Exists(path)) { continue; }
                try { return NativeLibrary.Load(path); }
                catch { /* 该候选路径加载失败则继续 */ }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Per directory, tries the name, then the name plus ".dll" unless it already ends so, then
        /// both under runtimes/win-x64/native. For "foo" in D that is D/foo, D/foo.dll,
        /// D/runtimes/win-x64/native/foo, then D/runtimes/win-x64/native/foo.dll.
        /// </summary>
        private static IEnumerable<string> Candidates(string[] dirs, string name)
        {
            foreach (var dir in dirs)
            {
                yield return System.IO.Path.Combine(dir, name);
                if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    yield return System.IO.Path.Combine(dir, name + ".dll");
                }
                yield return System.IO.Path.Combine(dir, "runtimes", "win-x64", "native", name);
                if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    yield return System.IO.Path.Combine(dir, "runtimes", "win-x64", "native", name + ".dll");
                }
            }
        }
    }
}
