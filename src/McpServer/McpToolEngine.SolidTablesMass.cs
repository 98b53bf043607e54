/*
 * Implements three takeoff tools against the active drawing: sectioning 3D solids, reporting their
 * mass properties, and reading or writing a native TABLE entity by handle. SolidSection and
 * EntityTableWrite only validate input and collect it on a state object, then hand that object's
 * delegate to RunInDoc, where the database work runs. MassProperties and EntityTableRead do their
 * work inline in a RunInDoc delegate: they parse hex handles, open entities in one transaction and
 * copy the results into anonymous objects. Bad top-level input fails the whole call, while
 * per-item problems are collected into the result and the call still returns.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // ═══════════════════════════════════ ③ 实体截面（solid_section） ═══════════════════════════════════

    public object SolidSection(JsonElement args)
    {
        // All parsed inputs are stored on state, and state.Run is handed to RunInDoc at the end,
        // so every field must be set before that call.
        McpToolEngine.SolidSectionRequest state = new McpToolEngine.SolidSectionRequest();
        state.handles = ParseHandles(args);
        state.height = GetD(args, "height", 0.0);
        state.layerName = (GetS(args, "layerName", "") ?? "").Trim();
        // toBlock：截面线没有"加到当前空间"这个选项——Section 的生成去向只有
        // 新块 / 替换块 / 文件三种。所以这里只接受 true，false 说清楚并指路。
        bool toBlock = StyFlag(args, "toBlock", true);
        if (!toBlock)
        {
            return StyFail("unsupported", "toBlock=false 在当前版本无法实现",
                "Section 的生成去向只有\"新块/替换块/文件\"三种，没有当前空间；"
                + "先用 toBlock=true 生成，再对返回的 blockName 走 explode 摊平");
        }

        // 截面平面：{"normal":[nx,ny,nz],"origin":[x,y,z]}。
        // 未给 sectionPlane 时退回 XY 平面（向后兼容）。
        state.hasPlane = args.TryGetProperty("sectionPlane", out JsonElement sp) && sp.ValueKind == JsonValueKind.Object;
        // The XY-plane defaults are set first and kept unless sectionPlane is a JSON object, so a
        // sectionPlane given as an array or a string is ignored rather than rejected.
        state.wantNormal = Vector3d.ZAxis;
        state.wantOrigin = Point3d.Origin;
        if (state.hasPlane)
        {
            state.wantNormal = GetV(sp, "normal", Vector3d.ZAxis);
            // origin defaults to zero, so a plane given only a normal passes through the world
            // origin.
            Vector3d o = GetV(sp, "origin", new Vector3d(0, 0, 0));
            state.wantOrigin = new Point3d(o.X, o.Y, o.Z);
            // Only a near-zero normal is rejected; any other length, such as [0,0,5], passes this
            // check.
            if (state.wantNormal.Length < GeomTolAng)
            {
                return StyFail("invalid_input", "sectionPlane.normal 长度约为 0，无法定义平面",
                    "normal 只要方向，长度会归一化；例如 [0,0,1]");
            }
        }

        return RunInDoc(state.Run);
    }

    // ═══════════════════════════════════ ④ 实体质量（mass） ═══════════════════════════════════

    // handles 空数组 = 退回"当前空间全部 Solid3d"，不是报错。
    public object MassProperties(JsonElement args)
    {
        // Every property other than handles (compared ignoring case) stops the call before any
        // drawing work, so {"handle":"1A"} fails instead of falling back to all solids.
        foreach (JsonProperty p in args.EnumerateObject())
        {
            if (!string.Equals(p.Name, "handles", StringComparison.OrdinalIgnoreCase))
            {
                // 传 handle（单数）而不是 handles 时若忽略该字段，会退化成统计全图并返回 ok:true，
                // 调用方直接拿到一个长得对的错数字。这种形状错误必须显式拒绝，不能吞掉。
                return new
                {
                    ok = false, kind = "invalid_input",
                    message = "未知参数：" + p.Name + "（本工具只接受 handles，且必须是数组）",
                    hint = "要查 3D 实体的体积/质心：{handles:[\"1A\",\"1B\"]}，省略 handle 则统计全图。要查 2D 图元的长度/面积/包围盒：用 entity_measure {handle}（它支持 Line/Arc/Circle/Polyline，闭合多段线的 area 直接可用）",
                };
            }
        }
        List<string> handles = ParseHandles(args);

        return RunInDoc(delegate
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return (object)StyFail("no_document", "没有打开的图纸"); }
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Without handles the solids come from db.CurrentSpaceId, so the result depends on
                // whether model space or a layout is active.
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);

                List<(string Handle, Solid3d Sol)> solids = new List<(string, Solid3d)>();
                List<object> bad = new List<object>();
                if (handles.Count > 0)
                {
                    foreach (string h in handles)
                    {
                        long val;
                        // Handles are parsed as hex, so "1A" becomes 26. A handle that fails to
                        // parse goes into bad, and the loop continues with the next one.
                        if (!long.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out val))
                        { bad.Add(new { handle = h, type = (string)null, reason = "句柄不是十六进制" }); continue; }
                        // TryGetObjectId leaves an unknown handle as a null id, which is
                        // reported as not existing.
                        db.TryGetObjectId(new Handle(val), out ObjectId id);
                        if (id.IsNull || id.IsErased) { bad.Add(new { handle = h, type = (string)null, reason = "句柄不存在" }); continue; }
                        Entity en = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        Solid3d s = en as Solid3d;
                        // A handle that is not a solid is rejected on its own, and its runtime
                        // type name is reported so the caller can use another tool.
                        if (s == null)
                        { bad.Add(new { handle = en == null ? h : en.Handle.ToString(), type = en == null ? null : en.GetType().Name, reason = "不是 Solid3d，没有质量属性" }); continue; }
                        solids.Add((id.Handle.ToString(), s));
                    }
                }
                else
                {
                    foreach (ObjectId id in ms)
                    {
                        Solid3d s = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d;
                        if (s != null) { solids.Add((id.Handle.ToString(), s)); }
                    }
                }

                // not_found is returned only when nothing was collected and nothing was rejected.
                // If every handle was bad, the call still returns, with ok false and the reasons
                // in skipped.
                if (solids.Count == 0 && bad.Count == 0)
                {
                    return (object)StyFail("not_found", "当前空间没有 Solid3d", "传 handles，或用 solid_extrude 先生成三维实体");
                }

                List<object> items = new List<object>();
                double totalVol = 0, cx = 0, cy = 0, cz = 0;
                foreach (var pair in solids)
                {
                    string h = pair.Handle;
                    Solid3d sol = pair.Sol;
                    Solid3dMassProperties mp;
                    // If MassProperties throws, the solid is recorded in skipped and adds nothing
                    // to the totals or the centroid sums.
                    try { mp = sol.MassProperties; }
                    catch (Exception ex) { bad.Add(new { handle = h, type = (string)"Solid3d", reason = "MassProperties 抛：" + ex.Message }); continue; }

                    double v = mp.Volume;
                    Point3d c = mp.Centroid;
                    totalVol += v;
                    // Centroids are weighted by volume. For example, volumes 2 at x=0 and 6 at x=4
                    // give cx=24 and totalVol=8, so the combined x below is 3.
                    cx += v * c.X; cy += v * c.Y; cz += v * c.Z;

                    Extents3d? ext = null;
                    // A failure to read the extents is swallowed, and that solid reports extents
                    // as null.
                    try { ext = mp.Extents; } catch { }

                    items.Add(new
                    {
                        handle = h,
                        volume = v,
                        mass = v,
                        centroid = P3(c),
                        extents = ext.HasValue ? (object)StyBox(ext.Value) : null,
                        momentsOfInertia = new { x = mp.MomentsOfIntertia.X, y = mp.MomentsOfIntertia.Y, z = mp.MomentsOfIntertia.Z },
                        productsOfInertia = new { x = mp.ProductsOfIntertia.X, y = mp.ProductsOfIntertia.Y, z = mp.ProductsOfIntertia.Z },
                        principalMoments = new { x = mp.PrincipalMoments.X, y = mp.PrincipalMoments.Y, z = mp.PrincipalMoments.Z },
                        radiiOfGyration = new { x = mp.RadiiOfGyration.X, y = mp.RadiiOfGyration.Y, z = mp.RadiiOfGyration.Z },
                    });
                }

                // The commit follows the loop because every solid was read through this
                // transaction.
                tr.Commit();

                double[] combinedCentroid = null;
                // combinedCentroid stays null when the summed volume is within GeomTolDet of zero,
                // which avoids dividing by a near-zero total.
                if (Math.Abs(totalVol) > GeomTolDet)
                {
                    combinedCentroid = new double[] { cx / totalVol, cy / totalVol, cz / totalVol };
                }

                return (object)new
                {
                    // ok is false when every selected solid failed, even though skipped then lists
                    // the reasons.
                    ok = items.Count > 0,
                    precision = "solid3d",
                    density = 1.0,
                    count = items.Count,
                    solids = items,
                    totalVolume = totalVol,
                    totalMass = totalVol,
                    combinedCentroid = combinedCentroid,
                    combinedCentroidFormula = "Σ(体积×重心)/Σ体积（密度 1 时与质心重合）",
                    inertiaPerSolidOnly = true,
                    inertiaNote = "惯性矩/惯量积只有逐体值，没有跨体合成：合成要平行轴定理 + 惯性积，逐体数据不够。要整体值先把实体布尔并成一个再取。",
                    massNote = "Solid3dMassProperties 只有 Volume 没有 Mass；density=1 时 mass=volume，其它密度请自行乘。",
                    skipped = bad.ToArray(),
                };
            }
        });
    }

    // ═══════════════════════════════════ ⑥ 表格原生读写（entity_table） ═══════════════════════════════════
    //
    // 原生 TABLE 的读写按图元句柄走。

    public object EntityTableRead(JsonElement args)
    {
        string handle = GetS(args, "handle", "");
        // A zero or negative maxCells falls back to 400.
        int maxCells = GetI(args, "maxCells", 400);   // 单次上限，防止炸上下文
        if (maxCells <= 0) { maxCells = 400; }

        return RunInDoc(delegate
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return (object)StyFail("no_document", "没有打开的图纸"); }
            Database db = doc.Database;

            long val;
            // The handle is checked before any transaction is opened. "32A" parses as hex, while
            // an empty handle fails TryParse and is reported as invalid_input.
            if (!long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, null, out val))
            { return (object)StyFail("invalid_input", "handle 需要十六进制，例如 32A"); }
            db.TryGetObjectId(new Handle(val), out ObjectId id);
            if (id.IsNull || id.IsErased) { return (object)StyFail("not_found", "没有这个句柄：" + handle); }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                Autodesk.AutoCAD.DatabaseServices.Table table = ent as Autodesk.AutoCAD.DatabaseServices.Table;
                // Only a native Table entity is read; anything else returns unsupported with its
                // runtime type name.
                if (table == null)
                {
                    return (object)StyFail("unsupported", "该句柄不是原生 TABLE 实体，是 " + (ent == null ? "未知" : ent.GetType().Name),
                        "外部参照/代理对象里的表格取不到栅格；先在宿主图里绑定或炸开成文字");
                }

                int rows = table.Rows.Count;
                int cols = table.Columns.Count;

                // 合并区 = 左上角吃掉一块矩形；这里记下合并区的格子坐标，方便下游知道
                // "这一格其实是被 A1:B1 吃掉的"，而不是把空串当成真实数据。
                List<object> cells = new List<object>();
                List<object> merges = new List<object>();
                bool trunc = false;
                // Cells are read row by row until maxCells is reached, and trunc then stops both
                // loops. For example, with 10 columns and maxCells 25, rows 0 and 1 are returned
                // in full plus the first 5 cells of row 2.
                for (int r = 0; r < rows && !trunc; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        if (cells.Count >= maxCells) { trunc = true; break; }

                        // 这两个属性取不到也不影响读文字，
                        // 所以单项失败不能整张表报废——记进 error，调用方照样拿得到 text。
                        string cellText = null, cellError = null;
                        // Text and merge data are read in separate try blocks, so a merge failure
                        // keeps the text and only leaves isMerged null.
                        try { cellText = table.Cells[r, c].TextString; }
                        catch (Exception ex) { cellError = ex.Message; }
                        bool? merged = null;
                        int[] mergeRange = null;
                        try
                        {
                            Cell cell = table.Cells[r, c];
                            merged = cell.IsMerged;
                            if (merged.GetValueOrDefault())
                            {
                                CellRange cr = cell.GetMergeRange();
                                if (cr != null)
                                {
                                    mergeRange = new int[] { cr.TopRow, cr.LeftColumn, cr.BottomRow, cr.RightColumn };
                                    // Each merged region is listed once, from its top-left cell: a
                                    // range over row 0, columns 0 to 1 is added at (0,0) and
                                    // skipped at (0,1). At most 50 regions are kept, but every
                                    // merged cell still carries its own mergeRange.
                                    if (cr.TopRow == r && cr.LeftColumn == c && merges.Count < 50)
                                    {
                                        merges.Add(new { top = cr.TopRow, left = cr.LeftColumn, bottom = cr.BottomRow, right = cr.RightColumn });
                                    }
                                }
                            }
                        }
                        catch { }

                        cells.Add(new
                        {
                            row = r, col = c, text = cellText,
                            isMerged = merged, mergeRange = mergeRange,
                            error = cellError,
                        });
                    }
                }

                // 行高/列宽
                List<double?> rowHeights = new List<double?>();
                // Row heights and column widths cover the whole table even when cells were
                // truncated. An unreadable entry becomes null so the indexes still line up with
                // rows and columns.
                for (int r = 0; r < rows; r++) { try { rowHeights.Add(table.Rows[r].Height); } catch { rowHeights.Add(null); } }
                List<double?> colWidths = new List<double?>();
                for (int c = 0; c < cols; c++) { try { colWidths.Add(table.Columns[c].Width); } catch { colWidths.Add(null); } }

                string styleName = StySafeStr(() => table.TableStyleName);
                double[] position = P3(table.Position);

                tr.Commit();
                return (object)new
                {
                    // cellCount is always rows times columns, so comparing it with returned shows
                    // how many cells were cut off.
                    ok = true, handle = handle,
                    rows = rows, columns = cols,
                    cellCount = rows * cols,
                    returned = cells.Count,
                    truncated = trunc,
                    position = position, tableStyle = styleName,
                    rowHeights = rowHeights.ToArray(), columnWidths = colWidths.ToArray(),
                    mergedRanges = merges.ToArray(),
                    cells = cells.ToArray(),
                };
            }
        });
    }

    public object EntityTableWrite(JsonElement args)
    {
        McpToolEngine.TableWriteRequest state = new McpToolEngine.TableWriteRequest();
        state.handle = GetS(args, "handle", "");
        // cells and rows are each accepted only as JSON arrays; one of them, or both, lets the
        // call continue, and the writing itself is left to state.Write run through RunInDoc.
        state.hasCells = args.TryGetProperty("cells", out state.cellsEl) && state.cellsEl.ValueKind == JsonValueKind.Array;
        state.hasRows = args.TryGetProperty("rows", out state.rowsEl) && state.rowsEl.ValueKind == JsonValueKind.Array;
        if (!state.hasCells && !state.hasRows)
        {
            return StyFail("invalid_input", "需要 cells 或 rows 之一", "cells:[{\"row\":0,\"col\":0,\"text\":\"名称\"}] 或 rows:[[\"a\",\"b\"],[\"c\",\"d\"]]");
        }
        return RunInDoc(state.Write);
    }
}
