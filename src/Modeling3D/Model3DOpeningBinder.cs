/*
 * Binds door and window components to host walls, which are solids tagged with JSON XData. Bind
 * finds a host by stored handle, by host code or by the nearest wall axis. It records the opening
 * in the host's openings array, subtracts a box from the wall solid, and writes the host handle
 * back to the door. Resync and ResyncAll first undo old holes through RestoreOwned or
 * PurgeOrphans, which union a matching box back in, and then bind again. Kind specs live in a
 * static registry filled by Register, so they must be registered before IsOpeningBinder or the
 * resync methods can recognize doors.
 */
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 门窗洞口绑定。
/// <para>
/// 为门窗找到宿主墙，把洞口登记进宿主 XData 的 openings，并把洞口刀具
/// 从宿主实体上减掉；逐条记录失败而不是吞掉——用户要能看见"洞没开"。
/// </para>
/// </summary>
public static class Model3DOpeningBinder
{
    /// <summary>
    /// XData application names, probed in this order; ReadHost, TryReadComponent and TryReadKind
    /// stop at the first name that has a record on the entity.
    /// </summary>
    private static readonly string[] HostAppIds = { "CADQTO_CIVIL", "CADQTO_FITOUT", "CADQTO_MEP", "CADQTO_MUNICIPAL", "CADQTO_STEEL" };
    /// <summary>
    /// Only entities whose record kind is one of these, compared case-insensitively, can host an
    /// opening.
    /// </summary>
    private static readonly HashSet<string> HostKinds = new(StringComparer.OrdinalIgnoreCase) { "wall", "partition" };

    /// <summary>
    /// Shared static registry keyed by kind, case-insensitive; it starts empty and is filled only
    /// by Register.
    /// </summary>
    private static readonly Dictionary<string, Model3DKindSpec> Specs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>登记构件规格，供洞口绑定判定与重同步使用。</summary>
    public static void Register(IEnumerable<Model3DKindSpec>? specs)
    {
        // A null list is ignored, a spec with a blank kind is skipped, and a later spec with the
        // same kind replaces the earlier one.
        if (specs == null) return;
        foreach (var spec in specs)
            if (spec != null && !string.IsNullOrWhiteSpace(spec.Kind)) Specs[spec.Kind] = spec;
    }

    /// <summary>该 kind 是否登记为需要在宿主墙上开洞的构件。</summary>
    public static bool IsOpeningBinder(string? kind)
        => kind != null && Specs.TryGetValue(kind, out var spec) && spec.BindsHostOpening;

