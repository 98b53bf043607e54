/*
 * Connects menu entries to handler methods found by reflection. Bind first calls ScanHandlers,
 * which walks the declared static methods of every type in the assembly and turns each valid
 * CadCommand-tagged one into a parameterless Action, keyed by its trimmed shortcut and compared
 * case-insensitively. For each entry that finds a handler, Bind registers a command under the
 * entry's Route and a menu item pointing to it. The Result gathers entries without handlers,
 * rejected handlers and handlers that no entry used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

// 把菜单摆位表和标了 CadCommand 的实际代码接起来的最小粘合层。
//
// 处理函数只接受两种签名：
//   - void 无参
//   - void FeatureContext
// 这样 C# 代码继续保持类型安全，而不是把入参塞进成了 object 垃圾桶。
public static class FeatureMenuBinder
{
    /// <summary>
    /// Result of one Bind call. Ok ignores UnusedHandlers, so a handler that has no menu entry is
    /// reported but does not fail binding.
    /// </summary>
    public sealed class Result
    {
        public int Registered { get; internal set; }
        public List<string> MissingHandlers { get; } = new();
        public List<string> InvalidHandlers { get; } = new();
        public List<string> UnusedHandlers { get; } = new();
        public bool Ok => MissingHandlers.Count == 0 && InvalidHandlers.Count == 0;
        /// <summary>
        /// Each suffix is added only when its list is non-empty. With no problems the text is the
        /// count alone, in either branch.
        /// </summary>
        public string Describe()
            => Ok && UnusedHandlers.Count == 0
                ? $"{Registered} 个菜单项已绑定"
                : $"{Registered} 个菜单项已绑定"
                  + (MissingHandlers.Count > 0 ? $"；缺实现：{string.Join(", ", MissingHandlers)}" : "")
                  + (InvalidHandlers.Count > 0 ? $"；签名不合法：{string.Join(", ", InvalidHandlers)}" : "")
                  + (UnusedHandlers.Count > 0 ? $"；有实现但无菜单：{string.Join(", ", UnusedHandlers)}" : "");
    }

    public static Result Bind(FeatureContext context, IEnumerable<MenuEntry> entries, Assembly assembly)
    {
        var result = new Result();
        // A null entries sequence returns an empty Result before any scan, so nothing is reported
        // as invalid or unused.
        if (entries is null)
        {
            return result;
        }

        var handlers = ScanHandlers(assembly, context, result);
        // Uses the same case-insensitive comparer as the handler dictionary, so an entry "ab"
        // marks the handler "AB" as used.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // Null entries and blank shortcuts are skipped silently and are not counted as
            // missing.
            if (entry is null || string.IsNullOrWhiteSpace(entry.Shortcut))
            {
                continue;
            }
            // The shortcut is trimmed to match the trimmed attribute keys. The untrimmed text is
            // what gets recorded as missing and passed to Command.
            if (!handlers.TryGetValue(entry.Shortcut.Trim(), out var action))
            {
                result.MissingHandlers.Add(entry.Shortcut);
                continue;
            }
            used.Add(entry.Shortcut.Trim());
            // The menu item refers to the same Route string that the command was just registered
            // under.
            context.Command(entry.Route, entry.Shortcut, action);
            context.MenuItem(entry.Panel, entry.Button, entry.Route);
            result.Registered++;
        }

        // A shortcut that appears in two entries is registered and counted twice. Every key that
        // no entry looked up is listed as unused.
        foreach (var key in handlers.Keys.Where(k => !used.Contains(k)))
        {
            result.UnusedHandlers.Add(key);
        }

        return result;
    }

    private static Dictionary<string, Action> ScanHandlers(Assembly assembly, FeatureContext context, Result result)
    {
        var handlers = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        // A null assembly yields no handlers, so every entry that has a shortcut ends up in
        // MissingHandlers.
        if (assembly is null)
        {
            return handlers;
        }

        foreach (var type in assembly.GetTypes())
        {
            MethodInfo[] methods;
            try
            {
                // Static plus DeclaredOnly limits the scan to static methods written on this type,
                // public or not. Instance methods never become handlers.
                methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            }
            catch (Exception)
            {
                // 取不到方法的类型直接跳过，不影响其他类型的扫描。
                continue;
            }

            foreach (var method in methods)
            {
                var attribute = method.GetCustomAttribute<CadCommandAttribute>(inherit: false);
                if (attribute is null)
                {
                    continue;
                }

                // 防呆：Shortcut 判空 + 复用检测。
                var shortcut = (attribute.Shortcut ?? string.Empty).Trim();
                if (shortcut.Length == 0)
                {
                    result.InvalidHandlers.Add($"{method.Name}（短码为空）");
                    continue;
                }
                // The first tagged method reached for a shortcut keeps it. Any later one is
                // reported as a duplicate and ignored.
                if (handlers.ContainsKey(shortcut))
                {
                    result.InvalidHandlers.Add($"{shortcut}（重复标注）");
                    continue;
                }

                // 防呆：形参契约检查。
                var action = ToAction(method, context);
                if (action is null)
                {
                    result.InvalidHandlers.Add($"{shortcut}（签名必须是 void M() 或 void M(FeatureContext)）");
                    continue;
                }
                handlers[shortcut] = action;
            }
        }

        return handlers;
    }

    /// <summary>
    /// Returns null for a non-void return type or for any other parameter list. The FeatureContext
    /// form is wrapped in a closure over the context given to Bind, so every invocation receives
    /// that same context.
    /// </summary>
    private static Action? ToAction(MethodInfo method, FeatureContext context)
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
            var del = (Action<FeatureContext>)Delegate.CreateDelegate(typeof(Action<FeatureContext>), method);
            return () => del(context);
        }
        return null;
    }
}
