// Part of the CAD host stand-in: evaluation of selection filters (type, layer, block name, colour,
// XData application, with -4 logical groups).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class SelectionFilters
    {
        public static bool Matches(Entity e, IList<TypedValue> filter)
        {
            int i = 0;
            return Group(e, filter, ref i, "AND", null);
        }

        private static bool Group(Entity e, IList<TypedValue> f, ref int i, string op, string end)
        {
            var results = new List<bool>();
            while (i < f.Count)
            {
                var tv = f[i++];
                if (tv.TypeCode == -4)
                {
                    var s = Convert.ToString(tv.Value).Trim().ToUpperInvariant();
                    if (s.StartsWith("<")) { results.Add(Group(e, f, ref i, s.Substring(1), s.Substring(1) + ">")); continue; }
                    if (s.EndsWith(">")) break;
                    continue;
                }
                results.Add(Single(e, tv));
            }
            switch (op)
            {
                case "OR": return results.Any(x => x);
                case "NOT": return !results.All(x => x);
                case "XOR": return results.Count(x => x) == 1;
                default: return results.All(x => x);
            }
        }

        private static bool Single(Entity e, TypedValue tv)
        {
            var text = Convert.ToString(tv.Value, System.Globalization.CultureInfo.InvariantCulture);
            switch (tv.TypeCode)
            {
                case 0: return Wild(FilterName(e.GetType()), text);
                case 8: return Wild(e.Layer, text);
                case 2: return e is BlockReference br ? Wild(br.Name, text) : false;
                case 62: return e.ColorIndex == Convert.ToInt32(tv.Value);
                case 1001: return e.XDataApps.Any(a => Wild(a.Key, text));
                // Space (67), layout (410) and every other code, relational tests among them,
                // match any entity here; AutoCAD filters on them.
                case 67: return true;
                case 410: return true;
                default: return true;
            }
        }

        /// <summary>The DXF type name a filter (code 0) compares with.</summary>
        public static string FilterName(Type t)
        {
            var n = DxfNames.Of(t);
            return n.StartsWith("POLYLINE", StringComparison.Ordinal) ? "POLYLINE" : n;
        }

        /// <summary>Wild-card match: comma-separated patterns with * and ?, and ~ for "not".</summary>
        public static bool Wild(string value, string patterns)
        {
            value = value ?? "";
            foreach (var raw in (patterns ?? "").Split(','))
            {
                var p = raw.Trim();
                bool negate = p.StartsWith("~");
                if (negate) p = p.Substring(1);
                // Only *, ? and # act as wild cards here; AutoCAD's pattern matching also honours
                // @, ., [...] and the backquote escape.
                var rx = "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".").Replace("\\#", "[0-9]") + "$";
                var hit = Regex.IsMatch(value, rx, RegexOptions.IgnoreCase);
                if (hit != negate) return true;
            }
            return false;
        }
    }
}