    /// <summary>
    /// 把一樘门窗绑定到它的宿主墙：求宿主、开洞、把洞口写进宿主 XData。
    /// <para>
    /// 会改宿主墙的几何（减一个洞口刀具）和宿主 XData；门窗的 XData 里回写宿主句柄。
    /// 逐条返回无法开洞的原因。
    /// </para>
    /// </summary>
    public static List<string> Bind(Transaction transaction, Database database, BlockTableRecord space,
        ObjectId doorId, Model3DComponent door, Model3DKindSpec spec, string? doorAppId = null)
    {
        var warnings = new List<string>();
        // Missing arguments, kinds that do not bind openings and non-positive sizes all return an
        // empty list, so these cases give no warning at all.
        if (transaction == null || space == null || door == null || spec == null) return warnings;
        if (!spec.BindsHostOpening) return warnings;
        if (door.Width <= 0 || door.Height <= 0) return warnings;
        Trace($"  Bind 找宿主 {door.Kind}/{door.Code}");

        // A null host produces one of two messages depending on whether the door names a host
        // code, because FindHost skips the geometric search once a host code is given.
        var host = FindHost(transaction, space, doorId, door);
        if (host == null)
        {
            warnings.Add(string.IsNullOrWhiteSpace(door.HostCode)
                ? $"{door.Kind} {door.Code}：没找到可扣洞的墙（3 米内没有轴线穿过的 wall/partition）——洞口未扣"
                : $"{door.Kind} {door.Code}：宿主墙「{door.HostCode}」不存在 —— 洞口未扣");
            return warnings;
        }

        // 洞口中线离墙起点的沿轴距离、离墙底的高度
        var rx = door.OriginX - host.StartX;
        var ry = door.OriginY - host.StartY;
        var along = rx * host.DirX + ry * host.DirY;
        var offset = along - door.Width / 2d;     // 洞口左缘沿轴距离
        // A missing base elevation counts as 0, so sill is measured up from the wall's start Z; a
        // door at 0 on a wall starting at Z 0 has sill 0.
        var sill = (door.BaseElevation ?? 0) - host.StartZ;
        // The opening must lie within 0..AxisLength, with a 1e-6 tolerance; in the example
        // 1050..1950 fits a 6000 wall, while a 900 door centered at 300 would start at -150 and be
        // rejected.
        if (offset < -1e-6 || offset + door.Width > host.AxisLength + 1e-6)
        {
            warnings.Add($"{door.Kind} {door.Code}：洞口超出墙「{host.Record.Code}」范围" +
                         $"（墙长 {host.AxisLength:0.###}，洞口 {offset:0.###}..{offset + door.Width:0.###}）——未扣");
            return warnings;
        }
        if (sill < -1e-6)
        {
            warnings.Add($"{door.Kind} {door.Code}：洞口低于墙底 —— 未扣");
            return warnings;
        }

        // 洞口登记进宿主 XData（openings 数组）。Upsert 而非盲追加：
        // 同一樘门再绑定会带着同一个 owner 再来一遍，不能堆成两个洞
        var owner = OwnerKey(doorId);
        // Sill and offset are rounded to 6 decimals so that SameOpening's 1e-6 comparison matches
        // when the same placement is bound again.
        var opening = new JsonObject
        {
            ["owner"] = owner,
            ["code"] = door.Code ?? string.Empty,
            ["width"] = door.Width,
            ["height"] = door.Height,
            ["sill_elevation"] = Math.Round(sill, 6),
            ["offset"] = Math.Round(offset, 6),
        };
        // False means this exact opening is already recorded, so the wall is neither cut again nor
        // rewritten and no warning is added. A changed opening for the same owner replaces only
        // the data entry; the old hole in the solid is plugged by RestoreOwned, which Resync runs
        // before Bind.
        if (!UpsertOpening(host.Json, opening, owner)) return warnings;

        Trace($"  Bind 命中宿主 {host.Record.Code}，开洞 offset={offset:0.###} sill={sill:0.###}");
        Entity? hostEntity;
        // If opening the host for write throws, the method returns before cutting and before
        // writing XData.
        try { hostEntity = transaction.GetObject(host.Id, OpenMode.ForWrite) as Entity; }
        catch (Exception ex)
        { warnings.Add($"{door.Kind} {door.Code}：打开宿主墙失败（{ex.Message}）——洞口未扣"); return warnings; }

        // Cut failures only add warnings, and the XData below is still written, so quantities are
        // deducted from the recorded opening even when the solid keeps no hole. A host that is not
        // a Solid3d gets the record but no cut.
        CutSolid(hostEntity, host, door, along, sill, warnings);
        try
        {
            // The tag is rebuilt from the host's existing identity fields, with the payload
            // replaced by the edited JSON that now holds the new openings entry.
            var record = new Model3DTag
            {
                GlobalId = host.Record.GlobalId,
                Kind = host.Record.Kind,
                Code = host.Record.Code,
                TypeId = host.Record.TypeId,
                PayloadJson = host.Json.ToJsonString()
            };
            Model3DXData.Rewrite(hostEntity, host.AppId, record);
        }
        catch (Exception ex)
        {
            warnings.Add($"{door.Kind} {door.Code}：洞口已开，但写回墙数据失败（{ex.Message}）——量不会扣减");
        }

        // 宿主句柄回写到门窗 XData：之后重同步就能直达宿主墙、不必重新几何搜索
        var hostHandle = host.Id.Handle.ToString();
        // The door is rewritten only when an app id is supplied and the stored handle differs,
        // compared case-insensitively, so a repeat bind leaves the door untouched.
        if (!string.IsNullOrWhiteSpace(doorAppId) && !string.Equals(door.HostHandle, hostHandle, StringComparison.OrdinalIgnoreCase))
        {
            // The in-memory component keeps the new handle even if the write below fails.
            door.HostHandle = hostHandle;
            try
            {
                if (transaction.GetObject(doorId, OpenMode.ForWrite, false) is Entity doorEntity)
                    Model3DXData.Rewrite(doorEntity, doorAppId, spec.Kind, door.Code, Model3DJson.ToJson(door));
            }
            catch (Exception ex) { warnings.Add("回写门窗宿主句柄失败：" + ex.Message); }
        }
        return warnings;
    }

