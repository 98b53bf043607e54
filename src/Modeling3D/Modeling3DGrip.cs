/*
 * Reads a building component's parameter JSON into a shape, places drag handles on it, and turns a
 * handle drag into a plan holding rewritten JSON plus a description of the transform. TryParse
 * sorts each component into one of four cases, checked in this order: a straight start-to-end
 * axis, a multi-point path, a positive vertical size, or a plain body. Grips uses that case to
 * decide where handles go. Plan re-parses the JSON, edits only that copy, and returns the new text
 * with the anchor, axis and factor. Model3DGrip draws each handle as a square of fixed pixel size.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// One handle position in drawing units, tagged with the kind of edit that dragging it performs.
/// </summary>
public sealed class Model3DGripPoint
{
    public Model3DGripKind Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>
/// Result of one drag. When Changed is false, Json still holds the input text. Translation is
/// meaningful only when TranslateOnly is set. Otherwise Anchor, Axis and Factor describe a
/// one-dimensional stretch along Axis about Anchor.
/// </summary>
public sealed class Model3DGripPlan
{
    public bool Changed { get; set; }
    public Model3DGripKind Kind { get; set; }
    public bool TranslateOnly { get; set; }
    public double[] Translation { get; set; } = new double[3];
    public double[] Anchor { get; set; } = new double[3];
    public double[] Axis { get; set; } = new double[] { 0, 0, 1 };
    /// <summary>
    /// Ratio of new length to old, e.g. 3000 → 4500 gives 1.5.
    /// </summary>
    public double Factor { get; set; } = 1;
    public double NewLength { get; set; }
    public string Json { get; set; }
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// Parsed view of a component, with lengths in drawing units. Start and End are set only when
/// HasAxis is true, and MmPerUnit converts drawing units to millimetres.
/// </summary>
public sealed class Model3DGripShape
{
    public JsonObject Root { get; set; }
    public bool HasAxis { get; set; }
    public bool HasPath { get; set; }
    public double[] Start { get; set; }
    public double[] End { get; set; }
    public double AxisLength { get; set; }
    public double VerticalSize { get; set; }
    public double MmPerUnit { get; set; } = 1;
    public double BaseZ { get; set; }
    public double OriginX { get; set; }
    public double OriginY { get; set; }
}

public static class Model3DGripEdit
{
    // 对象夹点编辑的最小构件长度（毫米）。
    public const double MinLengthMillimeter = 50.0;

    /// <summary>
    /// A null unit counts as millimetres, and any unrecognised unit also falls back to 1. For
    /// example, "M " is trimmed and lowercased to "m", which gives 1000.
    /// </summary>
    public static double MillimeterPerUnit(string unit)
    {
        return (unit ?? "millimeter").Trim().ToLowerInvariant() switch
        {
            "meter" or "metre" or "m" or "米" => 1000.0,
            "centimeter" or "cm" or "厘米" => 10.0,
            _ => 1.0
        };
    }

    /// <summary>
    /// Fails only on blank text, malformed JSON or a non-object root. Missing keys read as 0 or
    /// null rather than causing failure.
    /// </summary>
    public static bool TryParse(string json, out Model3DGripShape shape)
    {
        shape = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        JsonObject root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch { return false; }
        if (root == null) return false;

        shape = new Model3DGripShape
        {
            Root = root,
            MmPerUnit = MillimeterPerUnit(Text(root, "unit")),
            OriginX = Number(root, "origin_x"),
            OriginY = Number(root, "origin_y"),
            BaseZ = Number(root, "base_elevation")
        };

        var start = Point(root, "start_point");
        var end = Point(root, "end_point");
        // Two or more path points take precedence, so the shape gets no axis even if start_point
        // and end_point are both present.
        var hasPath = (root["path_points"] as JsonArray)?.Count >= 2;
        shape.HasPath = hasPath;
        if (!hasPath && start != null && end != null)
        {
            var dx = end[0] - start[0];
            var dy = end[1] - start[1];
            var dz = end[2] - start[2];
            var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Coincident start and end points are not treated as an axis. This keeps AxisLength
            // nonzero for the divisions in Plan.
            if (length > 1e-9)
            {
                shape.HasAxis = true;
                shape.Start = start;
                shape.End = end;
                shape.AxisLength = length;
            }
        }
        shape.VerticalSize = VerticalSize(root);
        return true;
    }

    /// <summary>
    /// bottomZ comes from the caller and is the base height for non-axis handles. Axis handles use
    /// the stored points instead.
    /// </summary>
    public static List<Model3DGripPoint> Grips(Model3DGripShape shape, double bottomZ)
    {
        var points = new List<Model3DGripPoint>();
        if (shape == null) return points;
        if (shape.HasAxis)
        {
            points.Add(new Model3DGripPoint { Kind = Model3DGripKind.Start, X = shape.Start[0], Y = shape.Start[1], Z = shape.Start[2] });
            points.Add(new Model3DGripPoint { Kind = Model3DGripKind.End, X = shape.End[0], Y = shape.End[1], Z = shape.End[2] });
            // The Move handle sits at the axis midpoint, e.g. start (0,0,0) and end (6000,0,0)
            // give (3000,0,0).
            points.Add(new Model3DGripPoint { Kind = Model3DGripKind.Move, X = (shape.Start[0] + shape.End[0]) / 2.0, Y = (shape.Start[1] + shape.End[1]) / 2.0, Z = (shape.Start[2] + shape.End[2]) / 2.0 });
            return points;
        }
        if (shape.HasPath)
        {
            points.Add(new Model3DGripPoint { Kind = Model3DGripKind.Move, X = shape.OriginX, Y = shape.OriginY, Z = bottomZ });
            return points;
        }
        // A zero or negative vertical size, such as top_elevation below base_elevation, produces
        // no Top handle.
        if (shape.VerticalSize > 1e-9)
        {
            points.Add(new Model3DGripPoint { Kind = Model3DGripKind.Top, X = shape.OriginX, Y = shape.OriginY, Z = bottomZ + shape.VerticalSize });
            points.Add(new Model3DGripPoint { Kind = Model3DGripKind.Move, X = shape.OriginX, Y = shape.OriginY, Z = bottomZ + shape.VerticalSize / 2.0 });
            return points;
        }
        // 平板/筒/规则体：中心平移。
        points.Add(new Model3DGripPoint { Kind = Model3DGripKind.Move, X = shape.OriginX, Y = shape.OriginY, Z = bottomZ });
        return points;
    }

    /// <summary>
    /// dx, dy and dz are the drag offset in drawing units.
    /// </summary>
    public static Model3DGripPlan Plan(Model3DGripShape shape, Model3DGripKind kind, double dx, double dy, double dz)
    {
        var plan = new Model3DGripPlan { Kind = kind, Json = shape?.Root?.ToJsonString() };
        if (shape?.Root == null) return plan;

        // Parsing from a string builds a new JsonObject, so later edits never touch the caller's
        // shape.Root. The out argument also replaces the local parameter.
        if (!TryParse(shape.Root.ToJsonString(), out shape)) return plan;
        // Minimum length in drawing units, e.g. metre units give 50 / 1000 = 0.05. The Max guard
        // stops a division by zero.
        var minUnits = MinLengthMillimeter / Math.Max(1e-9, shape.MmPerUnit);

        if (kind == Model3DGripKind.Move)
        {
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9 && Math.Abs(dz) < 1e-9) return plan;
            Translate(shape, dx, dy, dz);
            plan.Changed = true;
            plan.TranslateOnly = true;
            plan.Translation = new[] { dx, dy, dz };
            plan.Json = shape.Root.ToJsonString();
            plan.Summary = $"平移 ({Mm(dx, shape):F0}, {Mm(dy, shape):F0}, {Mm(dz, shape):F0}) mm";
            return plan;
        }

        if (kind == Model3DGripKind.Top)
        {
            var size = shape.VerticalSize;
            if (size <= 1e-9) return plan;
            // The new size is clamped, e.g. in mm units a size of 3000 with dz -3100 gives -100,
            // which is raised to 50.
            var next = Math.Max(minUnits, size + dz);
            if (Math.Abs(next - size) < 1e-9) return plan;
            // Writes to the same key that VerticalSize read from. When the size came from an
            // elevation difference, it writes a new "height" key.
            var key = Number(shape.Root, "height") > 1e-9 ? "height" : (Number(shape.Root, "thickness") > 1e-9 ? "thickness" : "height");
            SetNumber(shape.Root, key, next);
            // top_elevation is recomputed from the base, so it stays equal to base plus the new
            // size.
            if (shape.Root["top_elevation"] != null) SetNumber(shape.Root, "top_elevation", shape.BaseZ + next);
            if (shape.Root["length_mm"] != null) SetNumber(shape.Root, "length_mm", next * shape.MmPerUnit);
            plan.Changed = true;
            plan.Anchor = new[] { shape.OriginX, shape.OriginY, shape.BaseZ };
            plan.Axis = new[] { 0.0, 0.0, 1.0 };
            plan.Factor = next / size;
            plan.NewLength = next;
            plan.Json = shape.Root.ToJsonString();
            plan.Summary = $"竖向尺寸 {Mm(size, shape):F0} → {Mm(next, shape):F0} mm";
            return plan;
        }

        // Start and End drags need an axis, so path and vertical-only shapes return an unchanged
        // plan.
        if (!shape.HasAxis) return plan;
        var ux = (shape.End[0] - shape.Start[0]) / shape.AxisLength;
        var uy = (shape.End[1] - shape.Start[1]) / shape.AxisLength;
        var uz = (shape.End[2] - shape.Start[2]) / shape.AxisLength;
        // Projects the drag onto the unit axis. With the axis along +X, a drag of (200, 50, 0)
        // gives 200 and the sideways 50 is dropped. The Start handle uses the negative sign, so
        // dragging it along +X shortens the component by 200.
        var signed = dx * ux + dy * uy + dz * uz;
        var sign = kind == Model3DGripKind.Start ? -1.0 : 1.0;
        var length = Math.Max(minUnits, shape.AxisLength + sign * signed);
        if (Math.Abs(length - shape.AxisLength) < 1e-9) return plan;

        if (kind == Model3DGripKind.End)
        {
            // The end is rebuilt from the fixed start along the same direction, so only the length
            // changes.
            SetPoint(shape.Root, "end_point", shape.Start[0] + ux * length, shape.Start[1] + uy * length, shape.Start[2] + uz * length);
            plan.Anchor = new[] { shape.Start[0], shape.Start[1], shape.Start[2] };
            plan.Summary = $"轴线长 {Mm(shape.AxisLength, shape):F0} → {Mm(length, shape):F0} mm";
        }
        else
        {
            // Mirror of the End case: the end stays fixed and the start is rebuilt backwards along
            // the axis.
            SetPoint(shape.Root, "start_point", shape.End[0] - ux * length, shape.End[1] - uy * length, shape.End[2] - uz * length);
            plan.Anchor = new[] { shape.End[0], shape.End[1], shape.End[2] };
            plan.Summary = $"轴线长 {Mm(shape.AxisLength, shape):F0} → {Mm(length, shape):F0} mm";
        }
        if (shape.Root["length_mm"] != null) SetNumber(shape.Root, "length_mm", length * shape.MmPerUnit);
        plan.Changed = true;
        // Axis points from the fixed anchor toward the moved point, so a Start drag reverses it.
        var axisSign = kind == Model3DGripKind.Start ? -1.0 : 1.0;
        plan.Axis = new[] { ux * axisSign, uy * axisSign, uz * axisSign };
        plan.Factor = length / shape.AxisLength;
        plan.NewLength = length;
        plan.Json = shape.Root.ToJsonString();
        return plan;
    }

    /// <summary>
    /// Shifts only the position keys that already exist, starting from the values parsed before the
    /// move, and adds no new keys.
    /// </summary>
    private static void Translate(Model3DGripShape shape, double dx, double dy, double dz)
    {
        var root = shape.Root;
        var start = Point(root, "start_point");
        if (start != null) SetPoint(root, "start_point", start[0] + dx, start[1] + dy, start[2] + dz);
        var end = Point(root, "end_point");
        if (end != null) SetPoint(root, "end_point", end[0] + dx, end[1] + dy, end[2] + dz);
        if (root["path_points"] is JsonArray path)
        {
            foreach (var node in path)
            {
                // Entries that are not arrays or have fewer than two coordinates are skipped.
                // Two-element points stay 2D.
                if (node is not JsonArray coords || coords.Count < 2) continue;
                SetItem(coords, 0, NumOf(coords[0]) + dx);
                SetItem(coords, 1, NumOf(coords[1]) + dy);
                if (coords.Count >= 3) SetItem(coords, 2, NumOf(coords[2]) + dz);
            }
        }
        if (root["origin_x"] != null) SetNumber(root, "origin_x", shape.OriginX + dx);
        if (root["origin_y"] != null) SetNumber(root, "origin_y", shape.OriginY + dy);
        if (root["base_elevation"] != null) SetNumber(root, "base_elevation", shape.BaseZ + dz);
        if (root["top_elevation"] != null) SetNumber(root, "top_elevation", Number(root, "top_elevation") + dz);
    }

    /// <summary>
    /// Takes the first that applies: height, then thickness, then top minus base elevation. The
    /// result can be zero or negative.
    /// </summary>
    private static double VerticalSize(JsonObject root)
    {
        var height = Number(root, "height");
        if (height > 1e-9) return height;
        var thickness = Number(root, "thickness");
        if (thickness > 1e-9) return thickness;
        if (root["top_elevation"] != null && root["base_elevation"] != null)
            return Number(root, "top_elevation") - Number(root, "base_elevation");
        return 0;
    }

    private static string Text(JsonObject root, string key)
    {
        var n = root[key];
        if (n == null) return null;
        // Values that are not strings fall back to their JSON text.
        try { return n.GetValue<string>(); } catch { return n.ToString(); }
    }

    private static double Number(JsonObject root, string key) => NumOf(root[key]);

    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed in invariant culture. Anything else reads as
    /// 0.
    /// </summary>
    private static double NumOf(JsonNode node)
    {
        if (node == null) return 0;
        try { return node.GetValue<double>(); }
        catch { return double.TryParse(node.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0; }
    }

    /// <summary>
    /// Two-element points get z padded with 0, and fewer than two elements returns null.
    /// </summary>
    private static double[] Point(JsonObject root, string key)
    {
        if (root[key] is not JsonArray p || p.Count < 2) return null;
        var o = new double[3];
        for (var i = 0; i < 3; i++) o[i] = i < p.Count ? NumOf(p[i]) : 0;
        return o;
    }

    private static void SetNumber(JsonObject root, string key, double value)
    {
        // Rounds to six decimals so repeated edits do not leave long floating-point tails in the
        // text.
        root[key] = JsonValue.Create(Math.Round(value, 6));
    }

    private static void SetItem(JsonArray array, int index, double value)
    {
        array[index] = JsonValue.Create(Math.Round(value, 6));
    }

    private static void SetPoint(JsonObject root, string key, double x, double y, double z)
    {
        // A key holding a two-element array is rewritten as 2D. A missing key or three or more
        // elements gives a 3D point.
        var keepZ = (root[key] as JsonArray)?.Count;
        var point = new JsonArray { JsonValue.Create(Math.Round(x, 6)), JsonValue.Create(Math.Round(y, 6)) };
        if ((keepZ ?? 3) >= 3) point.Add(JsonValue.Create(Math.Round(z, 6)));
        root[key] = point;
    }

    private static double Mm(double value, Model3DGripShape shape)
    {
        return value * shape.MmPerUnit;
    }
}

/// <summary>用户标准 3D 夹点：在实体上显示方形夹点。</summary>
public sealed class Model3DGrip : GripData
{
    public Model3DGripKind Kind { get; set; }
    public string OriginalJson { get; set; }
    public SolidGripKind? GenericKind { get; set; }
    public Vector3d GenericAxis { get; set; }
    public double GenericSpan { get; set; }

    /// <summary>
    /// Converts half the handle size from pixels to units at the handle's position, e.g. 10 pixels
    /// at 20 pixels per unit gives 0.25. It always returns true, even when the density is unusable
    /// or drawing throws.
    /// </summary>
    public override bool ViewportDraw(ViewportDraw worldDraw, ObjectId entityId, DrawType type, Point3d? imageGripPoint, int gripSizeInPixels)
    {
        // 用 PolygonEye 在视口眼睛坐标系按像素尺寸绘制方形夹点。
        try
        {
            var pixels = worldDraw.Viewport.GetNumPixelsInUnitSquare(GripPoint);
            if (pixels.X <= 0 || pixels.Y <= 0) return true;
            double horizontal = (gripSizeInPixels / 2.0) / pixels.X;
            double vertical = (gripSizeInPixels / 2.0) / pixels.Y;
            var eye = GripPoint.TransformBy(worldDraw.Viewport.ModelToEyeTransform);
            var sq = new Point3dCollection();
            sq.Add(new Point3d(eye.X - horizontal, eye.Y - vertical, eye.Z));
            sq.Add(new Point3d(eye.X + horizontal, eye.Y - vertical, eye.Z));
            sq.Add(new Point3d(eye.X + horizontal, eye.Y + vertical, eye.Z));
            sq.Add(new Point3d(eye.X - horizontal, eye.Y + vertical, eye.Z));
            // Repeats the first corner so the outline closes.
            sq.Add(new Point3d(eye.X - horizontal, eye.Y - vertical, eye.Z));
            worldDraw.Geometry.PolygonEye(sq);
            return true;
        }
        catch { return true; }
    }
}
