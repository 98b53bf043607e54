/*
 * Writes typed values as an Xrecord under a key in a drawing object's extension dictionary, and
 * cuts 2D section geometry from 3D solids. The write commits in one transaction, then reopens the
 * record in a second transaction to count what was actually stored. The section path collects
 * solids, picks a plane, configures a Section entity and generates geometry per solid. It then
 * appends any loose results to the current space, sums the cross-section area and commits
 * everything once. Both paths report every outcome as an anonymous object with an ok flag and a
 * kind or hint, and return before any commit on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    private sealed partial class XrecordWriteRequest
    {
        /// <summary>
        /// Uses the request's handle, key, tv (typed values), codes and valueCount. Returning from
        /// inside the using block without Commit disposes the first transaction, so every early
        /// failure leaves the drawing unchanged, including a newly created extension dictionary.
        /// </summary>
        internal object WriteXrecord()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return SopNoDoc();
            Database database = document.Database;
            // The kind and message from SopTryId are passed through unchanged when the handle
            // cannot be resolved to an id.
            if (!SopTryId(database, handle, out ObjectId id, out string kind, out string message))
                return new
                {
                    ok = false,
                    kind = kind,
                    message = message
                };
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                Entity entity;
                try
                {
                    // Opened for write because the extension dictionary may have to be created. A
                    // non-Entity object makes the cast throw, and that is reported as an engine
                    // error.
                    entity = (Entity)transaction.GetObject(id, OpenMode.ForWrite);
                }
                catch (Exception ex)
                {
                    return new
                    {
                        ok = false,
                        kind = "engine",
                        handle = handle,
                        message = "打开实体失败：" + ex.Message
                    };
                }
                try
                {
                    // An existing dictionary is reused, so entries stored under other keys
                    // survive.
                    if (entity.ExtensionDictionary.IsNull)
                    {
                        entity.CreateExtensionDictionary();
                    }
                }
                catch (Exception ex2)
                {
                    return new
                    {
                        ok = false,
                        kind = "engine",
                        handle = handle,
                        message = "创建扩展字典失败：" + ex2.Message
                    };
                }
                // Opened for write because SetAt may add a new key.
                DBDictionary dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
                // Built once from tv and shared by both branches, but assigned only when tv has
                // entries.
                ResultBuffer data = new(tv.ToArray());
                // Captured before writing so the result can tell the caller whether an earlier
                // record was overwritten.
                bool replaced = dictionary.Contains(key);
                try
                {
                    if (replaced)
                    {
                        DBObject existing = transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
                        // Any non-Xrecord entry under the key, such as a sub-dictionary, is
                        // refused rather than replaced, so the structure beneath it is kept.
                        if (existing is not Xrecord xRecord)
                        {
                            string existingType = existing == null ? "null" : existing.GetType().Name;
                            return new
                            {
                                ok = false,
                                kind = "unsupported",
                                handle = handle,
                                key = key,
                                type = existingType,
                                message = "键 " + key + " 已存在且不是 Xrecord（是 " + existingType + "），拒绝覆盖",
                                hint = "覆盖子字典会丢掉它下面的整棵结构；换一个 key，或先 xrecord_delete 再用同名写入"
                            };
                        }
                        // Writing zero values to an existing record clears it with an empty buffer
                        // instead of leaving the old values in place.
                        if (tv.Count == 0)
                        {
                            xRecord.Data = new ResultBuffer();
                        }
                        else
                        {
                            xRecord.Data = data;
                        }
                    }
                    else
                    {
                        Xrecord newRecord = new();
                        // With no values the new record is stored with no Data, so the key still
                        // exists as an empty record.
                        if (tv.Count > 0)
                        {
                            newRecord.Data = data;
                        }
                        dictionary.SetAt(key, newRecord);
                        // Registering the new record with the transaction after SetAt lets the
                        // commit persist it.
                        transaction.AddNewlyCreatedDBObject(newRecord, true);
                    }
                }
                catch (Exception ex4)
                {
                    // Setting Data or adding the record throws when the API rejects a group code.
                    // The requested codes are echoed so the caller can see which one was refused.
                    return new
                    {
                        ok = false,
                        kind = "invalid_input",
                        handle = handle,
                        key = key,
                        codes = codes.ToArray(),
                        message = "写入 Xrecord 失败：" + ex4.Message,
                        hint = "Xrecord 只接受 1-369 的部分组码，且不能带 1001（那是 XData 的）"
                    };
                }
                transaction.Commit();
                // Stays -1 when the read-back finds no entity, no dictionary or no entry under the
                // key.
                int num = -1;
                // A separate transaction after the commit reads what the database really stored,
                // not the in-memory buffer.
                using (Transaction transaction2 = database.TransactionManager.StartTransaction())
                {
                    if (transaction2.GetObject(id, OpenMode.ForRead) is Entity entity2 && !entity2.ExtensionDictionary.IsNull)
                    {
                        DBDictionary dBDictionary = (DBDictionary)transaction2.GetObject(entity2.ExtensionDictionary, OpenMode.ForRead);
                        if (dBDictionary.Contains(key))
                        {
                            // The decoded entry count is compared with tv.Count below; any
                            // mismatch sets the hint, whose text names points as one cause.
                            num = SopDecodeResultBuffer(((Xrecord)transaction2.GetObject(dBDictionary.GetAt(key), OpenMode.ForRead)).Data).Count;
                        }
                    }
                    transaction2.Commit();
                }
                return new
                {
                    ok = true,
                    handle = handle,
                    key = key,
                    replaced = replaced,
                    requestedValues = valueCount,
                    typedValues = tv.Count,
                    codes = codes.ToArray(),
                    readBackCount = num,
                    hint = ((num != tv.Count) ? "回读条数与写入条数不一致：point 会展开成 10/20/30 三条，请对照 codes 看" : null)
                };
            }
        }
    }

    /// <summary>
    /// Holds the section request: which solids, an optional plane, a layer for the output and a
    /// height. Fields are set by the caller before CreateSection runs.
    /// </summary>
    private sealed class SectionCutRequest
    {
        /// <summary>
        /// Handle strings in hex. An empty list means every Solid3d in the current space is cut.
        /// </summary>
        public List<string> handles;
        /// <summary>
        /// Optional layer for the generated geometry. It is checked against the layer table before
        /// anything is created.
        /// </summary>
        public string layerName;
        /// <summary>
        /// When false, wantNormal and wantOrigin are ignored and the plane comes from the view
        /// direction and the solids' combined extents.
        /// </summary>
        public bool hasPlane;
        /// <summary>
        /// Need not be unit length, because the normal is normalized before use.
        /// </summary>
        public Vector3d wantNormal;
        public Point3d wantOrigin;
        /// <summary>
        /// Applied above and below the section line only when greater than zero.
        /// </summary>
        public double height;

        public SectionCutRequest()
        {
        }

        /// <summary>
        /// All work happens in one transaction committed at the end. Solids are collected, the
        /// plane is chosen, the Section is created and configured, and geometry is generated per
        /// solid. Results are then measured and reported, with one failing solid or setting never
        /// stopping the others.
        /// </summary>
        internal object CreateSection()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return StyFail("no_document", "没有打开的图纸", null);
            Database database = document.Database;
            using Transaction transaction = database.TransactionManager.StartTransaction();
            // Opened for write because the Section and any loose generated entities are appended
            // here.
            BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
            // list holds (handle, solid) pairs to cut; list2 collects skipped handles with a
            // reason for the report.
            List<(string, Solid3d)> list = new();
            List<object> list2 = new();
            if (handles.Count > 0)
            {
                foreach (string item in handles)
                {
                    // Handles are hex, so "2A" parses to 42. Text that is not hex is skipped, not
                    // fatal.
                    if (!long.TryParse(item, NumberStyles.HexNumber, null, out long result))
                    {
                        list2.Add(new
                        {
                            handle = item,
                            type = (string)null,
                            reason = "句柄不是十六进制"
                        });
                        continue;
                    }
                    database.TryGetObjectId(new Handle(result), out ObjectId objectId);
                    // Null or erased ids are reported as missing rather than opened.
                    if (objectId.IsNull || objectId.IsErased)
                    {
                        list2.Add(new
                        {
                            handle = item,
                            type = (string)null,
                            reason = "句柄不存在"
                        });
                        continue;
                    }
                    Entity entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                    Solid3d solid = entity as Solid3d;
                    if (solid == null)
                    {
                        list2.Add(new
                        {
                            handle = item,
                            type = ((entity == null) ? null : entity.GetType().Name),
                            reason = "不是 Solid3d，剖切只对三维实体有意义"
                        });
                        continue;
                    }
                    // The handle is taken from the ObjectId, so reported solids carry the
                    // drawing's own handle text rather than the caller's spelling.
                    list.Add((objectId.Handle.ToString(), solid));
                }
            }
            else
            {
                // Without handles every object in the current space is scanned, and only Solid3d
                // entities are kept; erased ones are not opened because openErased is false.
                foreach (ObjectId item2 in blockTableRecord)
                {
                    if (transaction.GetObject(item2, OpenMode.ForRead, false) is Entity { } entity2 && entity2 is Solid3d item)
                    {
                        list.Add((item2.Handle.ToString(), item));
                    }
                }
            }
            if (list.Count == 0)
            {
                // Returned before any Section exists, so nothing is added to the drawing.
                return StyFail("not_found", "没有可剖切的 Solid3d", "传 handles 指定，或先确认当前空间里有 3D 实体（entity_query type=Solid3d）");
            }
            if (!string.IsNullOrWhiteSpace(layerName) && !((LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead)).Has(layerName))
            {
                // An unknown layer fails up front rather than after the section geometry is
                // already built.
                return StyFail("invalid_input", "没有这个图层：" + layerName, "先把图层建出来（layer_create），或用 layer_list 看现有图层");
            }
            // flag records whether the plane was chosen automatically; it is reported as
            // autoPlane.
            bool flag = !hasPlane;
            Vector3d normal = wantNormal;
            Point3d center = wantOrigin;
            if (flag)
            {
                // The Z axis is the fallback when the view cannot be read or its direction is no
                // longer than GeomTolAng.
                Vector3d vector3d = Vector3d.ZAxis;
                try
                {
                    using ViewTableRecord currentView = document.Editor.GetCurrentView();
                    if (currentView != null && currentView.ViewDirection.Length > GeomTolAng)
                    {
                        vector3d = currentView.ViewDirection;
                    }
                }
                catch { }
                normal = vector3d;
                bool flag2 = false;
                // Min and max start at the opposite extremes, so the first solid's extents replace
                // them outright.
                Point3d point3d = new(double.MaxValue, double.MaxValue, double.MaxValue);
                Point3d point3d2 = new(double.MinValue, double.MinValue, double.MinValue);
                foreach (var (_, solid2) in list)
                {
                    Extents3d bz;
                    try
                    {
                        // Solids whose extents throw are left out of the box. If none give
                        // extents, the plane passes through the origin.
                        bz = ((Entity)solid2).GeometricExtents;
                    }
                    catch
                    {
                        continue;
                    }
                    flag2 = true;
                    point3d = new Point3d(Math.Min(point3d.X, bz.MinPoint.X), Math.Min(point3d.Y, bz.MinPoint.Y), Math.Min(point3d.Z, bz.MinPoint.Z));
                    point3d2 = new Point3d(Math.Max(point3d2.X, bz.MaxPoint.X), Math.Max(point3d2.Y, bz.MaxPoint.Y), Math.Max(point3d2.Z, bz.MaxPoint.Z));
                }
                // Center of the combined box; for example, extents (0,0,0) to (10,4,2) give
                // (5,2,1).
                center = (flag2 ? new Point3d((point3d.X + point3d2.X) / 2.0, (point3d.Y + point3d2.Y) / 2.0, (point3d.Z + point3d2.Z) / 2.0) : Point3d.Origin);
            }
            // Normalizing makes the Elevation below a true signed distance; for example, (0,0,2)
            // becomes (0,0,1).
            normal = normal.GetNormal();
            Section section3;
            try
            {
                section3 = new Section();
                ((Entity)section3).SetDatabaseDefaults();
                section3.ViewingDirection = normal;
                // The vertical direction must not run along the viewing direction. When the normal
                // is within 0.999 of ±Z, the Y axis is used instead.
                section3.VerticalDirection = ((Math.Abs(normal.DotProduct(Vector3d.ZAxis)) > 0.999) ? Vector3d.YAxis : Vector3d.ZAxis);
                section3.State = SectionState.Plane;
                // The dot product of center and normal puts the plane through center; for example,
                // center (5,2,1) with normal (0,0,1) gives 1.
                section3.Elevation = center.X * normal.X + center.Y * normal.Y + center.Z * normal.Z;
                // The Section joins the current space and the transaction here. If anything in
                // this block throws, the method returns without commit.
                blockTableRecord.AppendEntity(section3);
                transaction.AddNewlyCreatedDBObject(section3, true);
            }
            catch (Exception ex)
            {
                return StyFail("unsupported", "本环境无法创建 Section 实体：" + ex.GetType().Name + ": " + ex.Message, "Section 依赖活动视口上下文；请在模型空间（TILEMODE=1）、无活动命令时重试，或先用 -SECTION 手工切。只想量体积/质心的话 mass_properties 不依赖 Section");
            }
            // Counts how many of the two height sides were accepted, from 0 to 2.
            int num = 0;
            if (height > 0.0)
            {
                try
                {
                    // Each side is tried on its own, so a rejected side does not block the other.
                    section3.SetHeight(SectionHeight.HeightAboveSectionLine, height);
                    num++;
                }
                catch
                {
                }
                try
                {
                    section3.SetHeight(SectionHeight.HeightBelowSectionLine, height);
                    num++;
                }
                catch
                {
                }
            }
            // flag3 becomes true only after the settings object is found and configured; otherwise
            // error carries the reason for the report.
            bool flag3 = false;
            string error = null;
            try
            {
                ObjectId settings = section3.Settings;
                if (!settings.IsNull)
                {
                    SectionSettings sectionSettings = (SectionSettings)transaction.GetObject(settings, OpenMode.ForWrite);
                    sectionSettings.CurrentSectionType = SectionType.Section2d;
                    // Output goes to a new block, whose id is read back later through
                    // DestinationBlock.
                    sectionSettings.SetGenerationOptions(SectionType.Section2d, SectionGeneration.DestinationNewBlock);
                    // The layer is set for foreground, background and intersection fill
                    // separately, and any one that fails is silently skipped.
                    if (!string.IsNullOrWhiteSpace(layerName))
                    {
                        try
                        {
                            sectionSettings.SetLayer(SectionType.Section2d, SectionGeometry.ForegroundGeometry, layerName);
                        }
                        catch
                        {
                        }
                        try
                        {
                            sectionSettings.SetLayer(SectionType.Section2d, SectionGeometry.BackgroundGeometry, layerName);
                        }
                        catch
                        {
                        }
                        try
                        {
                            sectionSettings.SetLayer(SectionType.Section2d, SectionGeometry.IntersectionFill, layerName);
                        }
                        catch
                        {
                        }
                    }
                    // Limits the settings' source objects to exactly the collected solids.
                    ObjectIdCollection objectIdCollection = new();
                    foreach (var (_, solid3) in list)
                    {
                        objectIdCollection.Add(((DBObject)solid3).ObjectId);
                    }
                    try
                    {
                        sectionSettings.SetSourceObjects(SectionType.Section2d, objectIdCollection);
                    }
                    catch
                    {
                    }
                    flag3 = true;
                }
                else
                {
                    error = "Section.Settings 返回 Null：Section 未挂上设置对象";
                }
            }
            catch (Exception ex2)
            {
                error = ex2.Message;
            }
            // list3 gathers every generated entity, dictionary counts them by type name, and num2
            // counts solids whose generation threw.
            List<Entity> list3 = new();
            Dictionary<string, int> dictionary = new(StringComparer.Ordinal);
            int num2 = 0;
            HashSet<Entity> boundaryEntities = new();
            HashSet<Entity> fillEntities = new();
            foreach (var (_, solid4) in list)
            {
                Array segbars = null;
                Array vertex = null;
                Array trans = null;
                Array polylines = null;
                Array faceNormals = null;
                try
                {
                    // A throw skips only this solid and is counted in generateFailed.
                    section3.GenerateSectionGeometry(solid4, out segbars, out vertex, out trans, out polylines, out faceNormals);
                }
                catch (Exception)
                {
                    num2++;
                    continue;
                }
                // All five output arrays are walked the same way, since any of them may hold
                // entities or ObjectIds.
                Array[] array = new Array[5] { segbars, vertex, trans, polylines, faceNormals };
                foreach (Array array2 in array)
                {
                    if (array2 == null)
                    {
                        continue;
                    }
                    foreach (object item in array2)
                    {
                        Entity entity = item as Entity;
                        if (entity == null)
                        {
                            // ObjectIds are opened to reach their entity; other element kinds are
                            // ignored.
                            ObjectId objectId2 = ((item is ObjectId objectId) ? objectId : ObjectId.Null);
                            if (!objectId2.IsNull)
                            {
                                entity = transaction.GetObject(objectId2, OpenMode.ForRead, false) as Entity;
                            }
                        }
                        if (!(entity == null))
                        {
                            list3.Add(entity);
                            if (array2 == segbars)
                            {
                                boundaryEntities.Add(entity);
                            }
                            else if (array2 == vertex)
                            {
                                fillEntities.Add(entity);
                            }
                            string fullName = entity.GetType().Name;
                            // Tallies by type; for example, two Regions and a Line give {Region:
                            // 2, Line: 1}.
                            dictionary[fullName] = (dictionary.TryGetValue(fullName, out var value) ? (value + 1) : 1);
                        }
                    }
                }
            }
            // Entities that already have a database id are left alone. Those without one are
            // appended to the current space so they persist, and their handles are reported as
            // fallbackHandles.
            List<string> list4 = new();
            foreach (Entity item2 in list3)
            {
                try
                {
                    if (((DBObject)item2).ObjectId.IsNull)
                    {
                        blockTableRecord.AppendEntity(item2);
                        transaction.AddNewlyCreatedDBObject(item2, true);
                        list4.Add(((DBObject)item2).Handle.ToString());
                    }
                }
                catch
                {
                }
            }
            // num3 is the area sum, num4 the number of contributing entities, and list5 the
            // distinct contributing type names.
            double num3 = 0.0;
            int num4 = 0;
            List<string> list5 = new();
            bool flag4 = false;
            Point3d point3d3 = new(double.MaxValue, double.MaxValue, double.MaxValue);
            Point3d point3d4 = new(double.MinValue, double.MinValue, double.MinValue);
            // Only Region, Hatch and closed Polyline entities from the intersection fill (or the
            // intersection boundary when there is no fill) add area, but every entity widens
            // the extents.
            HashSet<Entity> areaEntities = fillEntities.Count > 0 ? fillEntities : boundaryEntities;
            foreach (Entity item3 in list3)
            {
                double num5 = 0.0;
                bool flag5 = false;
                if (item3 is Region region)
                {
                    try
                    {
                        num5 = region.Area;
                        flag5 = true;
                    }
                    catch
                    {
                    }
                }
                else if (item3 is Hatch hatch)
                {
                    try
                    {
                        num5 = hatch.Area;
                        flag5 = true;
                    }
                    catch
                    {
                    }
                }
                else if (item3 is Polyline { Closed: not false } polyline)
                {
                    try
                    {
                        num5 = polyline.Area;
                        flag5 = true;
                    }
                    catch
                    {
                    }
                }
                // For example, a Region of 12.5 and a closed polyline of 3.5 give area 16 with
                // areaParts 2. An area read that throws contributes nothing.
                if (flag5 && areaEntities.Contains(item3))
                {
                    num3 += num5;
                    num4++;
                    string fullName2 = item3.GetType().Name;
                    if (!list5.Contains(fullName2))
                    {
                        list5.Add(fullName2);
                    }
                }
                try
                {
                    // The union box of all generated entities. Entities whose extents throw are
                    // skipped.
                    Extents3d geometricExtents = item3.GeometricExtents;
                    flag4 = true;
                    point3d3 = new Point3d(Math.Min(point3d3.X, geometricExtents.MinPoint.X), Math.Min(point3d3.Y, geometricExtents.MinPoint.Y), Math.Min(point3d3.Z, geometricExtents.MinPoint.Z));
                    point3d4 = new Point3d(Math.Max(point3d4.X, geometricExtents.MaxPoint.X), Math.Max(point3d4.Y, geometricExtents.MaxPoint.Y), Math.Max(point3d4.Z, geometricExtents.MaxPoint.Z));
                }
                catch
                {
                }
            }
            string blockName = null;
            string destinationBlockHandle = null;
            // Stays -1 when the destination block cannot be read or none exists.
            int num6 = -1;
            try
            {
                ObjectId settings2 = section3.Settings;
                if (!settings2.IsNull)
                {
                    // The new block from the settings yields the block name, handle and entity
                    // count for the report.
                    ObjectId objectId3 = ((SectionSettings)transaction.GetObject(settings2, OpenMode.ForRead)).DestinationBlock(SectionType.Section2d);
                    if (!objectId3.IsNull)
                    {
                        destinationBlockHandle = objectId3.Handle.ToString();
                        BlockTableRecord blockTableRecord2 = (BlockTableRecord)transaction.GetObject(objectId3, OpenMode.ForRead);
                        blockName = ((SymbolTableRecord)blockTableRecord2).Name;
                        int num7 = 0;
                        foreach (ObjectId item4 in blockTableRecord2)
                        {
                            num7++;
                        }
                        num6 = num7;
                    }
                }
            }
            catch
            {
            }
            double[] array3 = P3(center);
            double[] array4 = StyV3(normal);
            // The handle is taken through the ObjectId when the Section is in the database, and
            // from the object itself otherwise.
            string text = (((DBObject)section3).ObjectId.IsNull ? ((DBObject)section3).Handle.ToString() : ((DBObject)section3).ObjectId.Handle.ToString());
            // A single commit persists the Section, the appended entities and the settings
            // together.
            transaction.Commit();
            // ok reflects whether any geometry was generated. The committed Section stays in the
            // drawing even when ok is false.
            return new
            {
                ok = (list3.Count > 0),
                sectionHandle = text,
                autoPlane = flag,
                plane = new
                {
                    origin = array3,
                    normal = array4
                },
                blockName = blockName,
                blockHandle = destinationBlockHandle,
                blockEntities = num6,
                layerName = (string.IsNullOrEmpty(layerName) ? null : layerName),
                settingsConfigured = flag3,
                settingsError = error,
                heightApplied = num,
                generateFailed = num2,
                entities = new
                {
                    count = list3.Count,
                    byType = dictionary
                },
                extents = (flag4 ? StyBox(new Extents3d(point3d3, point3d4)) : null),
                area = ((num4 > 0) ? ((double?)num3) : ((double?)null)),
                areaParts = num4,
                areaSources = list5.ToArray(),
                areaNote = ((num4 > 0) ? "area = 生成图元里 Region/Hatch/闭合 Polyline 的面积之和（即剖面截面积，算量的核心数）" : "生成的图元里没有 Region/Hatch/闭合 Polyline，截面积无法从几何直接取；用 region 对 blockName 里的曲线做 REGION 后 measure"),
                fallbackHandles = list4.ToArray(),
                skipped = list2.ToArray(),
                solids = list.Select(x => x.Item1).ToArray(),
                hint = ((list3.Count == 0) ? "剖切面可能完全没穿过实体：确认 sectionPlane.origin 落在实体范围内，或去掉 sectionPlane 用自动平面" : "结果是块（blockName）；要摊平成散图再 explode 那个块")
            };
        }
    }

    private sealed partial class HandleListRequest
    {
        public List<string> handles;

        public HandleListRequest()
        {
        }
    }
}