    /// <summary>
    /// 真实开洞：建一个沿墙厚方向两侧各伸出 1 的立向长方体（洞口宽 × 墙厚 + 2 × 洞口高），
    /// 把它放到“沿轴距离洞口中线、墙底往上洞口底高度”的位置，然后从宿主体里减掉。
    /// <para>
    /// 刀具先按局部位姿（宽沿 X、厚沿 Y、高沿 Z）构形，再按墙轴线方向旋转并平移到位。
    /// </para>
    /// </summary>
    private static void CutSolid(Entity hostEntity, Host host, Model3DComponent door, double along, double sill,
        List<string> warnings)
    {
        // Non-solid hosts are left uncut, without a warning.
        if (hostEntity is not Solid3d wall) return;
        // The cutter's base point is the opening center on the wall axis, raised by the sill; e.g.
        // along 1500 on a wall starting at (0,0,0) with direction (1,0) gives (1500,0,sill).
        var origin = new Point3d(host.StartX + host.DirX * along, host.StartY + host.DirY * along, host.StartZ + sill);
        // Angle of the wall axis from world X; a wall running along +Y gives π/2.
        var angle = Math.Atan2(host.DirY, host.DirX);

        // The profile is centered on the local origin in X, spanning -Width/2..Width/2, and
        // reaches 1 unit past each wall face in Y so the subtraction passes through both faces; a
        // 200 thick wall gives a cutter 202 deep, from -101 to 101.
        var region = Model3DSolidFactory.RectRegion(-door.Width / 2d, -host.Depth / 2d - 1d, door.Width, host.Depth + 2d);
        var cutter = Model3DSolidFactory.Extrude(region, door.Height, 0d);
        if (cutter == null) { warnings.Add("洞口刀具生成失败（几何未开洞，量按解析式扣）"); return; }

        try
        {
            Trace("  CutSolid 开始布尔减");
            // Matrices compose right to left: the cutter is first rotated about the origin so its
            // width runs along the wall, then moved to the base point. The reverse order would
            // swing the moved cutter around the world origin.
            cutter.TransformBy(
                Matrix3d.Displacement(origin - Point3d.Origin) *
                Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));

            wall.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
            Trace("  CutSolid 布尔减完成");
        }
        catch (Exception ex)
        {
            // The message says the quantity is still deducted because Bind writes the opening
            // record whatever the cut result.
            warnings.Add("洞口开洞失败（量已按解析式扣减）：" + ex.Message);
        }
        finally
        {
            // The cutter is never added to the database, so it is disposed here whether or not the
            // subtraction succeeded.
            try { cutter.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// 把洞口写进宿主的 openings：同一扇门先删掉旧的，再写新的。
    /// 与已有洞口几何完全相同时不写，返回 false。
    /// </summary>
    private static bool UpsertOpening(JsonObject json, JsonObject opening, string owner)
    {
        // A host with no openings array, or with a non-array value there, gets a fresh array
        // attached to its JSON.
        if (json["openings"] is not JsonArray arr)
        {
            arr = new JsonArray();
            json["openings"] = arr;
        }
        else
        {
            // Walking backwards keeps indices valid while entries are removed; non-object entries
            // are dropped along the way.
            for (var i = arr.Count - 1; i >= 0; i--)
            {
                var existing = arr[i] as JsonObject;
                if (existing == null) { arr.RemoveAt(i); continue; }
                var existingOwner = existing["owner"]?.GetValue<string>() ?? string.Empty;
                // An empty owner never matches here, so ownerless openings are compared only by
                // geometry. Same owner with identical geometry means nothing changed and returns
                // false; with different geometry the old entry is removed and the new one appended
                // below.
                if (owner.Length > 0 && string.Equals(existingOwner, owner, StringComparison.OrdinalIgnoreCase))
                {
                    // 同一扇门：先删旧的，再写新的
                    if (SameOpening(existing, opening)) return false;
                    arr.RemoveAt(i);
                }
                else if (SameOpening(existing, opening))
                {
                    // owner 缺失 / 不一致，但几何完全重复：再记一个洞会重复扣减洞体积。
                    return false;
                }
            }
        }

        // The new opening is appended at the end, so a replacement changes the order of entries.
        arr.Add(opening);
        return true;
    }

    /// <summary>门窗 ObjectId → 洞口登记的持有者键（ObjectId 空时为空串）</summary>
    private static string OwnerKey(ObjectId id)
        => id.IsNull ? string.Empty : id.Handle.ToString();

    /// <summary>句柄字符串 → 数据库内 ObjectId（不存在 / 解析失败返回 Null）</summary>
    private static ObjectId Resolve(Database? database, string? hexHandle)
    {
        // A blank handle or a missing database returns Null. The handle string is parsed as
        // hexadecimal, matching Handle.ToString, and any parse exception also yields Null.
        if (database == null || string.IsNullOrWhiteSpace(hexHandle)) return ObjectId.Null;
        try
        {
            return database.TryGetObjectId(new Handle(Convert.ToInt64(hexHandle, 16)), out var id)
                ? id : ObjectId.Null;
        }
        catch { return ObjectId.Null; }
    }

    /// <summary>判断洞口中线是否落在墙的轴线段上（横向 ≤ 墙厚/2 + 门窗长/2）</summary>
    private static bool Contains(Host host, Model3DComponent door)
    {
        // Uses the same axis projection as FindHost. Along must fall within the axis, and the
        // perpendicular distance must be within half the wall thickness plus half the door length;
        // e.g. thickness 200 and door length 100 allow up to 150 from the axis.
        var rx = door.OriginX - host.StartX;
        var ry = door.OriginY - host.StartY;
        var along = rx * host.DirX + ry * host.DirY;
        var across = Math.Abs(-rx * host.DirY + ry * host.DirX);
        return along >= 0 && along <= host.AxisLength && across <= host.Depth / 2d + door.Length / 2d;
    }

    /// <summary>开洞过程日志，写到本地应用数据目录，便于定位洞没开的原因</summary>
    internal static void Trace(string step)
    {
        // Each call appends one timestamped line to a log under the local application data folder,
        // creating the folder if needed; any I/O failure is swallowed.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "opening_binder.log"),
                DateTime.Now.ToString("HH:mm:ss.fff") + "  " + step + Environment.NewLine);
        }
        catch { /* 日志不能影响生产 */ }
    }

