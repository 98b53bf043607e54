/*
 * Builds a case-insensitive table from shortcut to handler by reflecting over static methods
 * tagged with CadCommandAttribute, then walks a feature's menu entries and registers a command and
 * a menu button with the FeatureContext only for entries whose shortcut has a handler. Problems
 * are gathered in a Result rather than thrown: menu shortcuts without handlers, tagged methods
 * with empty or repeated shortcuts or unsupported signatures, and handlers no menu entry uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

/// <summary>
/// "CommandAttribute-driven menu binder" — 功能型 RibbonItem 与本辅助类就绪后，
/// 每个功能的 <c>Register</c> 末尾只需两行：
///
/// <code>
/// var result = FeatureMenuBinder.Bind(context, Menu, Assembly.GetExecutingAssembly());
/// if (!result.Ok) Log.Warn(result.Describe());
/// </code>
///
/// 它做两件事，消灭那条"菜单改了但宏没注册"的老坑：
/// <list type="number">
///   <item><description>扫描传入程序集里所有带 <see cref="CadCommandAttribute"/>
///     的方法，构建 <c>shortcut → handler</c> 路由表。</description></item>
///   <item><description>遍历功能的 <see cref="MenuEntry"/> 列表，查路由表：
///     命中则把指令身份绑到 <c>Ribbon.Commands</c> 并把按钮绑到这条身份上。
///     未命中则记录一条缺失，绝不注册按钮。</description></item>
/// </list>
/// </summary>
public static class FeatureMenuBinder
{
    /// <summary>汇总一次绑定的结果。功能能直接拿来写状态栏提示。</summary>
    public sealed class Result
    {
        private readonly List<string> missing = new();
        private readonly List<string> invalid = new();
        private readonly List<string> unused = new();

        public int Registered { get; internal set; }
        public List<string> MissingHandlers => missing;
        public List<string> InvalidHandlers => invalid;
        public List<string> UnusedHandlers => unused;

        /// <summary>
        /// Unused handlers are reported but do not make the result fail.
        /// </summary>
        public bool Ok => missing.Count == 0 && invalid.Count == 0;

        public string Describe()
        {
            if (Ok && unused.Count == 0)
            {
                return $"{Registered} 个菜单项已绑定";
            }
            // For example, 3 registered and a missing AB yield "3 个菜单项已绑定；缺实现：AB".
            var parts = new List<string> { $"{Registered} 个菜单项已绑定" };
            if (missing.Count > 0)   parts.Add("缺实现：" + string.Join(", ", missing));
            if (invalid.Count > 0)   parts.Add("签名不合法：" + string.Join(", ", invalid));
            if (unused.Count > 0)    parts.Add("有实现但无菜单：" + string.Join(", ", unused));
            return string.Join("；", parts);
        }
    }

    /// <summary>
    /// 把一个功能的菜单表转换成已注册的指令身份 + 按钮。
    /// <paramref name="assembly"/> 为 null 时不扫描任何实现 —— 功能型插件始终传自己的程序集。
    /// </summary>
    public static Result Bind(
        FeatureContext context,
        IEnumerable<MenuEntry> entries,
        Assembly? assembly)
    {
        var result = new Result();
        // A null entry list returns a result with nothing registered and Ok true.
        if (entries is null)
        {
            return result;
        }

        // —— 方法上的 [CadCommand] 把 shortcut 当唯一 ID 绑到静态方法
        var handlers = Scan(assembly, context, result);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // Null entries and blank shortcuts are skipped silently and are not counted as
            // missing.
            if (entry is null || string.IsNullOrWhiteSpace(entry.Shortcut))
            {
                continue;
            }
            // Menu shortcuts are trimmed before lookup, matching the trimmed handler keys.
            if (!handlers.TryGetValue(entry.Shortcut.Trim(), out var handler))
            {
                // The shortcut is recorded as written, untrimmed.
                result.MissingHandlers.Add(entry.Shortcut);
                continue;                                  // 没 handler 就不显示菜单，绝不占位
            }
            used.Add(entry.Shortcut.Trim());
            // The route and shortcut passed on are the untrimmed entry values; only the lookup
            // uses the trimmed form. Duplicate menu entries for the same shortcut are each passed
            // on and counted.
            context.Command(entry.Route, entry.Shortcut, handler);
            context.MenuItem(entry.Panel, entry.Button, entry.Route);
            result.Registered++;
        }

        // —— 有 attribute 但没菜单指向它（可能是漏做的按钮）
        foreach (var name in handlers.Keys.Where(k => !used.Contains(k)))
        {
            result.UnusedHandlers.Add(name);
        }
        return result;
    }

    private static Dictionary<string, Action> Scan(
        Assembly? assembly,
        FeatureContext context,
        Result result)
    {
        var map = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        if (assembly is null)
        {
            return map;
        }

        // —— 只看各类型自身声明的静态方法（公开与非公开），签名必须是 void M() 或 void M(FeatureContext)
        foreach (var type in assembly.GetTypes())
        {
            MethodInfo[] methods;
            try
            {
                // Types whose methods cannot be read are skipped.
                methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            }
            catch (Exception)
            {
                continue;
            }
            foreach (var method in methods)
            {
                var tag = method.GetCustomAttribute<CadCommandAttribute>(inherit: false);
                if (tag is null)
                {
                    continue;
                }
                var shortcut = (tag.Shortcut ?? string.Empty).Trim();
                if (shortcut.Length == 0)
                {
                    result.InvalidHandlers.Add($"{method.Name}（短码为空）");
                    continue;
                }
                // The first method found for a shortcut wins; keys are trimmed and
                // case-insensitive, so "ab" and " AB " collide. This check runs before the
                // signature check, while a first method with a bad signature never enters the map,
                // letting a later valid one take the shortcut.
                if (map.ContainsKey(shortcut))
                {
                    result.InvalidHandlers.Add($"{shortcut}（重复标注）");
                    continue;
                }

                var wrapped = WrapSignature(method, context);
                if (wrapped is null)
                {
                    result.InvalidHandlers.Add($"{shortcut}（签名必须是 void M() 或 void M(FeatureContext)）");
                    continue;
                }
                map[shortcut] = wrapped;
            }
        }
        return map;
    }

    private static Action? WrapSignature(MethodInfo method, FeatureContext context)
    {
        if (method.ReturnType != typeof(void))
        {
            return null;
        }
        var parameters = method.GetParameters();
        if (parameters.Length == 0)
        {
            return (Action)Delegate.CreateDelegate(typeof(Action), method);
        }
        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(FeatureContext))
        {
            var invoker = (Action<FeatureContext>)Delegate.CreateDelegate(typeof(Action<FeatureContext>), method);
            // The context given to Bind is captured, so every invocation of this handler receives
            // that same context.
            return () => invoker(context);
        }
        // Any other return type or parameter list yields null, which Scan reports as an invalid
        // signature.
        return null;
    }
}
