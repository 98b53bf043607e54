/*
 * Base IHostAdapter that leaves name, version and registries abstract and supplies defaults: no
 * shared assemblies or extra native directories, hot unload allowed, year 0.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>主机适配器的可选基类（宿主也可直接实现接口）。</summary>
public abstract class HostAdapterBase : IHostAdapter
{
    public abstract string HostName { get; }

    /// <summary>
    /// Derived from HostName by alias folding, e.g. "AutoCAD" → "autocad"; a blank HostName yields
    /// null despite the !.
    /// </summary>
    public virtual string PlatformId => HostPlatform.Canonical(HostName)!;

    public virtual int HostYear => 0;

    public abstract string HostVersion { get; }

    public abstract ICommandRegistry Commands { get; }

    public abstract IMenuRegistry Menu { get; }

    public abstract IFeatureServices Services { get; }

    public virtual bool SupportsHotUnload => true;

    public virtual IEnumerable<string> SharedAssemblyNames => Array.Empty<string>();

    public virtual IEnumerable<string> NativeLibraryDirectories => Array.Empty<string>();

    public virtual void OnDisconnecting() { }
}
