/*
 * Keeps one process-wide list of modeling recipes gathered from plugins. The first read of All, or
 * of Industries, Of, Find or Distribution that go through it, runs Refresh. Refresh scans every
 * assembly loaded in the current AppDomain, creates each concrete IModelRecipeProvider with its
 * parameterless constructor, and passes its Recipes to Register. Type-load and construction
 * failures are not thrown: they are collected in LoadErrors and appended to a debug log. Register
 * keeps one recipe per industry and kind, and the last one registered wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public sealed class ModelRecipeDescriptor
    {
        public string Industry { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Command { get; set; } = "";
        public ModelInputKind Input { get; set; } = ModelInputKind.Custom;
        public string Note { get; set; }
        public Action<FeatureContext> Run { get; set; }

        public override string ToString() => $"{Industry}·{Title}（{Command}，{Input}）";
    }

    public static class ModelRecipeCatalog
    {
        /// <summary>
        /// A single shared list that All returns directly, so readers see later registrations.
        /// </summary>
        private static readonly List<ModelRecipeDescriptor> Items = new List<ModelRecipeDescriptor>();
        public static readonly List<string> LoadErrors = new List<string>();
        /// <summary>
        /// Set only once at least one provider has been created, so until then every read of All
        /// scans again.
        /// </summary>
        private static bool _scanned;

        /// <summary>
        /// Skips blank titles. Matching ignores case, so adding ('Civil','beam') after
        /// ('civil','Beam') replaces the older entry and moves the recipe to the end of the list.
        /// </summary>
        public static void Register(IEnumerable<ModelRecipeDescriptor> items)
        {
            if (items == null) { return; }
            foreach (var item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Title)) { continue; }
                Items.RemoveAll(x => string.Equals(x.Industry, item.Industry, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Kind, item.Kind, StringComparison.OrdinalIgnoreCase));
                Items.Add(item);
            }
        }

        /// <summary>
        /// Returns at once after a successful scan unless rescan is true. A rescan replaces
        /// existing entries rather than duplicating them.
        /// </summary>
        public static void Refresh(bool rescan = false)
        {
            if (_scanned && !rescan) { return; }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (Exception ex)
                {
                    // For type-load failures, at most three distinct loader messages are joined so
                    // the error line stays short.
                    string detail = ex is ReflectionTypeLoadException rtle && rtle.LoaderExceptions != null
                        ? string.Join(" | ", rtle.LoaderExceptions.Where(e => e != null).Select(e => e.GetType().Name + ": " + e.Message).Distinct().Take(3))
                        : ex.Message;
                    string line = $"{asm.GetName().Name}: {ex.GetType().Name}: {detail}";
                    LoadErrors.Add(line);
                    TryLog("[建模][assembly] 类型加载失败 " + line);
                    continue;
                }
                foreach (var type in types)
                {
                    // Abstract types and interfaces cannot be instantiated, so only concrete
                    // provider classes are created.
                    if (type.IsAbstract || type.IsInterface || !typeof(IModelRecipeProvider).IsAssignableFrom(type)) { continue; }
                    try
                    {
                        if (Activator.CreateInstance(type) is IModelRecipeProvider provider)
                        {
                            Register(provider.Recipes);
                            _scanned = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        string line = $"{type.FullName}: {ex.GetType().Name}: {ex.Message}";
                        LoadErrors.Add(line);
                        TryLog("[建模][provider] 注册失败 " + line);
                    }
                }
            }
        }

        /// <summary>
        /// Appends a timestamped line under the user's local application data and swallows any I/O
        /// failure, so logging never interrupts a scan.
        /// </summary>
        private static void TryLog(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "cadqto_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        public static void LogNote(string message) => TryLog(message);

        public static IReadOnlyList<ModelRecipeDescriptor> All
        {
            get
            {
                Refresh();
                return Items;
            }
        }

        public static IEnumerable<string> Industries => All.Select(i => i.Industry).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        public static IEnumerable<ModelRecipeDescriptor> Of(string industry) => All.Where(i => string.Equals(i.Industry, industry, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Searches only the given industry, comparing the trimmed key with title, kind or command
        /// and ignoring case. The first match in list order wins.
        /// </summary>
        public static ModelRecipeDescriptor Find(string industry, string titleOrKind)
        {
            if (string.IsNullOrWhiteSpace(titleOrKind)) { return null; }
            string key = titleOrKind.Trim();
            return Of(industry).FirstOrDefault(i => string.Equals(i.Title, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(i.Kind, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(i.Command, key, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Counts recipes per input kind in enum order, producing lines such as "Custom 3".
        /// </summary>
        public static IEnumerable<string> Distribution() => All.GroupBy(i => i.Input).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}");
    }
}
