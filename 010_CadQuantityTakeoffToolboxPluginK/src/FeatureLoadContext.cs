/*
 * Loads a feature package's assemblies into its own collectible load context. Requests for names
 * on the host's shared list return null, so the default context supplies them. Other assemblies go
 * to the package's deps.json resolver and then to a same-named .dll in the package folder. Native
 * libraries try the resolver, then the extra directories, then FindInPackage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 功能包的隔离加载上下文：
/// - 由包的 deps.json 解析自身依赖；
/// - 与宿主共享的程序集（<see cref="IHostAdapter.SharedAssemblyNames"/>）一律回落到默认上下文，
///   保证类型身份一致；
/// - 原生库先由 deps.json 解析，再探测附加的原生库目录和包内 <c>native/</c> 等子目录。
/// </summary>
public sealed class FeatureLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly HashSet<string> _shared;
    private readonly string _packageDir;
    private readonly string[] _nativeDirs;

    public FeatureLoadContext(
        string assemblyPath,
        IEnumerable<string> sharedAssemblyNames,
        IEnumerable<string>? nativeLibraryDirectories = null)
        : base(name: "CadQuantityTakeoffToolbox.Feature:" + Path.GetFileNameWithoutExtension(assemblyPath),
               isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(assemblyPath);
        // The comparison ignores case, so "Host.Core" and "host.core" both count as shared; a null
        // list means nothing is shared.
        _shared = new HashSet<string>(sharedAssemblyNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        _packageDir = Path.GetDirectoryName(Path.GetFullPath(assemblyPath)) ?? ".";
        _nativeDirs = nativeLibraryDirectories == null ? Array.Empty<string>() : nativeLibraryDirectories.ToArray();
    }

    /// <summary>包根目录（用于宽松的程序集回落）。</summary>
    public string PackageDirectory => _packageDir;

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // 宿主共享层必须回落到默认上下文，类型身份才一致。
        if (assemblyName.Name != null && _shared.Contains(assemblyName.Name))
        {
            // Returning null from Load hands the request to the default context, which keeps
            // shared types identical across features.
            return null;
        }

        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        if (path == null && assemblyName.Name != null)
        {
            // Fallback for dependencies that deps.json does not list: a request for "Foo" loads
            // <package>/Foo.dll if it exists; otherwise null defers to the default context.
            var probe = Path.Combine(_packageDir, assemblyName.Name + ".dll");
            if (File.Exists(probe)) path = probe;
        }
        return path == null ? null : LoadFromAssemblyPath(path);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        // A zero handle tells the runtime this context did not resolve the library, so normal
        // probing continues.
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName) ?? ProbeNative(unmanagedDllName);
        return path == null ? nint.Zero : LoadUnmanagedDllFromPath(path);
    }

    private string? ProbeNative(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // "sqlite3" becomes "sqlite3.dll", and names already ending in .dll are kept. Blank extra
        // directories are skipped and the first existing file wins.
        var file = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name : name + ".dll";
        foreach (var dir in _nativeDirs)
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var candidate = Path.Combine(dir, file);
            if (File.Exists(candidate)) return candidate;
        }
        return FindInPackage(_packageDir, file);
    }

    /// <summary>
    /// 在包内查找原生库。依次探测程序集目录，以及（目录名为 <c>lib</c> 时）其上级目录；
    /// 每个根目录下按 <c>native/</c> → <c>runtimes/win-x64/native/</c> → 根目录本身 的顺序查找。
    /// </summary>
    public static string? FindInPackage(string assemblyDir, string fileName)
    {
        // For folder pkg/lib and x.dll the order is pkg/lib/native,
        // pkg/lib/runtimes/win-x64/native, pkg/lib, then the same three under pkg; if none exists
        // the result is null.
        foreach (var root in PackageRoots(assemblyDir))
        {
            foreach (var sub in NativeSubPaths)
            {
                var candidate = string.IsNullOrEmpty(sub)
                    ? Path.Combine(root, fileName)
                    : Path.Combine(root, sub, fileName);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    internal static IEnumerable<string> PackageRoots(string assemblyDir)
    {
        if (string.IsNullOrEmpty(assemblyDir)) yield break;
        // Trimming trailing separators lets GetFileName return "lib" for "pkg/lib/" instead of an
        // empty string.
        var dir = assemblyDir.TrimEnd(new[] { '\\', '/' });
        yield return dir;
        if (string.Equals(Path.GetFileName(dir), "lib", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Path.GetDirectoryName(dir);
            if (!string.IsNullOrEmpty(parent)) yield return parent;
        }
    }

    internal static readonly string[] NativeSubPaths =
    {
        "native",
        Path.Combine("runtimes", "win-x64", "native"),
        "",
    };
}
