/*
 * Scans the block references in the current space and reads each one into a hit: its readable
 * block name, visibility state, attribute map and bounding-box size, matched against
 * MepBlockMapRules for kind, unit, item code and spec. Collect and Tag both walk the space and
 * call Read on each reference. Collect only reads, inside a transaction it aborts. Tag locks the
 * document, skips blocks that are unmatched or already marked, numbers the rest per rule and links
 * each to the nearest pipe-like component. It then writes component XData and a count quantity
 * tag, and commits once. Summarize folds Collect's hits into report rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace CadQuantityTakeoffToolbox.Features.Mep;

//////////////////////////////////////////////////////////////////////
// 图块识别层。
//
//   1. 扫当前空间里的图块引用（BlockReference），按 MepBlockMapRules 配置表匹配；
//   2. 取动态块【有效名称】（匿名块 *U 不能当名称用，必须走 DynamicBlockTableRecord）；
//   3. 从动态块属性集合读可见性态名称；
//   4. 识别到的图块写成 Model3DJson 构件 + QuantityTag（按个计数），
//      并按最近管道依附解析规格。
//////////////////////////////////////////////////////////////////////

public static class MepBlockScan
{
/// <summary>
/// Returns one hit per readable block reference, matched or not, and an empty list for a null
/// document. A failure on one entity is added to errors when that list is given and never stops the
/// scan.
/// </summary>
public static List<MepBlockHit> Collect(Document doc, List<string>? errors = null)
    {
        var list = new List<MepBlockHit>();
        if (doc == null)
        {
            return list;
        }

        // Only read opens happen here, so the transaction is aborted at the end instead of
        // committed.
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            if (id.IsErased)
            {
                continue;
            }

            BlockReference? reference;
            try
            {
                // Entities that are not block references cast to null and are skipped below. An
                // exception while opening is recorded with the entity's handle.
                reference = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            }
            catch (Exception ex)
            {
                errors?.Add($"handle {id.Handle}: {ex.Message}");
                continue;
            }

            if (reference == null)
            {
                continue;
            }

            try
            {
                list.Add(Read(tr, reference));
            }
            catch (Exception ex)
            {
                errors?.Add($"handle {reference.Handle}: {ex.GetType().Name} {ex.Message}");
            }
        }

        tr.Abort();
        return list;
    }

    /// <summary>
    /// Uses the caller's transaction. Name, visibility and extents failures are absorbed inside,
    /// but an exception while opening an attribute reaches the caller's per-entity handler.
    /// </summary>
    private static MepBlockHit Read(Transaction tr, BlockReference reference)
    {
        var hit = new MepBlockHit
        {
            Id = reference.ObjectId,
            Handle = reference.Handle.ToString(),
            Layer = reference.Layer ?? string.Empty,
            BlockName = EffectiveName(tr, reference),
            Visibility = VisibilityState(tr, reference),
            Tagged = Model3DXData.IsTagged(reference, "CADQTO_MEP")
        };

        foreach (ObjectId attId in reference.AttributeCollection)
        {
            if (attId.IsErased)
            {
                continue;
            }

            if (tr.GetObject(attId, OpenMode.ForRead) is AttributeReference att && !string.IsNullOrWhiteSpace(att.Tag))
            {
                // Tags are trimmed before use as keys, so if two attributes share a trimmed tag,
                // the later one in the collection overwrites the earlier.
                hit.Attributes[att.Tag.Trim()] = att.TextString ?? string.Empty;
            }
        }

        try
        {
            var extents = reference.GeometricExtents;
            // Width is the X span, Length the Y span and Height the Z span of the extents. Extents
            // (0,0,0)-(200,80,0) give 200, 80 and 0.
            hit.Width = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
            hit.Length = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
            hit.Height = Math.Abs(extents.MaxPoint.Z - extents.MinPoint.Z);
        }
        catch
        {
            // When extents cannot be computed, all three sizes fall back to zero rather than
            // failing the hit.
            hit.Width = hit.Length = hit.Height = 0;
        }

        // With no matching rule, the rule fields are left unset, and Tag treats a null RuleId as
        // unrecognised.
        var rule = MepBlockMapRules.Match(hit.BlockName, hit.Layer, hit.Attributes, hit.Visibility);
        if (rule != null)
        {
            hit.RuleId = rule.Id;
            hit.Kind = rule.Kind;
            hit.Unit = rule.Unit;
            hit.ItemCode = rule.ItemCode;
            hit.ItemName = rule.ItemName;
            hit.Spec = MepBlockMapRules.ExtractSpec(rule, hit.BlockName, hit.Attributes);
        }

        return hit;
    }

    /// <summary>动态块的用户可见名称。直接用 reference.Name 会拿到匿名的 *U66。</summary>
    public static string EffectiveName(Transaction tr, BlockReference reference)
    {
        try
        {
            // Anonymous references have names starting with "*". For those, and for any dynamic
            // block, the name comes from DynamicBlockTableRecord. Any exception falls back to
            // reference.Name, with null becoming empty.
            if (reference.IsDynamicBlock || (reference.Name ?? string.Empty).StartsWith("*", StringComparison.Ordinal))
            {
                if (tr.GetObject(reference.DynamicBlockTableRecord, OpenMode.ForRead) is BlockTableRecord real)
                {
                    return real.Name;
                }
            }

            return reference.Name ?? string.Empty;
        }
        catch
        {
            return reference.Name ?? string.Empty;
        }
    }

    /// <summary>
    /// 当前可见性态名称。参考:
    ///   Autodesk.AutoCAD.DatabaseServices.BlockReference.DynamicBlockReferencePropertyCollection
    ///   可见性参数名常见为"可见性";值类型为 string/double。
    /// </summary>
    public static string VisibilityState(Transaction tr, BlockReference reference)
    {
        try
        {
            // Non-dynamic blocks have no visibility parameter, so they report an empty state.
            if (!reference.IsDynamicBlock)
            {
                return string.Empty;
            }

            foreach (DynamicBlockReferenceProperty prop in reference.DynamicBlockReferencePropertyCollection)
            {
                var name = prop.PropertyName ?? string.Empty;
                // The first property whose name contains the Chinese word (ordinal match) or
                // "Visibility" in any case wins. Errors while reading are swallowed and give an
                // empty string.
                if (name.IndexOf("可见性", StringComparison.Ordinal) >= 0
                    || name.IndexOf("Visibility", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Convert.ToString(prop.Value) ?? string.Empty;
                }
            }
        }
        catch
        {
            // ignore
        }

        return string.Empty;
    }

    //////////////////////////////////////////////////////////////////////
    // 自动标记：识别图块落 CADQTO_MEP 成构件。
    //////////////////////////////////////////////////////////////////////

    /// <summary>
    /// 把已识别的 MEP 图块写入"构件 XData 层"，之后工程量提取/估价/工单与管线构件同链路。
    /// 计数规则：同 RuleId 的图块按图纸顺序流水号（F-001, F-002...）。
    /// 规格由 <see cref="MepBlockBinding.ResolveSpec"/> 统一解析，写入 specSource/hostDistance/hostRatio。
    /// 已带 CADQTO_MEP 的块跳过，避免重复落构件。
    /// </summary>
    public static int Tag(Document doc, bool dryRun, out List<string> messages)
    {
        // Declared outside the loop and passed by ref to ResolveSpec, so the value it holds after
        // one block is the value the next call starts from. It is also stored in each component's
        // specSource prop.
        string? specSource = null;
        messages = new List<string>();
        if (doc == null)
        {
            messages.Add("没有打开的图纸");
            return 0;
        }

        var written = 0;
        // Pipe hosts are gathered once, before the lock, from components already carrying
        // CADQTO_MEP data. Blocks tagged during this run are not added to the host list.
        var hostComponents = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP", null)
            .Select(item => item.Component).Where(MepBlockBinding.IsPipeLike).ToList();
        // The lock is needed because XData is written. The single transaction commits after the
        // loop, so a caught failure on one block does not undo writes made for earlier blocks.
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
            // Serials count per RuleId, ignoring case, in space iteration order, and restart at 1
            // on every run. Already tagged blocks use no number: three valves, the second tagged,
            // become F-001 and F-002.
            var serial = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in space)
            {
                if (id.IsErased)
                {
                    continue;
                }

                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference reference)
                {
                    continue;
                }

                MepBlockHit hit;
                try
                {
                    hit = Read(tr, reference);
                }
                catch (Exception ex)
                {
                    messages.Add($"handle {id.Handle}: {ex.Message}");
                    continue;
                }

                if (hit.RuleId == null)
                {
                    messages.Add($"{hit.BlockName}：没有匹配规则（未识别，需在规则表里加一条）");
                    continue;
                }

                if (hit.Tagged)
                {
                    messages.Add($"{hit.BlockName}：已是构件（跳过）");
                    continue;
                }

                // TryGetValue leaves n at 0 for a new rule, so the first hit gets 1. The 000
                // format pads to three digits, and 1000 prints in full.
                serial.TryGetValue(hit.RuleId, out var n);
                serial[hit.RuleId] = ++n;
                var code = $"{CodePrefix(hit.RuleId)}-{n:000}";
                // A dry run consumes serials and counts blocks exactly as a real run does, but
                // never opens anything for write.
                if (dryRun)
                {
                    messages.Add($"[dryRun] {hit.BlockName} → {hit.Kind} {code} {hit.Spec}");
                    written++;
                    continue;
                }

                try
                {
                    // Switches the reference to write mode before XData and the quantity tag are
                    // attached.
                    reference.UpgradeOpen();
                    var position = reference.Position;
                    // The host is searched from the insertion point, not the extents centre. A
                    // null host leaves HostCode empty, while distance and ratio are still
                    // formatted from the binding.
                    var binding = MepBlockBinding.FindHost(position.X, position.Y, position.Z, hostComponents, null);
                    var component = new Model3DComponent
                    {
                        Kind = hit.Kind, Code = code, Specification = hit.Spec, Unit = "millimeter",
                        Width = Math.Max(1.0, hit.Width), Length = Math.Max(1.0, hit.Length), Height = Math.Max(1.0, hit.Height),
                        Quantity = 1,
                        HostCode = binding.Host?.Code ?? string.Empty,
                        Props = new Dictionary<string, string>
                        {
                            ["source"] = "block",
                            ["block"] = hit.BlockName,
                            ["blockLayer"] = hit.Layer,
                            ["visibility"] = hit.Visibility,
                            ["rule"] = hit.RuleId,
                            ["hostDistance"] = binding.DistanceMillimeter.ToString("F1"),
                            ["hostRatio"] = binding.AlongRatio.ToString("F3")
                        }
                    };
                    // A blank resolved spec keeps the spec taken from the rule in Read.
                    var spec = MepBlockBinding.ResolveSpec(component, binding.Host, out specSource);
                    if (!string.IsNullOrWhiteSpace(spec))
                    {
                        component.Specification = spec;
                    }

                    component.Props["specSource"] = specSource;
                    Model3DXData.Attach(tr, doc.Database, reference, "CADQTO_MEP", component.Kind, component.Code,
                        Model3DJson.ToJson(component));
                    // Each block counts as exactly one unit with measure "count". The note falls
                    // back to a to-be-filled placeholder when the spec is empty.
                    QuantityTag.Attach(tr, reference, new QuantityRecord
                    {
                        Type = QuantityTag.TypeForUnit(hit.Unit), Unit = hit.Unit, Value = 1, Measure = "count",
                        Source = "block", ItemCode = hit.ItemCode, ItemName = hit.ItemName,
                        Basis = $"按图块计数（{hit.ItemName}）",
                        Note = string.IsNullOrWhiteSpace(component.Specification) ? "规格待补" : component.Specification
                    });
                    var hostSuffix = binding.Host == null ? "未依附管道（规格留空，需人工补或补画管道后重算）" : $"依附 {binding.Host.Code}（距轴线 {binding.DistanceMillimeter}mm）";
                    messages.Add($"{hit.BlockName} → {hit.ItemName} {code} {component.Specification} [{specSource}] {hostSuffix}");
                    written++;
                }
                catch (Exception ex)
                {
                    messages.Add($"{hit.BlockName}：写入失败 {ex.GetType().Name} {ex.Message}");
                }
            }

            tr.Commit();
        }

        return written;
    }

    private static string CodePrefix(string ruleId)
    {
        // Exact, case-sensitive match on three rule ids. Every other id gets "B".
        return ruleId switch
        {
            "valve" => "F",
            "water_meter" => "SB",
            "well" => "J",
            _ => "B"
        };
    }

    //////////////////////////////////////////////////////////////////////
    // 输出整形。
    //////////////////////////////////////////////////////////////////////

    public static List<Dictionary<string, object>> Summarize(IEnumerable<MepBlockHit> hits)
    {
        // A null input gives an empty list. Hits group on rule, name, layer, spec, visibility and
        // tagged flag, so one block with two specs or tag states yields two rows. Kind, item
        // fields and unit come from each group's first hit. Handles are capped at five while count
        // covers the whole group. Rows sort by rule text then block name, and unmatched hits sort
        // under their placeholder rule label.
        return (hits ?? Enumerable.Empty<MepBlockHit>())
            .GroupBy(hit => new { hit.RuleId, hit.BlockName, hit.Layer, hit.Spec, hit.Visibility, hit.Tagged })
            .Select(group => new Dictionary<string, object>
            {
                ["block"] = group.Key.BlockName,
                ["layer"] = group.Key.Layer,
                ["rule"] = group.Key.RuleId ?? "(未识别)",
                ["kind"] = group.First().Kind,
                ["itemCode"] = group.First().ItemCode,
                ["itemName"] = group.First().ItemName,
                ["unit"] = group.First().Unit,
                ["spec"] = group.Key.Spec,
                ["visibility"] = group.Key.Visibility,
                ["count"] = group.Count(),
                ["tagged"] = group.Key.Tagged,
                ["handles"] = group.Select(hit => hit.Handle).Take(5).ToList()
            })
            .OrderBy(row => Convert.ToString(row["rule"]))
            .ThenBy(row => Convert.ToString(row["block"]))
            .ToList();
    }
}
