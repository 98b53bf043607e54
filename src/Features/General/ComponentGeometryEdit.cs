/*
 * Resizes or vertically moves picked 3D solids by one geometric parameter, keeping the solid and
 * its stored JSON payload in step. CanEdit measures the solid's spans along its own rotated frame
 * and its lowest Z, then compares them with the payload value to accept the edit or explain the
 * refusal. Apply opens every solid for write inside one locked transaction and reads its payload
 * from the first app id that carries one. ApplyOne then pushes faces or translates the solid,
 * after which the new value and any derived base or top elevation are written back. Any failure
 * aborts the transaction, so a batch is all or nothing.
 */
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.General;

// A 3D solid's model_params payload holds its geometry as parameters. This makes that geometry
// editable: pick a 3D solid ("三维实体"), change the parameter, and the solid is resized along its
// own faces (handle kept) while the payload is rewritten to match. A number that cannot be attached
// to an axis is refused instead of guessed.
public static class ComponentGeometryEdit
{
    // What may be changed. base_elevation is not a dimension: changing it is a vertical translation
    // ("整体上下平移").
    private static readonly string[] GeometryFields =
    [
        "width", "length", "height", "thickness", "depth", "diameter", "inner_diameter",
        "section_height", "flange_width", "web_thickness", "base_elevation",
    ];

    // A number is resolved to an axis by coinciding with the model's three spans. When a dimension
    // could be either of two spans (a square section), the one this field means is tried
    // first — this is a preference between true matches, not a guess.
    private static readonly Dictionary<string, char[]> AxisPreference = new(StringComparer.Ordinal)
    {
        ["width"] = ['X', 'Y', 'Z'], ["length"] = ['Y', 'X', 'Z'], ["thickness"] = ['Y', 'X', 'Z'],
        ["depth"] = ['Y', 'X', 'Z'], ["diameter"] = ['X', 'Y', 'Z'], ["inner_diameter"] = ['X', 'Y', 'Z'],
        ["section_height"] = ['Z', 'Y', 'X'], ["flange_width"] = ['X', 'Y', 'Z'],
        ["web_thickness"] = ['Y', 'X', 'Z'], ["height"] = ['Z'],
    };

    private const string BaseElevationField = "base_elevation";

    private const string Millimeter = "millimeter";

    /// <summary>
    /// Lower bound for a resized span, checked only when the payload unit is millimetres; spans in
    /// other units are not held to it.
    /// </summary>
    private const double MinimumSpanMillimetres = 50.0;

    /// <summary>
    /// Membership is ordinal and case-sensitive, so "Width" is not a geometry field; null or empty
    /// never is.
    /// </summary>
    public static bool IsGeometryField(string? field) =>
        !string.IsNullOrEmpty(field) && GeometryFields.Contains(field, StringComparer.Ordinal);

    public static bool IsPositionField(string? field) =>
        string.Equals(field, BaseElevationField, StringComparison.Ordinal);

    // Whether one payload value can be changed, and if not, why in the user's language.
    // CanEdit(Solid3d, ...) below reads the spans from the picked solid itself.
    public static bool CanEdit(double[]? spans, double minZ, string? field, string? payloadValue,
        out bool drift, out string? hint)
    {
        // Both outputs are reset first, so any early return leaves drift false and hint null
        // unless a branch sets them.
        hint = null;
        drift = false;
        // Too few spans or a non-geometry field refuses silently, with no hint and no drift.
        if (spans is not { Length: >= 3 } || !IsGeometryField(field))
        {
            return false;
        }

        // A non-numeric payload value is refused with a hint, but it does not count as drift.
        if (!TryNumber(payloadValue, out double value))
        {
            hint = "载荷里这一项不是数字，不能直接改";
            return false;
        }

        if (IsPositionField(field))
        {
            // Base elevation must agree with the model's own bottom.
            if (double.IsNaN(minZ) || Math.Abs(minZ - value) > Tolerance(value))
            {
                drift = true;
                hint = $"参数与几何不一致：底标高写 {value:0.###}，实测最低点 {minZ:0.###}（可能已旋转或漂移）";
                return false;
            }

            hint = "改底标高 = 整体上下平移（几何与载荷一起改）";
            return true;
        }

        // Reaching here means spans and field passed the guard above. A number that matches no
        // span marks drift, and the resolver's message becomes the hint.
        if (!TryResolveAxis(spans!, field!, value, out char axis, out string? why))
        {
            drift = true;
            hint = why;
            return false;
        }

        hint = $"改{CadData.LabelOf(field)}会直接改实体（沿 {axis} 轴推面，句柄不变）";
        return true;
    }

