/*
 * Projects every pipe of a topology into an isometric drawing and collects the segments, texts and
 * symbols for one diagram per system into a single MepSchematicPlan. Build sorts the systems by
 * catalog order and then by name. It places each system to the right of the previous one by
 * shifting its projected X range to start at a running cursor, then advancing the cursor by that
 * width plus the gap. Circuit keys are computed once for the whole topology and looked up by edge
 * index. Riser tags are numbered across all systems. Segments, size labels, symbols and legends
 * all reuse Project and SymbolKindOf, so they line up and agree.
 */
namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// Topology → schematic, drawn in the takeoff's isometric projection so the
/// generated diagram sits in the same view as the model. Each system is laid
/// out side by side, separated by <see cref="Options.SystemGap"/>.
/// </summary>
public static class MepSchematicBuilder
{
    /// <summary>
    /// Cosine of 45°, the factor by which model Y is foreshortened and split equally into drawing X
    /// and drawing Y.
    /// </summary>
    private const double Cos45 = 0.70710678118654752;

    public sealed class Options
    {
        /// <summary>
        /// Horizontal space between neighbouring system diagrams; zero or negative falls back to
        /// 6000 in Build.
        /// </summary>
        public double SystemGap { get; set; }
        /// <summary>
        /// Drawing-unit text height; title, label, tag and legend positions are offsets in
        /// multiples of it.
        /// </summary>
        public double TextHeight { get; set; } = 250;
        public bool LabelSizes { get; set; } = true;
        public bool DrawFittings { get; set; } = true;
        public bool DrawLegend { get; set; } = true;

        /// <summary>Multiplier applied to model lengths/levels (drawing in mm).</summary>
        public double ModelToDrawingScale { get; set; } = 1000;

        /// <summary>Equipment/valve/meter symbol size, in drawing mm.</summary>
        public double SymbolSize { get; set; } = 300;
    }