    /// <summary>
    /// Two openings are equal when width, height, sill_elevation and offset all exist and each
    /// differs by at most 1e-6; a missing key reads as NaN and makes them unequal.
    /// </summary>
    private static bool SameOpening(JsonObject a, JsonObject b)
    {
        // 不比 code：门窗改代码时 Code 会变，洞口本身没变；
        // 若仍要求 code 一致，旧洞就成了孤儿。
        foreach (var key in new[] { "width", "height", "sill_elevation", "offset" })
        {
            var va = a[key]?.GetValue<double>() ?? double.NaN;
            var vb = b[key]?.GetValue<double>() ?? double.NaN;
            if (double.IsNaN(va) || double.IsNaN(vb) || Math.Abs(va - vb) > 1e-6) return false;
        }
        return true;
    }

    /// <summary>
    /// 在当前空间里找门窗所在的宿主墙：有 <c>host_handle</c> 先直达（不必几何搜索）；
    /// 否则按宿主代码匹配，再否则按 wall/partition 中心线的横向距离找最近的。
    /// </summary>
    private static Host? FindHost(Transaction transaction, BlockTableRecord space, ObjectId doorId, Model3DComponent door)
    {
        // 1) 句柄直达
        if (!string.IsNullOrWhiteSpace(door.HostHandle))
        {
            // The stored handle is used only if it resolves to an entity that ReadHost accepts and
            // whose axis contains the door; otherwise the search falls through to the scan.
            var id = Resolve(space.Database, door.HostHandle);
            if (!id.IsNull && !id.IsErased && transaction.GetObject(id, OpenMode.ForRead, false) is Entity e)
            {
                var direct = ReadHost(e);
                if (direct != null)
                {
                    direct.Id = id;
                    if (Contains(direct, door)) return direct;   // 句柄对了且真的套在墙上才用
                }
            }
        }

        // 2) 按代码匹配 / 几何搜索
        Host? best = null;
        // Tracks the smallest perpendicular distance seen so far; the nearest qualifying wall
        // wins.
        var bestAcross = double.MaxValue;
        foreach (ObjectId id in space)
        {
            // The door itself and erased entities are skipped; entities that fail to open or carry
            // no XData are ignored.
            if (id == doorId || id.IsErased) continue;
            Entity? entity;
            try { entity = transaction.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
            if (entity == null || entity.XData == null) continue;
            var host = ReadHost(entity); if (host == null) continue;

            // With a host code, the first host whose code matches case-insensitively is returned
            // at once, with no geometric check, and other hosts are skipped. An unmatched code
            // therefore yields null even if a wall passes through the door.
            if (!string.IsNullOrWhiteSpace(door.HostCode))
            {
                if (!string.Equals(host.Record.Code, door.HostCode, StringComparison.OrdinalIgnoreCase))
                    continue;
                host.Id = id; return host;
            }

            // E.g. a wall from (0,0) to (6000,0) with thickness 200 and a door at (1500,50) with
            // length 100 give along 1500, across 50 and a limit of 150, so the wall qualifies at
            // distance 50.
            var rx = door.OriginX - host.StartX;
            var ry = door.OriginY - host.StartY;
            var along = rx * host.DirX + ry * host.DirY;
            var across = Math.Abs(-rx * host.DirY + ry * host.DirX);
            if (along < 0 || along > host.AxisLength) continue;                  // 洞中线不在墙长度范围内
            if (across > host.Depth / 2d + door.Length / 2d) continue;           // 不在墙的横截面内
            // Strict less-than keeps the first wall found when two are equally close.
            if (across < bestAcross) { bestAcross = across; host.Id = id; best = host; }
        }
        return best;
    }

    /// <summary>从一个实体的 CADQTO XData 里读出墙的轴线与厚度（只读 wall/partition）</summary>
    private static Host? ReadHost(Entity entity)
    {
        // Only the first app id with a record is examined; a non-host kind or a bad payload
        // returns null rather than trying later app ids.
        foreach (var appId in HostAppIds)
        {
            if (!Model3DXData.TryRead(entity, appId, out var record)) continue;
            if (record.Kind == null || !HostKinds.Contains(record.Kind)) return null;
            JsonObject? json;
            // Payload text that is not valid JSON, or is not an object, means the entity is not
            // treated as a host.
            try { json = JsonNode.Parse(record.Payload) as JsonObject; }
            catch { return null; }
            if (json == null) return null;
            var start = ReadPoint(json, "start_point");
            var end = ReadPoint(json, "end_point");
            if (start == null || end == null) return null;
            var dx = end[0] - start[0];
            var dy = end[1] - start[1];
            // The axis is measured in plan only, so the end point's Z is ignored; an axis shorter
            // than 1e-9 is rejected to avoid dividing by zero.
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-9) return null;
            var thickness = ReadNumber(json, "thickness");
            // Thickness falls back to width; if neither is positive, the wall cannot host
            // openings.
            if (thickness <= 0) thickness = ReadNumber(json, "width");
            if (thickness <= 0) return null;
            // StartZ comes from the start point's third coordinate when present, otherwise from
            // base_elevation, which reads as 0 when missing. Dir is the unit axis vector; e.g. an
            // axis of (3000,4000) with length 5000 gives (0.6,0.8).
            return new Host
            {
                Entity = entity,
                AppId = appId,
                Record = record,
                Json = json,
                StartX = start[0],
                StartY = start[1],
                StartZ = start.Length > 2 ? start[2] : ReadNumber(json, "base_elevation"),
                DirX = dx / length,
                DirY = dy / length,
                AxisLength = length,
                Depth = thickness
            };
        }
        return null;
    }