    // Same question, asked of the solid the user picked: the spans are read from its faces along
    // the given rotation about Z.
    public static bool CanEdit(Solid3d? solid, string? field, string? payloadValue,
        out bool drift, out string? hint, double rotationDegrees = 0)
    {
        drift = false;
        hint = null;
        // Spans and MinZ are both read from the solid before delegating; a null solid returns
        // false with drift false and hint null.
        return solid is not null
               && CanEdit(Spans(SolidProbe.ReadFaces(solid), rotationDegrees),
                   MinZ(solid), field, payloadValue, out drift, out hint);
    }

    // ---- writing ----------------------------------------------------------

    // The given 3D solids are resized and their payloads re-written, all inside one LockDocument
    // and one transaction.
    public static GeometryEditResult Apply(IEnumerable<ObjectId> ids, string field, string text)
    {
        var result = new GeometryEditResult();
        if (!IsGeometryField(field))
        {
            result.Error = "该字段不是几何参数";
            return result;
        }

        // NumberStyles.Float accepts "NaN" and "Infinity" as valid numbers, so those are rejected
        // here explicitly.
        if (!TryNumber(text, out double target) || double.IsNaN(target) || double.IsInfinity(target))
        {
            result.Error = "要填数字";
            return result;
        }

        // A null sequence, null or erased ids and duplicates are dropped, so no solid is resized
        // twice in one call.
        var list = (ids ?? Enumerable.Empty<ObjectId>()).Where(id => !id.IsNull && !id.IsErased).Distinct().ToList();
        if (list.Count == 0)
        {
            result.Error = "没有选中图元";
            return result;
        }

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            result.Error = "没有活动文档";
            return result;
        }

        // One entry per solid, e.g. "3200 → 3600，体积 2.30 m³"; the summary joins them on "；".
        var parts = new List<string>();
        try
        {
            // The transaction is nested inside the lock, so it is disposed before the lock is
            // released; if Commit was not reached, disposal rolls it back.
            using (doc.LockDocument())
            {
                using var transaction = doc.Database.TransactionManager.StartTransaction();
                foreach (ObjectId id in list)
                {
                    // Passing false means erased objects are not opened. Anything that is not a
                    // Solid3d stops the whole batch.
                    if (transaction.GetObject(id, OpenMode.ForWrite, false) is not Solid3d solid || solid.IsErased)
                    {
                        result.Error = $"句柄 {id.Handle} 不是三维实体，不能改几何";
                        // Aborting undoes the edits already made to earlier solids in the list,
                        // keeping the batch all or nothing.
                        transaction.Abort();
                        return result;
                    }

                    if (!TryRecord(solid, out string? appId, out Model3DXDataRecord? record))
                    {
                        result.Error = $"句柄 {id.Handle} 上没有三维构件参数（载荷），不能按参数改几何";
                        transaction.Abort();
                        return result;
                    }

                    JsonObject? payload = ParseObject(record!.Payload);
                    if (payload is null)
                    {
                        result.Error = "构件参数不是合法 JSON，建议用建模命令重建";
                        transaction.Abort();
                        return result;
                    }

                    // A payload without "unit" is treated as millimetres, which also turns on the
                    // 50 mm floor in ApplyOne.
                    string unit = payload["unit"]?.ToString() ?? Millimeter;
                    // ApplyOne changes the geometry, and for a vertical resize it may already have
                    // written a shifted base_elevation into payload before the field itself is set
                    // below.
                    string? failure = ApplyOne(solid, payload, field, target, unit,
                        out double old, out double? volumeM3);
                    if (failure is not null)
                    {
                        result.Error = failure;
                        transaction.Abort();
                        return result;
                    }

                    // Both the changed number and any number derived from it are written back, so the
                    // payload keeps agreeing with the geometry.
                    SetNumber(payload, field, target);
                    // This runs after SetNumber so it sees the new value. Example: base 0 and
                    // height 3000 changed to 3600 rewrites top_elevation to 3600.
                    SyncTopElevation(payload, field);
                    // The same app id, kind and code are written back, so only the payload text of
                    // the record changes.
                    Model3DXData.Rewrite(solid, appId!, record.Kind, record.Code,
                        payload.ToJsonString());
                    result.Changed++;
                    // The old value is the payload's number before the edit; the volume part is
                    // left out when it could not be measured.
                    parts.Add($"{old:0.###} → {target:0.###}" + (volumeM3 is { } v ? $"，体积 {v:0.##} m³" : ""));
                }

                // Reached only when every solid succeeded, since each failure aborts and returns
                // early.
                transaction.Commit();
            }
        }
        catch (Exception ex)
        {
            // The using blocks dispose the uncommitted transaction as the exception leaves them,
            // so the solids in this batch are rolled back.
            result.Error = ex.Message;
            return result;
        }

