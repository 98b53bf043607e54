/*
 * Defines what one host adapter exposes to plugins. That covers identity (name, platform id,
 * version, year), the command, menu and service registries, and load hints: native library
 * directories and assembly names that must stay shared. HostAdapterBase supplies defaults, so an
 * adapter only has to give its name, version and the three registries.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit
{
    /// <summary>
    /// 宿主适配器契约。一个实现 = 插件在某个版本的某种宿主软件里的边界。
    /// </summary>
    public interface IHostAdapter
    {
        /// <summary>兼容旧调用；建议改用 <see cref="PlatformId"/>。</summary>
        string HostName { get; }

        /// <summary>
        /// 宿主平台身份，小写：autocad | excel | wps | revit 等。
        /// </summary>
        string PlatformId { get; }

        string HostVersion { get; }

        /// <summary>宿主年份 / 产品线。</summary>
        int HostYear { get; }

        ICommandRegistry Commands { get; }

        IMenuRegistry Menu { get; }

        IFeatureServices Services { get; }

        /// <summary>
        /// 运行时需要挂载到默认加载上下文的原生库目录。
        /// </summary>
        IEnumerable<string> NativeLibraryDirectories { get; }

        /// <summary>
        /// 必须保持宿主默认托管版本、不能随扩展包副本加载的程序集名。
        /// </summary>
        IEnumerable<string> SharedAssemblyNames { get; }

        /// <summary>此宿主里的扩展是否能热卸载。</summary>
        bool SupportsHotUnload { get; }

        /// <summary>宿主主动断开时由适配器上抛；默认什么都不做。</summary>
        void OnDisconnecting() { }
    }

    /// <summary>
    /// 适配器建议直接从本基类继承，未来新增宿主方法时可以保留默认实现。
    /// </summary>
    public abstract class HostAdapterBase : IHostAdapter
    {
        public abstract string HostName { get; }

        /// <summary>
        /// Derived from HostName. " ACAD " becomes "autocad", and an unrecognised name is only
        /// trimmed and lower-cased.
        /// </summary>
        public virtual string PlatformId => HostPlatform.Canonical(HostName);

        public abstract string HostVersion { get; }
        public virtual int HostYear => 0;
        /// <summary>
        /// Hot unload is treated as possible unless an adapter overrides this.
        /// </summary>
        public virtual bool SupportsHotUnload => true;
        public virtual IEnumerable<string> SharedAssemblyNames => Array.Empty<string>();
        public virtual IEnumerable<string> NativeLibraryDirectories => Array.Empty<string>();

        public abstract ICommandRegistry Commands { get; }
        public abstract IMenuRegistry Menu { get; }
        public abstract IFeatureServices Services { get; }
        public virtual void OnDisconnecting() { }
    }
}