    public static MepSchematicPlan Build(MepTopology topology, Options? options = null, MepSystemCatalog? catalog = null)
    {
        var plan = new MepSchematicPlan();
        // A null or pipe-less topology returns at once with only a note, before options or catalog
        // are defaulted.
        if (topology == null || topology.Edges.Count == 0)
        {
            plan.Notes.Add("没有管段可出图（先建管道模型，或检查 system 是否填了）");
            return plan;
        }
        options ??= new Options();
        catalog ??= MepSystemCatalog.Default;
        // A non-positive scale is replaced by 1 so projection never collapses or mirrors the
        // drawing.
        var scale = options.ModelToDrawingScale > 0 ? options.ModelToDrawingScale : 1;

        // Systems unknown to the catalog sort last via int.MaxValue, ties break by ordinal name,
        // and an empty system name forms its own group.
        var systems = topology.Edges
            .Select(e => e.System)
            .Distinct()
            .OrderBy(s => catalog.Find(s)?.Order ?? int.MaxValue)
            .ThenBy(s => s, StringComparer.Ordinal)
            .ToList();

        var gap = options.SystemGap > 0 ? options.SystemGap : 6000;
        // Riser tags are shared across the whole plan, not reset per system.
        var riserTags = new Dictionary<string, string>();
        var nextTag = 0;
        // Each edge index maps to its circuit key; if an edge appears in two circuits, the later
        // circuit overwrites the earlier.
        var circuits = MepCircuitBuilder.Build(topology);
        var circuitOf = new Dictionary<int, string>();
        foreach (var c in circuits) foreach (var e in c.Edges) circuitOf[e] = c.Key;
        double cursorX = 0;

        foreach (var system in systems)
        {
            var edges = topology.Edges.Where(e => e.System == system).ToList();
            if (edges.Count == 0) continue;

            var def = catalog.Find(system);
            // A missing or non-positive catalog colour index falls back to 7.
            var colour = (def?.ColorIndex ?? 0) > 0 ? def!.ColorIndex : 7;
            var layer = def?.Layer ?? "安装-系统图";

            // Projected X extent of this system, used to shift it onto the cursor and to advance
            // the cursor afterwards.
            double minX = double.MaxValue, maxX = double.MinValue;
            var segs = new List<MepSchematicSegment>();
            foreach (var e in edges)
            {
                // StartNode and EndNode must be valid positions in Nodes or the indexer throws.
                var a = topology.Nodes[e.StartNode];
                var b = topology.Nodes[e.EndNode];
                var (wx1, wy1) = Project(a.X, a.Y, a.Z, scale);
                var (wx2, wy2) = Project(b.X, b.Y, b.Z, scale);
                var seg = new MepSchematicSegment
                {
                    X1 = wx1, Y1 = wy1, X2 = wx2, Y2 = wy2,
                    System = system, Code = e.Code, ColorIndex = colour, Layer = layer,
                    Circuit = circuitOf.TryGetValue(e.Index, out var c) ? c : string.Empty,
                    IsTrunk = e.IsTrunk, IsRiser = e.IsRiser, Level = e.Level,
                };
                if (e.IsRiser)
                {
                    // Risers are keyed by plan position rounded to two model-unit decimals, so
                    // stacked pieces share one tag; e.g. risers at X 3.004 and 3.001 with the same
                    // Y both round to 3 and get one tag.
                    var key = Math.Round(a.X, 2) + ":" + Math.Round(a.Y, 2);
                    if (!riserTags.TryGetValue(key, out var tag))
                    {
                        // Pre-increment starts numbering at L1; because riserTags is plan-wide,
                        // the same riser position in a later system reuses the earlier tag.
                        tag = "L" + ++nextTag;
                        riserTags[key] = tag;
                    }
                    seg.RiserTag = tag;
                }
                segs.Add(seg);
                minX = Math.Min(minX, Math.Min(wx1, wx2));
                maxX = Math.Max(maxX, Math.Max(wx1, wx2));
            }
            if (segs.Count == 0) continue;

            // Moves this system's leftmost point onto cursorX; e.g. minX -1200 with cursorX 0
            // gives shift 1200. Only X shifts, so every system keeps the same vertical levels.
            var shift = cursorX - minX;
            foreach (var s in segs)
            {
                s.X1 += shift; s.X2 += shift;
                plan.Add(s);
            }

            var title = system;
            // The catalog code is appended to the title unless it is blank or "?".
            if (!string.IsNullOrWhiteSpace(def?.Code) && def!.Code != "?") title += "（" + def.Code + "）";
            // The title goes three text heights above the system's highest projected point.
            plan.Add(new MepSchematicText
            {
                X = cursorX,
                Y = segs.Max(s => Math.Max(s.Y1, s.Y2)) + options.TextHeight * 3,
                Text = title + "系统",
                System = system, Kind = "Title", ColorIndex = colour, Layer = layer,
            });

            if (options.DrawFittings)
            {
                // Fittings receive the same shift as their system's pipes; blank kinds and
                // supports produce no symbol.
                foreach (var f in topology.Fittings.Where(f => f.System == system))
                {
                    var kind = SymbolKindOf(f.Kind);
                    if (kind == null) continue;
                    var (wx, wy) = Project(f.X, f.Y, f.Z, scale);
                    plan.Add(new MepSchematicSymbol
                    {
                        X = wx + shift, Y = wy, Kind = kind,
                        Code = f.Code,
                        Label = string.IsNullOrWhiteSpace(f.Specification) ? f.Code : f.Specification,
                        System = system,
                        Circuit = circuitOf.TryGetValue(f.Edge, out var cc) ? cc : string.Empty,
                        Size = options.SymbolSize,
                        ColorIndex = colour, Layer = layer,
                    });
                }
            }

            if (options.LabelSizes)
            {
                foreach (var e in edges)
                {
                    // Edges with no size text get no label; each label sits at the projected
                    // midpoint, raised 0.8 text heights.
                    var spec = MepSpecText.Describe(e);
                    if (string.IsNullOrEmpty(spec)) continue;
                    var a = topology.Nodes[e.StartNode];
                    var b = topology.Nodes[e.EndNode];
                    var (wx1, wy1) = Project(a.X, a.Y, a.Z, scale);
                    var (wx2, wy2) = Project(b.X, b.Y, b.Z, scale);
                    var text = spec;
                    if (!string.IsNullOrEmpty(e.Code)) text += " " + e.Code;
                    plan.Add(new MepSchematicText
                    {
                        X = (wx1 + wx2) / 2 + shift,
                        Y = (wy1 + wy2) / 2 + options.TextHeight * 0.8,
                        Text = text,
                        System = system, Kind = "Label", ColorIndex = colour, Layer = layer,
                    });
                }
            }

            // Riser tags beside each vertical run.
            foreach (var tag in segs.Where(s => s.IsRiser).Select(s => s.RiserTag).Distinct())
            {
                // Each distinct tag is written once, beside the first segment carrying it, just
                // right of that segment's larger X end.
                var first = segs.First(s => s.RiserTag == tag);
                plan.Add(new MepSchematicText
                {
                    X = Math.Max(first.X1, first.X2) + options.TextHeight * 0.6,
                    Y = (first.Y1 + first.Y2) / 2,
                    Text = tag,
                    System = system, Kind = "Tag", ColorIndex = colour, Layer = layer,
                });
            }

            if (options.DrawLegend)
            {
                var legendX = cursorX;
                // Legend lines stack downward from 2.2 text heights below the lowest point, in
                // steps of 1.2 text heights.
                var legendY = segs.Min(s => Math.Min(s.Y1, s.Y2)) - options.TextHeight * 2.2;

                // Lengths are summed per size text in unscaled model units; e.g. two edges with
                // the same description and lengths 3.2 and 1.5 give one entry showing 4.7m.
                var sizes = edges
                    .GroupBy(e => MepSpecText.Describe(e))
                    .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                    .OrderBy(g => g.Key)
                    .Select(g => $"{g.Key} {g.Sum(e => e.Length):F1}m");
                var line1 = string.Join("、", sizes);
                if (line1.Length > 0)
                    plan.Add(new MepSchematicText
                    {
                        X = legendX, Y = legendY, Text = "规格：" + line1,
                        System = system, Kind = "Legend", ColorIndex = colour, Layer = layer
                    });

                // Lists only this system's circuits, in the order MepCircuitBuilder returned them.
                var runs = circuits.Where(c => c.System == system).Select(c => c.Key + " " + c.Length.ToString("F1") + "m");
                var line2 = string.Join(" / ", runs);
                if (line2.Length > 0)
                    plan.Add(new MepSchematicText
                    {
                        X = legendX, Y = legendY - options.TextHeight * 1.2, Text = "回路：" + line2,
                        System = system, Kind = "Legend", ColorIndex = colour, Layer = layer
                    });

                // Lists symbols even when DrawFittings is off, since it reads the fittings
                // directly.
                var legend = SymbolLegend(topology, system);
                if (!string.IsNullOrWhiteSpace(legend))
                    plan.Add(new MepSchematicText
                    {
                        X = legendX, Y = legendY - options.TextHeight * 2.4, Text = "图例：" + legend,
                        System = system, Kind = "Legend", ColorIndex = colour, Layer = layer
                    });
            }

            // The next system starts exactly gap drawing units past this one's right edge.
            cursorX += (maxX - minX) + gap;
        }

        if (plan.Segments.Count == 0) plan.Notes.Add("所有系统都没有可投影的管段");
        // Unrecognised entities from the topology are appended after the plan's own notes.
        foreach (var n in topology.Unrecognized) plan.Notes.Add(n);
        return plan;
    }