    private static double[]? ReadPoint(JsonObject json, string name)
    {
        // A point needs at least two entries, and every entry must be a number; any null or
        // non-numeric entry rejects the whole point.
        if (json[name] is not JsonArray arr || arr.Count < 2) return null;
        var p = new double[arr.Count];
        for (var i = 0; i < arr.Count; i++)
        {
            if (arr[i] == null || !arr[i]!.AsValue().TryGetValue<double>(out var v)) return null;
            p[i] = v;
        }
        return p;
    }

    private static double ReadNumber(JsonObject json, string name)
    {
        // Missing keys and non-numeric values read as 0, which callers treat as absent because
        // they test for positive values.
        if (json[name] is not { } node) return 0;
        return node.AsValue().TryGetValue<double>(out var v) ? v : 0;
    }

    /// <summary>
    /// 重同步**单樘**门窗：按实体上的 XData 读出构件（可选按实体几何重取放置），
    /// 先补平它名下的旧洞，再重新绑定到宿主墙开洞。
    /// </summary>
    /// <param name="lockDocument">
    /// 是否由本方法给文档加锁。默认 true 供单体调用；调用方已持有文档锁时传 false。
    /// </param>
    public static List<string> Resync(Document? doc, ObjectId doorId, bool deriveFromGeometry = true,
        bool lockDocument = true)
    {
        var warnings = new List<string>();
        // A null document or door id returns no warnings.
        if (doc == null || doorId.IsNull) return warnings;
        // When lockDocument is false, the using declaration holds null and disposes nothing, so
        // the caller must already hold the lock.
        using var docLock = lockDocument ? doc.LockDocument() : null;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        // The door is opened for write because its XData may be rewritten below. An erased or
        // non-entity id ends the call, and the transaction is disposed without a commit.
        if (tr.GetObject(doorId, OpenMode.ForWrite, false) is not Entity doorEntity || doorEntity.IsErased) return warnings;
        if (!TryReadComponent(doorEntity, out var resyncAppId, out var resyncKind, out var resyncCode, out var door)) return warnings;
        // The kind must be registered with BindsHostOpening; otherwise nothing changes.
        if (!IsOpeningBinder(resyncKind) || !Specs.TryGetValue(resyncKind!, out var spec)) return warnings;
        Trace($"Resync 开始 {resyncCode}({resyncKind}) 句柄={OwnerKey(doorId)}");

        // 放置取自用户可以直接操作的几何图元。
        if (deriveFromGeometry && doorEntity is Solid3d solid)
        {
            // Placement comes from the solid's bounding box: the plan center gives the origin and
            // the minimum Z gives the base elevation. E.g. extents (1000,0,0)-(2000,200,2100) give
            // origin (1500,100) and base 0. Non-solid doors keep their stored placement.
            var ext = solid.GeometricExtents;
            door.OriginX = (ext.MinPoint.X + ext.MaxPoint.X) / 2d;
            door.OriginY = (ext.MinPoint.Y + ext.MaxPoint.Y) / 2d;
            door.BaseElevation = ext.MinPoint.Z;
            Model3DXData.Rewrite(doorEntity, resyncAppId, resyncKind ?? string.Empty, resyncCode, Model3DJson.ToJson(door));
        }
        // RestoreOwned must run before Bind. It uses the host handle still stored on the door to
        // plug the old hole; Bind then cuts at the new placement and may replace the handle.
        var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
        RestoreOwned(tr, space, doorId, door.HostHandle, warnings);
        warnings.AddRange(Bind(tr, doc.Database, space, doorId, door, spec, resyncAppId));
        // One commit covers the door rewrite, the plug and the new cut; an exception before this
        // line discards all of them when the transaction is disposed.
        tr.Commit();
        Trace($"Resync 完成 {resyncCode}({resyncKind})");
        return warnings;
    }