        // A non-empty list with no failure always changes every solid, so in practice this is true
        // whenever this line is reached.
        result.Ok = result.Changed > 0;
        result.Summary = CadData.LabelOf(field) + " " + string.Join("；", parts);
        return result;
    }

    // Error message, or null on success. Called inside the transaction, so a failure aborts cleanly.
    private static string? ApplyOne(Solid3d solid, JsonObject root, string field, double target,
        string unit, out double oldValue, out double? volumeM3)
    {
        oldValue = double.NaN;
        volumeM3 = null;
        // The old value comes from the payload, not the geometry; a missing or non-numeric entry
        // refuses the edit.
        JsonNode? valueNode = root[field];
        if (valueNode is null || !TryNumber(valueNode.ToString(), out oldValue))
        {
            return $"构件参数里没有 {CadData.LabelOf(field)}（{field}），不能按参数改几何";
        }

        if (IsPositionField(field))
        {
            // A component whose height is defined only through top_elevation (no height/thickness)
            // cannot be moved by its base elevation alone.
            bool rebuildable = root["height"] is not null || root["thickness"] is not null;
            if (!rebuildable && root["top_elevation"] is not null)
            {
                return "该构件用「顶标高−底标高」定义高度，改底标高要连顶标高一起改 —— 请用夹点或重建";
            }

            SculptResult moved = SolidSculpt.SetBaseElevation(solid, target);
            if (!moved.Ok)
            {
                return "改底标高失败：" + moved.Error;
            }
        }
        else
        {
            IReadOnlyList<SolidFaceRef> faces = SolidProbe.ReadFaces(solid);
            double rotation = RotationOf(root);
            // The axis is resolved from the old payload value, not the target, so the solid must
            // still agree with its payload before it can be resized.
            if (!TryResolveAxis(Spans(faces, rotation), field, oldValue, out char axis, out string? why))
            {
                return why;
            }

            // This check comes after axis resolution, so a payload-geometry mismatch is reported
            // before a bad target.
            if (target <= 0)
            {
                return $"{CadData.LabelOf(field)}必须为正";
            }

            // Example: a target of 40 is refused when the unit is "mm", but accepted when the unit
            // is "m".
            if (IsMillimeter(unit) && target < MinimumSpanMillimetres)
            {
                return $"{CadData.LabelOf(field)}不能小于 {MinimumSpanMillimetres:0} mm";
            }

            // When the payload's base elevation sits at the solid's vertical centre rather than its
            // bottom, a vertical resize from the bottom moves that centre by half the change.
            bool verticalMove = axis == 'Z';
            bool wasResting = false;
            double modelBase = 0.0;
            if (verticalMove && TryNumber(root[BaseElevationField]?.ToString(), out double baseBefore))
            {
                double lo = MinZ(solid), hi = MaxZ(solid);
                // True only when the stored base equals the midpoint of the Z extents and is not
                // also the bottom. Example: extents 0..3000 with base 1500 qualifies, and changing
                // height from 3000 to 3600 writes base 1500 + 300 = 1800.
                wasResting = !double.IsNaN(lo) && !double.IsNaN(hi)
                             && Math.Abs(baseBefore - (lo + hi) / 2.0) <= Tolerance(baseBefore)
                             && Math.Abs(baseBefore - lo) > Tolerance(baseBefore);
                modelBase = baseBefore;
            }

            bool hasOpenings = HasOpenings(root);
            // The axis vector is the rotated frame's axis, so a solid turned in plan is resized
            // along its own side. Anchoring at the minimum end makes a Z resize grow from the
            // bottom, which the correction below assumes.
            SculptResult resized = SolidSculpt.ResizeAlong(
                solid, AxisVector(axis, rotation), target, SculptAnchor.Min, multiFace: true, outerOnly: hasOpenings);
            if (!resized.Ok)
            {
                return $"{CadData.LabelOf(field)}改成 {target:0.###} 失败：" + resized.Error;
            }

            if (wasResting)
            {
                // This is written into the payload before Apply sets the edited field, so
                // SyncTopElevation later reads the shifted base.
                SetNumber(root, BaseElevationField, modelBase + (target - oldValue) / 2.0);
            }
        }

        try
        {
            double metersPerUnit = MetersPerUnit(unit);
            // Volume is converted by the cube of metres per unit. Example: 2.3e9 mm³ × 0.001³ =
            // 2.3 m³.
            volumeM3 = solid.MassProperties.Volume * metersPerUnit * metersPerUnit * metersPerUnit;
        }
        catch
        {
            // Volume is a convenience report, not a contract; the resize already succeeded.
        }

        return null;
    }

    // ---- frame: the model's own spans -------------------------------------

    // Spans of the model along its own sides: the frame is the drawing axes turned about Z by the
    // payload's rotation_angle, so a solid turned in plan still measures its own length/width/height.
    public static double[] Spans(IReadOnlyList<SolidFaceRef> faces, double rotationDegrees = 0)
    {
        // Index 0, 1 and 2 are the rotated X, Y and Z; TryResolveAxis and its fallback depend on
        // that order.
        Frame(rotationDegrees, out Vector3d ex, out Vector3d ey, out Vector3d ez);
        return [SolidProbe.SpanAlong(faces, ex), SolidProbe.SpanAlong(faces, ey), SolidProbe.SpanAlong(faces, ez)];
    }

    private static void Frame(double rotationDegrees, out Vector3d ex, out Vector3d ey, out Vector3d ez)
    {
        // The rotation is counter-clockwise about Z. At 90°, ex is (0,1,0) and ey is (-1,0,0).
        double angle = rotationDegrees * Math.PI / 180.0;
        ex = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0);
        ey = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0.0);
        ez = Vector3d.ZAxis;
    }

    // X / Y / Z for one scalar, never by guessing: the number must coincide with one of the model's
    // three spans. When several match (e.g. a square section, X == Y), the preference table decides.
    public static bool TryResolveAxis(double[] spans, string field, double value,
        out char axis, out string? why)
    {
        axis = '?';
        why = null;
        // All three spans are tested, so a square section can match two axes. Example: width 200
        // against spans 200/200/3000 matches X and Y, and the width preference picks X.
        double tolerance = Tolerance(value);
        var matches = new List<char>(3);
        if (Math.Abs(spans[0] - value) <= tolerance)
        {
            matches.Add('X');
        }

        if (Math.Abs(spans[1] - value) <= tolerance)
        {
            matches.Add('Y');
        }

        if (Math.Abs(spans[2] - value) <= tolerance)
        {
            matches.Add('Z');
        }

        if (matches.Count == 0)
        {
            why = $"参数与几何对不上：{CadData.LabelOf(field)}写 {value:0.###}，实测跨度 " +
                  $"X={spans[0]:0.###} / Y={spans[1]:0.###} / Z={spans[2]:0.###}。" +
                  "多半是参数漂移或构件已旋转；请先用夹点把尺寸拖回来，或用建模命令重建";
            return false;
        }

        if (matches.Count == 1)
        {
            axis = matches[0];
            return true;
        }

        // Fields without an entry, or whose preferred axes all miss, fall back to the first match
        // in X, Y, Z order. For example, a height matching only X and Y resolves to X.
        if (AxisPreference.TryGetValue(field, out char[]? preferred))
        {
            foreach (char candidate in preferred)
            {
                if (matches.Contains(candidate))
                {
                    axis = candidate;
                    return true;
                }
            }
        }

        axis = matches[0];
        return true;
    }

    /// <summary>
    /// The tolerance is 0.5 drawing units or 0.2% of the value, whichever is larger: 3000 gives 6
    /// and 100 gives 0.5.
    /// </summary>
    private static double Tolerance(double value) => Math.Max(0.5, Math.Abs(value) * 0.002);

    // The payload's own rotation_angle; unparseable or absent reads as zero.
    private static double RotationOf(JsonObject? root) =>
        TryNumber(root?["rotation_angle"]?.ToString(), out double value) ? value : 0.0;

    /// <summary>
    /// Only a non-empty JSON array counts; a missing, empty or non-array "openings" entry does not.
    /// </summary>
    private static bool HasOpenings(JsonObject? root) =>
        root?["openings"] is JsonArray openings && openings.Count > 0;

    // Direction in world coordinates of the given axis of the rotated frame.
    private static Vector3d AxisVector(char axis, double rotationDegrees)
    {
        Frame(rotationDegrees, out Vector3d ex, out Vector3d ey, out Vector3d ez);
        // Any character other than 'X' or 'Y', including the unresolved '?', maps to world Z.
        return axis switch { 'Y' => ey, 'X' => ex, _ => ez };
    }

    private static double MinZ(Solid3d solid)
    {
        // Reading the extents can throw; NaN stands for "unknown", and callers test IsNaN because
        // comparisons with NaN are always false.
        try { return solid.GeometricExtents.MinPoint.Z; } catch { return double.NaN; }
    }

    private static double MaxZ(Solid3d solid)
    {
        try { return solid.GeometricExtents.MaxPoint.Z; } catch { return double.NaN; }
    }

    // ---- payload I/O ------------------------------------------------------

    public static bool TryRecord(Entity entity, out string? appId, out Model3DXDataRecord? record)
    {
        appId = null;
        record = null;
        // The first app id in CadData.PayloadApps that reads wins, and it is returned so the
        // rewrite goes back under the same app.
        foreach (string candidate in CadData.PayloadApps)
        {
            if (Model3DXData.TryRead(entity, candidate, out record))
            {
                appId = candidate;
                return true;
            }
        }

        return false;
    }

    private static JsonObject? ParseObject(string? json)
    {
        try
        {
            // Only a JSON object is accepted; blank text, arrays, scalars and malformed JSON all
            // give null.
            return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The invariant culture means "3.5" parses and "3,5" does not. Surrounding whitespace is
    /// trimmed, and null is treated as empty, which fails.
    /// </summary>
    private static bool TryNumber(string? text, out double value) =>
        double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    private static void SetNumber(JsonObject? root, string field, double value)
    {
        if (root is null)
        {
            return;
        }

        // Rounding to six decimals keeps float tails such as 1799.9999999 out of the stored JSON.
        double rounded = Math.Round(value, 6);
        root[field] = rounded;
    }

    // A component that also carries top_elevation keeps it equal to base elevation plus height.
    private static void SyncTopElevation(JsonObject root, string changedField)
    {
        if (root is null)
        {
            return;
        }

        if (root["top_elevation"] is null)
        {
            return;
        }

        if (root[BaseElevationField] is null)
        {
            return;
        }

        // Height takes precedence over thickness when both are present.
        JsonNode? height = root["height"] ?? root["thickness"];
        string? baseText = root[BaseElevationField]?.ToString();
        if (!TryNumber(baseText, out double baseElevation) || height is null ||
            !TryNumber(height.ToString(), out double heightValue))
        {
            return;
        }

        // Only a height, thickness or base change moves the top; other fields such as width leave
        // top_elevation as it was.
        if (changedField != "height" && changedField != "thickness" && changedField != BaseElevationField)
        {
            return;
        }

        SetNumber(root, "top_elevation", baseElevation + heightValue);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other unit, including "mm", an empty string or an
    /// unknown name, counts as millimetres.
    /// </summary>
    private static double MetersPerUnit(string unit) => unit switch
    {
        "meter" or "metre" or "m" or "米" => 1.0,
        "centimeter" or "cm" or "厘米" => 0.01,
        _ => 0.001,
    };

    /// <summary>
    /// A blank unit counts as millimetres, and "millimeter" and "mm" match in any letter case.
    /// </summary>
    private static bool IsMillimeter(string unit) =>
        string.IsNullOrWhiteSpace(unit) || unit.Equals(Millimeter, StringComparison.OrdinalIgnoreCase) ||
        unit.Equals("mm", StringComparison.OrdinalIgnoreCase) || unit.Equals("毫米", StringComparison.Ordinal);
}