    /// <summary>The takeoff's isometric projector, at a model→drawing scale.</summary>
    private static (double, double) Project(double x, double y, double z, double scale)
        => ((x + y * Cos45) * scale, (z + y * Cos45) * scale);

    /// <summary>Which symbol, if any, a fitting/equipment maps to.</summary>
    private static string? SymbolKindOf(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return null;
        var k = kind.ToLowerInvariant();
        // Checks lowercased substrings in order and takes the first match, so a kind containing
        // both "valve" and "equipment" becomes valve; any non-blank kind that matches nothing and
        // is not a support defaults to equipment.
        if (k.Contains("valve")) return "valve";
        if (k.Contains("water_meter")) return "water_meter";
        if (k.Contains("well")) return "well";
        if (k.Contains("sanitary") || k.Contains("fixture")) return "sanitary_fixture";
        if (k.Contains("equipment")) return "equipment";
        // Pipe supports have no schematic symbol.
        if (k.Contains("support")) return null;
        return "equipment";
    }

    /// <summary>Legend line for the symbols a system actually uses.</summary>
    private static string SymbolLegend(MepTopology topology, string system)
    {
        // The case-insensitive set lists each symbol kind once, however many fittings use it.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in topology.Fittings.Where(f => f.System == system))
        {
            var k = SymbolKindOf(f.Kind);
            if (k != null) present.Add(k);
        }
        if (present.Count == 0) return string.Empty;

        // Entries follow this fixed order, whatever order the fittings were found in.
        var parts = new List<string>();
        if (present.Contains("equipment")) parts.Add("□设备");
        if (present.Contains("valve")) parts.Add("◇阀门");
        if (present.Contains("well")) parts.Add("○井");
        if (present.Contains("water_meter")) parts.Add("◎水表");
        if (present.Contains("sanitary_fixture")) parts.Add("▭洁具");
        return string.Join("  ", parts);
    }
}