    /// <summary>
    /// 重同步**全部**门窗：先在所有宿主上补平 owner 已不在图里的孤儿洞，
    /// 再逐樘重同步门窗。扫描期间暂停洞口监听（Model3DOpeningWatcher.Suspend）。
    /// </summary>
    public static List<string> ResyncAll(Document? doc, bool lockDocument = true)
    {
        var warnings = new List<string>();
        if (doc == null) return warnings;
        Trace("ResyncAll 开始");
        var doorIds = new List<ObjectId>();
        var hostIds = new List<ObjectId>();
        // Holds the handles of every non-erased entity in the current space, not only doors; an
        // opening owner missing from this set is treated as deleted.
        var liveOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the scan and the orphan purge run while the watcher is suspended; the per-door
        // resyncs below run after the suspension is disposed.
        using (Model3DOpeningWatcher.Suspend())
        {
        using var docLock = lockDocument ? doc.LockDocument() : null;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead))
        {
            if (id.IsErased) continue;
            liveOwners.Add(id.Handle.ToString());   // 活图元句柄集合，供孤儿判定
            if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity entity || entity.XData == null) continue;
            if (!TryReadKind(entity, out var kind)) continue;
            // Doors are recognized through the registry, so kinds must be registered first; other
            // entities are kept as hosts only if their kind is wall or partition.
            if (IsOpeningBinder(kind)) doorIds.Add(id);
            else if (HostKinds.Contains(kind!)) hostIds.Add(id);   // 宿主墙
        }
        // 门窗删除后，宿主上的洞也要补平。
        foreach (var hostId in hostIds)
        {
            if (tr.GetObject(hostId, OpenMode.ForRead, false) is not Entity e) continue;
            var host = ReadHost(e); if (host == null) continue;
            host.Id = hostId;
            // Orphans are purged and committed before any door resync, so each later Resync sees
            // walls whose deleted doors' holes are already filled.
            PurgeOrphans(tr, host, liveOwners, warnings);
        }
        tr.Commit();
        }

        Trace($"ResyncAll 扫描完成：门窗 {doorIds.Count}、宿主 {hostIds.Count}");
        foreach (var id in doorIds)
        {
            // Each door runs in its own transaction and lock; an exception from one door becomes a
            // warning and the loop continues.
            try { warnings.AddRange(Resync(doc, id, lockDocument: lockDocument)); }
            catch (System.Exception ex) { warnings.Add("重同步失败：" + ex.Message); }
        }
        Trace("ResyncAll 完成");
        return warnings;
    }

    /// <summary>
    /// 把 doorId 名下的洞补平并从宿主 openings 里删掉：旧 host_handle 能解析时只看旧宿主，
    /// 否则扫当前空间里的所有宿主。没有 owner 的洞口视作本门的洞。
    /// </summary>
    private static void RestoreOwned(Transaction tr, BlockTableRecord space, ObjectId doorId, string? hostHandle, List<string> warnings)
    {
        // Without a door handle there is no owner to match, so nothing is restored.
        var owner = OwnerKey(doorId);
        if (owner.Length == 0) return;

        // 候选宿主：旧句柄优先，其次扫空间。
        var hostIds = new List<ObjectId>();
        // A resolvable old host handle limits the search to that entity. Otherwise every other
        // non-erased entity in the space is a candidate, and ReadHost filters out non-hosts.
        var direct = Resolve(space.Database, hostHandle);
        if (!direct.IsNull) hostIds.Add(direct);
        else foreach (ObjectId id in space) if (id != doorId && !id.IsErased) hostIds.Add(id);

        foreach (var hostId in hostIds)
        {
            if (hostId == doorId || hostId.IsErased) continue;
            if (tr.GetObject(hostId, OpenMode.ForRead, false) is not Entity hostEntity || hostEntity.XData == null) continue;
            var host = ReadHost(hostEntity); if (host == null) continue;
            host.Id = hostId;
            if (host.Json["openings"] is not JsonArray openings || openings.Count == 0) continue;

            var dirty = false;
            for (var i = openings.Count - 1; i >= 0; i--)
            {
                if (openings[i] is not JsonObject opening) continue;
                // An opening without an owner is treated as belonging to this door, so it is
                // plugged and removed too.
                var openingOwner = opening["owner"]?.GetValue<string>() ?? owner;
                if (!string.Equals(openingOwner, owner, StringComparison.OrdinalIgnoreCase)) continue;
                // The host is plugged only if it is a Solid3d, but the entry is removed either
                // way; e.g. a wall holding openings for this door and another door keeps only the
                // other one.
                if (tr.GetObject(hostId, OpenMode.ForWrite, false) is Solid3d host3d) Plug(host3d, host, opening, warnings);
                openings.RemoveAt(i);
                dirty = true;
            }
            // The host XData is rewritten once per host, after all matching entries are removed.
            if (dirty) RewriteHost(tr, host, warnings);
        }
    }

    /// <summary>把墙 openings 里 owner 已不在图里的洞补平（boolean union 回去）。</summary>
    private static void PurgeOrphans(Transaction tr, Host host, HashSet<string> live, List<string> warnings)
    {
        if (host.Json["openings"] is not JsonArray openings || openings.Count == 0) return;
        var dirty = false;
        for (var i = openings.Count - 1; i >= 0; i--)
        {
            // Non-object entries are discarded as part of the cleanup.
            if (openings[i] is not JsonObject opening) { openings.RemoveAt(i); dirty = true; continue; }
            var owner = opening["owner"]?.GetValue<string>() ?? string.Empty;
            // Ownerless openings are kept here, unlike in RestoreOwned, because no deleted door
            // can be identified for them.
            if (owner.Length == 0 || live.Contains(owner)) continue;
            if (tr.GetObject(host.Id, OpenMode.ForWrite, false) is Solid3d hostWall) Plug(hostWall, host, opening, warnings);
            openings.RemoveAt(i);
            dirty = true;
            warnings.Add($"墙 {host.Record.Code}：门窗 {owner} 已不存在，洞口已补平");
        }
        if (dirty) RewriteHost(tr, host, warnings);
    }

    /// <summary>开洞的逆操作：union 一个尺寸相同的实心盒。</summary>
    private static void Plug(Solid3d wall, Host host, JsonObject opening, List<string> warnings)
    {
        if (wall == null) return;
        // Stored values are read back as numbers. A missing width or height reads as 0, and the
        // plug is then skipped without a warning, while the caller still removes the entry.
        var width = ReadNumber(opening, "width");
        var height = ReadNumber(opening, "height");
        var offset = ReadNumber(opening, "offset");
        var sill = ReadNumber(opening, "sill_elevation");
        if (width <= 0 || height <= 0) return;
        Trace($"  Plug 补洞 offset={offset:0.###} w={width:0.###} h={height:0.###}");
        // The plug spans offset..offset+width along the axis, the same span the cutter covered
        // around its center. It takes only the wall's own thickness, so the union fills the hole
        // without thickening the wall.
        var region = Model3DSolidFactory.RectRegion(offset, -host.Depth / 2d, width, host.Depth);
        var plug = Model3DSolidFactory.Extrude(region, height, 0d);
        if (plug == null) return;
        var angle = Math.Atan2(host.DirY, host.DirX);
        // Unlike the cutter, the plug is built relative to the wall start and then rotated and
        // moved there, so offset carries the position along the axis.
        var origin = new Point3d(host.StartX, host.StartY, host.StartZ + sill);
        try
        {
            plug.TransformBy(Matrix3d.Displacement(origin - Point3d.Origin) *
                             Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));
            // If the union fails, the caller has already cleared the data, which the warning
            // reports.
            wall.BooleanOperation(BooleanOperationType.BoolUnite, plug);
            Trace("  Plug 补洞完成");
        }
        catch (Exception ex) { warnings.Add("补洞失败（数据已清，实体上可能留下旧洞）：" + ex.Message); }
        finally { try { plug.Dispose(); } catch { } }
    }

    private static void RewriteHost(Transaction tr, Host host, List<string> warnings)
    {
        try
        {
            // The host is reopened for write within the transaction; if it is not an entity,
            // nothing is written and no warning is added.
            if (tr.GetObject(host.Id, OpenMode.ForWrite, false) is not Entity entity) return;
            var record = new Model3DTag
            {
                GlobalId = host.Record.GlobalId,
                Kind = host.Record.Kind,
                Code = host.Record.Code,
                TypeId = host.Record.TypeId,
                PayloadJson = host.Json.ToJsonString()
            };
            Model3DXData.Rewrite(entity, host.AppId, record);
        }
        catch (Exception ex)
        {
            warnings.Add("写回墙数据失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 清掉当前空间所有宿主墙上 owner 已不在图里的洞。
    /// </summary>
    public static List<string> PurgeOrphansAll(Document? doc)
    {
        var warnings = new List<string>();
        if (doc == null) return warnings;
        // This always takes the document lock, and it neither suspends the watcher nor resyncs
        // doors; it is the purge phase of ResyncAll on its own.
        using var docLock = doc.LockDocument();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hostIds = new List<ObjectId>();
        foreach (ObjectId id in space)
        {
            if (id.IsErased) continue;
            // Every non-erased handle in the current space counts as a live owner.
            live.Add(id.Handle.ToString());
            if (tr.GetObject(id, OpenMode.ForRead, false) is Entity entity && entity.XData != null &&
                TryReadKind(entity, out var kind) && HostKinds.Contains(kind!))
                hostIds.Add(id);
        }
        foreach (var hostId in hostIds)
        {
            if (tr.GetObject(hostId, OpenMode.ForRead, false) is not Entity entity) continue;
            var host = ReadHost(entity); if (host == null) continue;
            host.Id = hostId;
            PurgeOrphans(tr, host, live, warnings);
        }
        // All plugs and XData rewrites are committed together.
        tr.Commit();
        return warnings;
    }

    private static bool TryReadComponent(Entity entity, out string appId, out string? kind, out string? code,
        out Model3DComponent component)
    {
        // The out values are set before the loop, so every false return leaves them null.
        component = null!;
        appId = null!;
        kind = null;
        code = null;
        foreach (var candidate in HostAppIds)
        {
            // The first app id with a record decides: if its payload does not parse into a
            // component, the method returns false without trying the remaining ids.
            if (!Model3DXData.TryRead(entity, candidate, out var record)) continue;
            var parsed = Model3DJson.FromJson(record.Payload);
            if (parsed == null) return false;
            appId = candidate;
            kind = record.Kind;
            code = record.Code;
            component = parsed;
            // A component whose JSON lacks a kind takes the kind from the XData record.
            if (string.IsNullOrWhiteSpace(component.Kind)) component.Kind = record.Kind;
            return true;
        }
        return false;
    }

    internal static bool TryReadKind(Entity entity, out string? kind)
    {
        kind = null;
        foreach (var appId in HostAppIds)
        {
            if (!Model3DXData.TryRead(entity, appId, out var record)) continue;
            // Returns true as soon as a record exists, even if its kind is null; callers then
            // filter by kind.
            kind = record.Kind;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Working view of a host wall read from XData: the plan start point and start Z, the unit axis
    /// direction, the axis length and the thickness (Depth), plus the parsed JSON that later
    /// rewrites modify in place.
    /// </summary>
    private sealed class Host
    {
        /// <summary>
        /// ReadHost does not set Id; every caller assigns it after reading, and Bind and
        /// RewriteHost open the host through it.
        /// </summary>
        public ObjectId Id;
        public Entity Entity = null!;
        public string AppId = null!;
        public Model3DXDataRecord Record = null!;
        public JsonObject Json = null!;
        public double StartX, StartY, StartZ;
        public double DirX, DirY, AxisLength, Depth;
    }
}
