/*
 * Totals the quantity records on every entity in the drawing's current space, one line per bill
 * code, unit and quantity kind, and tallies problems into the result's counters and notes. Scan
 * decides per entity: an attached component whose type in the type library lists bill codes is
 * evaluated through QtoEvaluator. Anything else falls back to the records QuantityTag reads from
 * the entity and is re-measured by QuantityLive. FindOrAdd keeps the two paths in separate lines
 * through an "|L"/"|Q" key suffix. The transaction is only read from, and all counters and notes
 * are settled before the lines are sorted and returned.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 工程量记录的只读汇总。工程量编辑器和工程量汇总共用这一口径，避免两张表互相打架。
    /// </summary>
    public static class QuantitySummary
    {
        /// <summary>
        /// Returns an empty result for a null document. handleFilter gets each entity's handle as a
        /// string and skips the entity when it returns false. The result's Lines and Unmapped lists
        /// share their line objects with the local index, so a line found again is accumulated in
        /// place.
        /// </summary>
        public static QuantitySummaryResult Scan(Document doc, Func<string, bool> handleFilter = null)
        {
            var result = new QuantitySummaryResult();
            if (doc == null)
            {
                return result;
            }

            var database = doc.Database;
            // Maps the key built in FindOrAdd to its line, ignoring case, so "A1|m3|Volume|Q" and
            // "a1|M3|volume|q" add into the same line.
            var index = new Dictionary<string, QuantitySummaryLine>(StringComparer.OrdinalIgnoreCase);
            // Used by the legacy path only: per KeyOf(line), the set of roles seen, later checked
            // for a "whole" record next to a "part" record in the same item.
            var measuresSeen = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // 图元 ID 的全图重复普查
            var idCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var typeLib = Model3DTypeLibrary.LoadAll(database);
            // When this drawing option is on, a component that has no typeId and no globalId is
            // counted in NoGlobalId.
            var emitId = Model3DTypeLibrary.GetOptions(database).EmitGlobalId;

            // 工程量库（编码 → 公式 → 输入参数）
            QtoCatalog.EnsureLoaded(database);
            // Loaded lazily by the first entity whose type has codes. It stays null when no entity
            // needs it, and RefMissing/AreaUndetermined are then left at their defaults.
            QtoContext ctx = null;

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // Iterates the current space (model or a layout), not necessarily model space.
                var modelSpace = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
                foreach (var id in modelSpace)
                {
                    if (id.IsErased)
                    {
                        continue;
                    }

                    Entity entity;
                    // An entity that cannot be opened is skipped silently and is not counted
                    // anywhere.
                    try
                    {
                        entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    }
                    catch
                    {
                        continue;
                    }

                    if (entity == null)
                    {
                        continue;
                    }
                    if (handleFilter != null && !handleFilter(entity.Handle.ToString()))
                    {
                        continue;
                    }

                    bool counted = false;
                    // Tagged counts only entities that pass the filter and carry quantity data;
                    // it is added on the typed path or the legacy path below.

                    // —— Q2：图元挂构件（typeId + globalId），走类型库 → 公式编辑器 ——
                    var component = ReadComponent(entity);
                    if (component != null)
                    {
                        if (!string.IsNullOrWhiteSpace(component.GlobalId))
                        {
                            // Counts each non-blank globalId case-insensitively across the whole
                            // scan. Duplicates are judged only after the loop.
                            idCounts[component.GlobalId] = idCounts.TryGetValue(component.GlobalId, out var c) ? c + 1 : 1;
                        }

                        if (!string.IsNullOrWhiteSpace(component.TypeId))
                        {
                            // An unknown typeId leaves counted false, so the entity still goes
                            // through the legacy record path below.
                            if (!typeLib.TryGetValue(component.TypeId, out var type))
                            {
                                // 图元引用的类型在库里没有（拷图漏了类型库？）
                                result.TypeMissing++;
                            }
                            else if (type.Codes != null && type.Codes.Count > 0)
                            {
                                ctx ??= QtoContext.Load(database);
                                var quantities = QtoEvaluator.Evaluate(entity, type.Codes, ctx);
                                // Set even if the evaluator returns no quantities, which keeps the
                                // legacy records of this entity out of the totals.
                                counted = true;
                                result.TaggedV2++;
                                result.Tagged++;
                                foreach (var q in quantities)
                                {
                                    // An unmeasured quantity never reaches a line. It is counted
                                    // in LegacyValue, and also in CodeMissing when its reason
                                    // mentions the code is not catalogued.
                                    if (!q.Measured)
                                    {
                                        if ((q.Why ?? string.Empty).Contains("未收录"))
                                        {
                                            result.CodeMissing++;
                                        }
                                        result.LegacyValue++;   // 底层是遗留值，单列
                                        continue;
                                    }

                                    // A null name falls back to the code, and the quantity's
                                    // Direction is passed as the measure argument, which FindOrAdd
                                    // does not use for the key.
                                    var line = FindOrAdd(index, result, q.Code, q.Name ?? q.Code, q.Unit, q.Direction, false);
                                    line.Value += q.Value;
                                    line.Gross += q.Gross;
                                    line.Deducted += q.Deducted;
                                    line.Count++;
                                    // Only quantities that actually had something deducted add to
                                    // DeductedLines and DeductedTotal.
                                    if (q.Deducted > 0)
                                    {
                                        result.DeductedLines++;
                                        result.DeductedTotal += q.Deducted;
                                    }
                                    if (q.Measure != null)
                                    {
                                        line.Measures.Add(q.Measure);
                                    }
                                    line.Sources.Add("type");
                                    if (!string.IsNullOrWhiteSpace(q.Note))
                                    {
                                        line.Notes.Add(q.Note);
                                    }
                                }
                            }
                        }
                        else if (emitId && string.IsNullOrWhiteSpace(component.GlobalId))
                        {
                            // 选项开着却挂了无 ID 构件：通常是自己拷来的，提示修复
                            result.NoGlobalId++;
                        }
                    }

                    // —— Q1：QuantityType + QuantitySource（legacy） ——
                    if (!counted)
                    {
                        // Reached when no catalogued type handled the entity: no component, a
                        // missing type, a type without codes, or a component without typeId.
                        List<QuantityRecord> records;
                        try
                        {
                            records = QuantityTag.ReadRecords(entity);
                        }
                        catch
                        {
                            // A failure reading the records skips the rest of this entity, so it
                            // adds to no line and not to ZeroValue.
                            continue;
                        }

                        if (records.Count == 0)
                        {
                            continue;
                        }

                        result.TaggedLegacy++;
                        result.Tagged++;
                        var nonZero = false;
                        foreach (var record in records)
                        {
                            var live = QuantityLive.Evaluate(entity, record);
                            // Unlike the typed path, an unmeasured record is still added to its
                            // line with whatever value the live evaluation returned. It is also
                            // counted in LegacyValue.
                            if (!live.Measured)
                            {
                                result.LegacyValue++;   // 算不出几何量，不按 0 计入
                            }
                            // Values within 1e-12 of zero count as zero. One clearly non-zero
                            // record is enough to keep the entity out of ZeroValue.
                            if (Math.Abs(live.Value) > 1e-12)
                            {
                                nonZero = true;
                            }

                            var line = FindOrAdd(index, result, record.ItemCode, record.ItemName, record.Unit, live.Measure, true);
                            line.Value += live.Value;
                            // Legacy records carry no deductions, so gross equals net.
                            line.Gross += live.Value;
                            line.Count++;
                            if (!string.IsNullOrWhiteSpace(record.Measure))
                            {
                                line.Measures.Add(record.Measure);
                            }
                            if (!string.IsNullOrWhiteSpace(record.Source))
                            {
                                line.Sources.Add(record.Source);
                            }
                            if (!string.IsNullOrWhiteSpace(record.Note))
                            {
                                line.Notes.Add(record.Note);
                            }

                            // Includes the item name, so two records with the same code but
                            // different names are checked for whole/part separately.
                            var measureKey = KeyOf(line);
                            if (!measuresSeen.TryGetValue(measureKey, out var set))
                            {
                                measuresSeen[measureKey] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            }
                            set.Add(string.IsNullOrWhiteSpace(record.Role) ? "whole" : record.Role);
                        }

                        // An entity whose records all evaluated to about zero counts once here,
                        // however many records it has.
                        if (!nonZero)
                        {
                            result.ZeroValue++;
                        }
                    }
                }

                // Nothing was written, and committing ends the read-only transaction; the checks
                // below use only collected data.
                transaction.Commit();

                // 全图普查：同一 globalId 的图元超过 1 个 → 拷贝重复，要修，不能静默合并
                foreach (var kv in idCounts)
                {
                    if (kv.Value > 1)
                    {
                        // Adds the number of entities sharing the id, not the number of extra
                        // copies: three entities with one globalId add 3.
                        result.DuplicateIds += kv.Value;
                    }
                }

                // 若同一项里既有整体又有碎片，说明可能重复挂载
                foreach (var kv in measuresSeen)
                {
                    // Only a role set holding both exactly "whole" and "part" triggers the note;
                    // other role names are ignored.
                    if (kv.Value.Contains("whole") && kv.Value.Contains("part"))
                    {
                        result.Notes.Add("同一清单项里同时有整体与碎片记录（网格 + 三角面片？）—— 可能重复计量，请核对：" + kv.Key);
                    }
                }

                // 公式编辑器这条路的事实（有参照/接触面积算不出）—— 一律上报，不静默
                if (ctx != null)
                {
                    // These counters come only from the context used by the typed path.
                    result.RefMissing = ctx.RefMissing;
                    result.AreaUndetermined = ctx.Undetermined;
                }

                if (result.Tagged == 0)
                {
                    result.Notes.Add("图上没有任何工程量记录：建模时才会写（Q1 遗留图元只有 QuantityType 的会按单位退化计入）");
                }
                if (result.ZeroValue > 0)
                {
                    result.Notes.Add($"{result.ZeroValue} 个图元的量为 0（几何退化，或老图元只有类型没有值）");
                }
                if (result.LegacyValue > 0)
                {
                    result.Notes.Add($"{result.LegacyValue} 条记录**算不出几何量**（或编码未收录），已跳过 —— 不按 0 计入");
                }
                if (result.LegacyLines > 0)
                {
                    result.Notes.Add($"{result.LegacyLines} 行走 Q1 遗留口径（`QuantitySource`），与 Q2 口径不可混加，报表已分列标注");
                }
                if (result.TypeMissing > 0)
                {
                    result.Notes.Add($"{result.TypeMissing} 个图元的 typeId 在类型库中不存在（拷图漏了类型库？）—— 记 `TypeMissing`，不猜口径");
                }
                if (result.CodeMissing > 0)
                {
                    result.Notes.Add($"{result.CodeMissing} 条编码清单库未收录（换定额但库没更新？）—— 记 `CodeMissing`，该条跳过");
                }
                if (result.DuplicateIds > 0)
                {
                    result.Notes.Add($"{result.DuplicateIds} 个图元共用同一个 globalId（复制粘贴？）—— 跑 `QTOFIXIDS` 修复，不要静默合并");
                }
                if (result.NoGlobalId > 0)
                {
                    result.Notes.Add($"{result.NoGlobalId} 个图元没有 globalId（图纸配置已开启 emitGlobalId）—— 跑 `QTOFIXIDS` 补齐");
                }
                if (result.RefMissing > 0)
                {
                    result.Notes.Add($"{result.RefMissing} 条扣减关系指向的实体找不到 —— **未扣**，请在报表单列人工确认");
                }
                if (result.AreaUndetermined > 0)
                {
                    result.Notes.Add($"{result.AreaUndetermined} 处接触面积算不出（曲面/圆洞）—— 按毛量保留，面积只能偏大");
                }
                if (result.Unmapped.Count > 0)
                {
                    result.Notes.Add($"{result.Unmapped.Count} 条记录没有清单编码（量已算出，但没套清单项）");
                }

                // Lines with codes are ordered by ordinal code comparison, and unmapped lines by
                // value, largest first.
                result.Lines.Sort((left, right) => string.CompareOrdinal(left.ItemCode ?? string.Empty, right.ItemCode ?? string.Empty));
                result.Unmapped.Sort((left, right) => right.Value.CompareTo(left.Value));

                return result;
            }
        }

        /// <summary>
        /// Tries each payload application name in CadData.PayloadApps order, and the first one that
        /// reads successfully wins.
        /// </summary>
        private static Model3DXDataRecord ReadComponent(Entity entity)
        {
            // 新旧两套构件载体都认
            foreach (var appId in CadData.PayloadApps)
            {
                if (Model3DXData.TryRead(entity, appId, out var record))
                {
                    return record;
                }
            }
            return null;
        }

        /// <summary>
        /// Key example: code "A1" with unit " M³ " normalizes to "m3", type "Volume", legacy false,
        /// giving "A1|m3|Volume|Q". The measure and name take no part in the key, so the first name
        /// seen labels the line.
        /// </summary>
        private static QuantitySummaryLine FindOrAdd(Dictionary<string, QuantitySummaryLine> index, QuantitySummaryResult result, string itemCode, string itemName, string unit, string measure, bool legacy)
        {
            var normalizedUnit = QuantityTag.NormalizeUnit(unit);
            var key = string.Concat(
                itemCode ?? string.Empty,
                "|",
                normalizedUnit,
                "|",
                QuantityTag.TypeForUnit(normalizedUnit),
                legacy ? "|L" : "|Q");
            if (index.TryGetValue(key, out var line))
            {
                return line;
            }

            line = new QuantitySummaryLine
            {
                ItemCode = itemCode ?? string.Empty,
                ItemName = itemName ?? string.Empty,
                Unit = normalizedUnit,
                Type = QuantityTag.TypeForUnit(normalizedUnit),
                Legacy = legacy
            };
            index[key] = line;
            // A blank code sends the new line to Unmapped instead of Lines. Its key still keeps it
            // apart from other blank-code lines of a different unit or path.
            if (string.IsNullOrWhiteSpace(itemCode))
            {
                result.Unmapped.Add(line);
            }
            else
            {
                result.Lines.Add(line);
            }
            return line;
        }

        /// <summary>
        /// Unlike the FindOrAdd key, this one includes the name and omits the legacy flag.
        /// </summary>
        private static string KeyOf(QuantitySummaryLine line)
        {
            return string.Concat(line.ItemCode ?? string.Empty, "|", line.ItemName ?? string.Empty, "|", line.Unit ?? string.Empty, "|", line.Type ?? string.Empty);
        }
    }
}
