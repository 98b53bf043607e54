/*
 * Runs a self-check command that builds a box solid, a rectangular region and a line in the
 * current space, exercises the quantity and component-kind tag stores and the measurement engine
 * on them, and records each assertion as an OK or FAIL line. All checks share one transaction and
 * one solid, so they run in a fixed order, and each starts from whatever XData the previous one
 * left behind. The transaction is aborted at the end, so nothing reaches the drawing. Results are
 * counted in static fields and appended line by line to a text file. They are then printed to the
 * command line and written to that file once more in full.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 开发期验收命令：构件工程量标签（XData）的读写、与外来记录的隔离、
    /// 旧记录名的清理，以及计量引擎。
    ///
    /// 全部在事务内现搭临时图元，结束时中止事务，不动用户图纸；结果写到
    /// %LocalAppData%\CadQto\qtytag_test.txt 交开发人看。
    /// </summary>
    internal static class QuantityTagVerifyMenu
    {
        /// <summary>
        /// Application name of the foreign record; it belongs to neither tag store, so its survival
        /// shows that their writes and removals touch only their own records.
        /// </summary>
        private const string TestAppId = "CADQTO_TESTMARK";

        /// <summary>
        /// Report lines in execution order; being static, the list outlives a single run, so Run
        /// must clear it first or a second invocation would repeat earlier results.
        /// </summary>
        private static readonly List<string> Lines = new List<string>();

        [CadCommand("QTOTAG")]
        public static void Run()
        {
            // With no active document there is no database to build in, so the command ends
            // silently without touching the counters or the file.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) { return; }
            var editor = document.Editor;

            // The counters are static too and are zeroed together with the list and the file, so
            // the RESULT line reflects this run only.
            Lines.Clear();
            _pass = 0;
            _fail = 0;
            ResetResultFile();

            // Metres per drawing unit, from INSUNITS; every expected value below is the raw
            // drawing-unit measure multiplied by this factor once per dimension.
            double metersPerUnit = TakeoffUnits.MetersPerUnit(
                (int)document.Database.Insunits);
            Line($"PHASE start INSUNITS={(int)document.Database.Insunits} mpu={metersPerUnit}");

            try
            {
                // If a check throws, the using block disposes the transaction without a commit,
                // which also discards the temporary objects, and the catch turns the exception
                // into a single FAIL line so the report is still produced.
                using (var tr = document.Database.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                    var keep = new List<ObjectId>(); // 本次创建的临时图元

                    // A 100-unit cube reused by the next five checks; their order matters because
                    // each writes or clears XData on this same solid, and the legacy-clear check
                    // ends by clearing all of it.
                    var solid = AppendBox(tr, space, 100, 100, 100);
                    keep.Add(solid.ObjectId);
                    Check_QtyRoundTrip(tr, solid);   // 写字段 -> 读回 -> 再写一次 -> 读回
                    Check_Measure(tr, solid, metersPerUnit);
                    Check_KindRoundTrip(tr, solid);
                    Check_Isolation(tr, solid);
                    Check_LegacyClear(tr, solid);
                    Check_Region(tr, space, keep, metersPerUnit);
                    Check_Curve(tr, space, keep, metersPerUnit);

                    tr.Abort(); // 临时图元一个不留
                }
            }
            catch (System.Exception ex)
            {
                Fail("unhandled", ex.GetType().Name + ": " + ex.Message);
            }

            Line($"RESULT pass={_pass} fail={_fail}");

            // The console report is built from the in-memory list, so it is complete even when
            // appending to the file failed.
            string report = string.Join(Environment.NewLine, Lines);
            editor.WriteMessage(Environment.NewLine + report + Environment.NewLine);
            // Returns either the file path or a failure message, and both are printed the same
            // way.
            string path = WriteResultFile(report);
            editor.WriteMessage("结果已写入：" + path + Environment.NewLine);
        }

        // --------------------------------------------------------------------
        // 1. 工程量字段读回：在同一事务里写入后马上读回，再写一次验证幂等。
        // --------------------------------------------------------------------
        private static void Check_QtyRoundTrip(Transaction tr, Solid3d solid)
        {
            // Flags = 3 is expected to read back with both Verified and Excluded set; the other
            // fields are compared one by one below, doubles within 1e-9.
            var write = new QtyTag
            {
                Code = "T-001",
                Name = "测试柱",
                Measure = 1,
                Quantity = 2.0,
                Thickness = 0.5,
                Unit = "m3",
                Flags = 3,
            };

            QtyTagStore.Write(tr, solid, write);
            // When nothing reads back there is nothing to compare, so the field assertions are
            // skipped and only one FAIL is counted.
            if (!QtyTagStore.TryRead(solid, out var read))
            {
                Fail("qty.read", "读不回来");
                return;
            }

            Ok("qty.has", QtyTagStore.Has(solid));
            Ok("qty.code", read.Code == "T-001", read.Code);
            Ok("qty.name", read.Name == "测试柱", read.Name);
            Ok("qty.measure", read.Measure == 1, read.Measure.ToString());
            Ok("qty.quantity", Math.Abs(read.Quantity - 2.0) < 1e-9, read.Quantity.ToString(CultureInfo.InvariantCulture));
            Ok("qty.thickness", Math.Abs(read.Thickness - 0.5) < 1e-9, read.Thickness.ToString(CultureInfo.InvariantCulture));
            Ok("qty.unit", read.Unit == "m3", read.Unit);
            Ok("qty.flags.verified", read.Verified);
            Ok("qty.flags.excluded", read.Excluded);

            // 幂等：同一对象再写一次，读回的仍是同一份记录。
            QtyTagStore.Write(tr, solid, write);
            Ok("qty.idempotent", QtyTagStore.TryRead(solid, out var reRead) && reRead.Code == "T-001");
        }

        // --------------------------------------------------------------------
        // 2. 计量引擎：Solid3d 体积、表面积、自动判定、按「个」计数、数量为 0。
        // --------------------------------------------------------------------
        private static void Check_Measure(Transaction tr, Solid3d solid, double metersPerUnit)
        {
            // 2.1 Solid3d 体积：100 单位边长的正方体 = 1e6 单位³，换算成 m³ 后乘数量
            var vol = new QtyTag { Measure = 1, Quantity = 2.0 };
            // This tag is passed straight to the engine and never written, so the result depends
            // only on the solid's geometry plus the tag's Measure and Quantity. Example: with mpu
            // 0.001 the expected value is 1e6 × 1e-9 × 2 = 0.002 m³.
            var volR = QtyMeasureEngine.Measure(solid, vol);
            double vExpect = 1e6 * metersPerUnit * metersPerUnit * metersPerUnit * 2.0;
            Ok("measure.volume.ok", volR.Ok, volR.Why);
            // A relative comparison, within one part in a million, so the tolerance scales with
            // the unit factor instead of being a fixed absolute bound.
            Ok("measure.volume.value", volR.Ok && Math.Abs(volR.Value - vExpect) / vExpect < 1e-6,
                $"{volR.Value:0.######} vs {vExpect:0.######}");
            Ok("measure.volume.unit", volR.Unit == "m3", volR.Unit);
            Ok("measure.volume.mode", volR.Mode == QtyMeasure.Volume, volR.Mode.ToString());

            // 2.2 Solid3d 表面积：只断言算得出正值
            var sa = new QtyTag { Measure = 2, Quantity = 1.0 };
            var saR = QtyMeasureEngine.Measure(solid, sa);
            Ok("measure.area.ok", saR.Ok, saR.Why);
            Ok("measure.area.value", saR.Ok && saR.Value > 0.0, saR.Value.ToString(CultureInfo.InvariantCulture));
            Ok("measure.area.unit", saR.Unit == "m2", saR.Unit);

            // 2.3 自动判定：Solid3d 体积优先
            var auto = new QtyTag();
            // A fresh tag with no Measure set exercises automatic selection, and for a solid the
            // expected pick is volume.
            var autoR = QtyMeasureEngine.Measure(solid, auto);
            Ok("measure.auto.solid=volume", autoR.Mode == QtyMeasure.Volume, autoR.Mode.ToString());

            // 2.4 按「个」计数：直接取数量
            var count = new QtyTag { Unit = "个", Quantity = 5.0 };
            // With the unit set to 个, the expected value is the Quantity itself, 5, whatever the
            // size of the cube.
            var countR = QtyMeasureEngine.Measure(solid, count);
            Ok("measure.count.ok", countR.Ok && Math.Abs(countR.Value - 5.0) < 1e-9, countR.Value.ToString(CultureInfo.InvariantCulture));
            Ok("measure.count.unit", countR.Unit == "个", countR.Unit);

            // 2.5 数量 <= 0 不允许直接算（返回 Ok=false 并给出原因，不算 0）
            var zero = new QtyTag { Quantity = 0.0 };
            var zeroR = QtyMeasureEngine.Measure(solid, zero);
            // Passes only if the engine both refuses and gives a non-empty reason; a zero result
            // reported with Ok true fails here.
            Ok("measure.zero.rejected", !zeroR.Ok && !string.IsNullOrEmpty(zeroR.Why), zeroR.Why);
        }

        // --------------------------------------------------------------------
        // 3. 构件识别标签：读写与类别回退
        // --------------------------------------------------------------------
        private static void Check_KindRoundTrip(Transaction tr, Solid3d solid)
        {
            // Each write is expected to replace the kind record on the same solid, so every
            // TryRead sees only the latest kind.
            ModelKindTagStore.Write(tr, solid, new ModelKindTag { Kind = "wall" });
            // The out value may be null when reading fails, hence the null checks before building
            // the detail text.
            Ok("kind.wall.behavior", ModelKindTagStore.TryRead(solid, out var wall) && wall.Behavior == KindBehavior.Wall,
                wall != null ? wall.Behavior.ToString() : null);

            ModelKindTagStore.Write(tr, solid, new ModelKindTag { Kind = "oil_tank" });
            Ok("kind.unknown→custom", ModelKindTagStore.TryRead(solid, out var unknown) && unknown.Behavior == KindBehavior.Custom,
                unknown != null ? unknown.Behavior.ToString() : null);

            ModelKindTagStore.Write(tr, solid, new ModelKindTag { Kind = string.Empty });
            // An empty kind is expected to read back as the literal custom.
            Ok("kind.empty→custom", ModelKindTagStore.TryRead(solid, out var empty) && empty.Kind == "custom", empty?.Kind);

            // 由模板写入的构件带 FromTemplate 出处标记
            ModelKindTagStore.WriteFromModel(tr, solid, "beam");
            // WriteFromModel is expected to set FromTemplate and map beam to the Beam behavior; no
            // detail is given on failure.
            Ok("kind.fromModel.flag", ModelKindTagStore.TryRead(solid, out var m)
                && m.FromTemplate && m.Behavior == KindBehavior.Beam, null);
        }

        // --------------------------------------------------------------------
        // 4. 隔离：在 Solid3d 上写一条外来记录，
        //    再经过写入、重写与移除，确认外来记录一条不少。
        // --------------------------------------------------------------------
        private static void Check_Isolation(Transaction tr, Solid3d solid)
        {
            // The solid already carries quantity and kind records from the earlier checks, so the
            // foreign record sits alongside them from the start.
            WriteForeignMark(tr, solid);
            Ok("isolation.present.before", HasForeignMark(solid));

            // 1) 写工程量与构件识别
            QtyTagStore.Write(tr, solid, new QtyTag { Code = "ISO-1", Name = "隔离测试" });
            ModelKindTagStore.Write(tr, solid, new ModelKindTag { Kind = "slab" });
            Ok("isolation.survives.qty+model", HasForeignMark(solid));

            // 2) 重写一次工程量
            QtyTagStore.Write(tr, solid, new QtyTag { Code = "ISO-2" });
            Ok("isolation.survives.qty.rewrite", HasForeignMark(solid));

            // 3) 只清工程量和构件识别
            QtyTagStore.Remove(tr, solid);
            Ok("isolation.remove.keeps.foreign", HasForeignMark(solid));
            Ok("isolation.remove.really.removed", !QtyTagStore.Has(solid));

            ModelKindTagStore.Remove(tr, solid);
            Ok("isolation.remove.model.keeps.foreign", HasForeignMark(solid));
            Ok("isolation.remove.model.really.removed", !ModelKindTagStore.Has(solid));
        }

        // --------------------------------------------------------------------
        // 5. 旧记录名的清理：按 "CADQTO_QTY" / "CADQTO_MODEL" 精确清理时，
        //    只清掉对应记录，其余记录与外来记录保留；清空全部 XData 后三者都没了。
        // --------------------------------------------------------------------
        private static void Check_LegacyClear(Transaction tr, Solid3d solid)
        {
            // The foreign mark is written again so this check does not depend on what the
            // isolation check left behind.
            WriteForeignMark(tr, solid);
            QtyTagStore.Write(tr, solid, new QtyTag { Code = "CLR-1" });
            ModelKindTagStore.Write(tr, solid, new ModelKindTag { Kind = "wall" });

            // Clearing under the name CADQTO_QTY must remove what QtyTagStore.Has detects, while
            // the kind and foreign records stay.
            XDataManager.ClearXData(solid, "CADQTO_QTY");
            Ok("clear.legacy.removed.qty", !QtyTagStore.Has(solid));
            Ok("clear.legacy.keeps.foreign", HasForeignMark(solid));
            Ok("clear.legacy.keeps.model", ModelKindTagStore.Has(solid));

            // The quantity record was just cleared, so it is rewritten, along with the foreign
            // mark, before the kind record is cleared in turn.
            WriteForeignMark(tr, solid);
            QtyTagStore.Write(tr, solid, new QtyTag { Code = "CLR-2" });
            XDataManager.ClearXData(solid, "CADQTO_MODEL");
            Ok("clear.legacy.removed.model", !ModelKindTagStore.Has(solid));
            Ok("clear.legacy.keeps.qty", QtyTagStore.Has(solid));
            Ok("clear.legacy.keeps.foreign.2", HasForeignMark(solid));

            // Clearing everything must take all three records, which shows the earlier keeps
            // passed because removal was selective and not because nothing was removed.
            XDataManager.ClearAllXData(solid);
            Ok("clear.all.removed.qty", !QtyTagStore.Has(solid));
            Ok("clear.all.removed.model", !ModelKindTagStore.Has(solid));
            Ok("clear.all.removed.foreign", !HasForeignMark(solid));
        }

        // --------------------------------------------------------------------
        // 6. Region：用矩形 Polyline 的 CreateFromCurves 拼出 Region，验证面积与体积模式
        // --------------------------------------------------------------------
        private static void Check_Region(
            Transaction tr, BlockTableRecord space, List<ObjectId> keep, double metersPerUnit)
        {
            // A null region means creation failed; one FAIL is recorded and the area and volume
            // assertions are skipped.
            var region = AppendRectRegion(tr, space, 100, 50); // 100 x 50 的矩形
            if (region == null) { Fail("region.create", "Region 建不出来"); return; }
            keep.Add(region.ObjectId);

            var auto = new QtyTag();
            var autoR = QtyMeasureEngine.Measure(region, auto);
            // Example: with mpu 0.001, the 5000 unit² rectangle is expected to give 0.005 m².
            double rExpect = 100.0 * 50.0 * metersPerUnit * metersPerUnit; // 单位² → m²
            Ok("region.auto=area", autoR.Mode == QtyMeasure.Area, autoR.Mode.ToString());
            Ok("region.area.value", autoR.Ok && Math.Abs(autoR.Value - rExpect) / rExpect < 1e-6,
                $"{autoR.Value:0.######} vs {rExpect:0.######}");

            // Region 没厚度：显式选「体积」要拒绝
            var region2 = new QtyTag { Measure = 1 };
            // Only Ok is asserted here; the reason is shown merely as detail.
            var region2R = QtyMeasureEngine.Measure(region, region2);
            Ok("region.volume.without.thickness.rejected", !region2R.Ok, region2R.Why);

            // 有厚度的 Region 才算体积：面积 × 厚度
            var region3 = new QtyTag { Measure = 1, Thickness = 10.0 };
            var region3R = QtyMeasureEngine.Measure(region, region3);
            // Thickness is in drawing units, so it is scaled once more: with mpu 0.001, 0.005 m² ×
            // 10 × 0.001 = 0.00005 m³.
            double vExpected2 = rExpect * 10.0 * metersPerUnit;
            Ok("region.volume.with.thickness", region3R.Ok && Math.Abs(region3R.Value - vExpected2) / vExpected2 < 1e-6,
                $"{region3R.Value:0.######} vs {vExpected2:0.######}");
        }

        // 7. 曲线长度：Line 自动判定为长度
        private static void Check_Curve(Transaction tr, BlockTableRecord space, List<ObjectId> keep, double metersPerUnit)
        {
            // 1000 单位长的 Line
            var line = new Autodesk.AutoCAD.DatabaseServices.Line();
            line.StartPoint = new Point3d(0, 0, 0);
            line.EndPoint = new Point3d(1000, 0, 0);

            line.SetDatabaseDefaults();
            space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            keep.Add(line.ObjectId);

            var tag = new QtyTag();
            var mode2 = QtyMeasureEngine.Measure(line, tag); // Line
            // Example: with mpu 0.001, the 1000-unit line is expected to measure 1 m.
            double lExpect = 1000.0 * metersPerUnit;
            Ok("curve.auto=length", mode2.Mode == QtyMeasure.Length, mode2.Mode.ToString());
            Ok("curve.length.value", mode2.Ok && Math.Abs(mode2.Value - lExpect) / lExpect < 1e-6,
                $"{mode2.Value:0.######} vs {lExpect:0.######}");
            Ok("curve.length.unit", mode2.Unit == "m", mode2.Unit);
        }

        // --------------------------------------------------------------------
        // 构造临时图元（事务中止时随之丢弃）
        // --------------------------------------------------------------------
        private static Solid3d AppendBox(Transaction tr, BlockTableRecord space, double x, double y, double z)
        {
            // CreateBox builds the box centred on the origin, which is why the translation below
            // is needed.
            var solid = new Solid3d();
            solid.CreateBox(x, y, z);
            // 平移半个边长，使一个角点落在原点
            solid.TransformBy(Matrix3d.Displacement(new Vector3d(x / 2.0, y / 2.0, z / 2.0)));
            // Adding the solid to the current space and the transaction makes it writable for the
            // XData calls and lets the abort discard it.
            solid.SetDatabaseDefaults();
            space.AppendEntity(solid);
            tr.AddNewlyCreatedDBObject(solid, true);
            return solid;
        }

        /// <summary>
        /// Returns a width-by-height region with one corner at the origin, already added to the
        /// current space and the transaction, or null when region creation yields nothing or
        /// throws.
        /// </summary>
        private static Region? AppendRectRegion(
            Transaction tr,
            BlockTableRecord space,
            double width,
            double height)
        {
            // The outline lives only in memory and is never added to the database; it serves
            // solely as input to CreateFromCurves.
            using var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(width, 0), 0, 0, 0);
            polyline.AddVertexAt(2, new Point2d(width, height), 0, 0, 0);
            polyline.AddVertexAt(3, new Point2d(0, height), 0, 0, 0);
            polyline.Closed = true;

            using var curves = new DBObjectCollection { polyline };
            Region? region = null;
            try
            {
                // Only the first region is kept; any others in the collection never enter the
                // database, so they are disposed here.
                var regions = Region.CreateFromCurves(curves);
                if (regions != null && regions.Count > 0)
                    region = regions[0] as Region;
                for (int i = 1; i < (regions?.Count ?? 0); i++)
                    regions![i]?.Dispose();
            }
            catch
            {
                region = null;
            }

            if (region == null) return null;

            region.SetDatabaseDefaults();
            space.AppendEntity(region);
            tr.AddNewlyCreatedDBObject(region, true);
            return region;
        }

        // --------------------------------------------------------------------
        // 外来记录：直接操作 ResultBuffer
        // --------------------------------------------------------------------

        // 在图元上追加一条「外来」XData（App 名 1001 + 串 1000 + 整数 1070）。
        private static void WriteForeignMark(Transaction tr, Entity entity)
        {
            // AutoCAD rejects XData under an application name that is not registered in the
            // drawing, so registration comes before the buffer is built.
            Model3DXData.EnsureRegApp(tr, entity.Database, TestAppId);

            // 保留原有的 XData，再追加外来记录
            var data = new List<TypedValue>();
            // The buffer read from XData is copied and then disposed; its records are sent back
            // together with the new one.
            var existing = entity.XData;
            if (existing != null)
            {
                foreach (var item in existing)
                    data.Add(item);

                existing.Dispose();
            }

            data.Add(new TypedValue(1001, TestAppId)); // AppName 组码 1001
            data.Add(new TypedValue(1000, "FOREIGN-1")); // 串字段 组码 1000
            data.Add(new TypedValue(1070, 42));  // 16 位整数字段 组码 1070

            // The entity must be open for write, which holds for the temporary solid created in
            // this transaction.
            using var buffer = new ResultBuffer(data.ToArray());
            entity.XData = buffer;
        }

        // 从 XData 读回外来记录是否还在
        private static bool HasForeignMark(Entity entity)
        {
            ResultBuffer? buffer = null;

            try
            {
                // Returns only the records under the test application name, or null when there are
                // none.
                buffer = entity.GetXDataForApplication(TestAppId);
                if (buffer == null) return false;

                bool hasString = false;
                bool hasNumber = false;

                foreach (var item in buffer)
                {
                    // Both the string and the 42 must be present; the 1070 value is converted
                    // because that group holds a 16-bit integer, not an int.
                    if (item.TypeCode == 1000 && item.Value is string s && s == "FOREIGN-1")
                        hasString = true;
                    else if (item.TypeCode == 1070 && Convert.ToInt32(item.Value, CultureInfo.InvariantCulture) == 42)
                        hasNumber = true;
                }

                return hasString && hasNumber;
            }
            catch
            {
                // A read error counts as the record being absent, so the caller's assertion fails
                // instead of the whole run aborting.
                return false;
            }
            finally
            {
                buffer?.Dispose();
            }
        }

        // --------------------------------------------------------------------
        // 结果收集 / 写文件（每条结果即时追加到文件）
        // --------------------------------------------------------------------

        private static int _pass;
        private static int _fail;

        /// <summary>
        /// Empties the result file at the start so the per-line appends build a fresh log for this
        /// run; file errors are ignored, and the report still reaches the command line.
        /// </summary>
        private static void ResetResultFile()
        {
            try
            {
                var dir = Path.GetDirectoryName(ResultPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // UTF-8 without a byte-order mark.
                File.WriteAllText(ResultPath, string.Empty, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts a pass, or hands over to Fail when the condition is false; the detail is usually
        /// the actual value, for comparison.
        /// </summary>
        private static void Ok(string name, bool condition, string? detail = null)
        {
            if (condition)
            {
                _pass++;
                Add("OK   " + name);
            }
            else Fail(name, detail);
        }

        private static void Fail(string name, string? detail)
        {
            _fail++;
            // The detail is appended after the arrow only when it is non-empty.
            Add("FAIL " + name + (string.IsNullOrEmpty(detail) ? string.Empty : "  → " + detail));
        }

        private static void Line(string text) => Add(text);

        /// <summary>
        /// Each line goes to the in-memory list and is appended to the file at once, so a crash
        /// midway still leaves the lines written so far; a failed append is ignored.
        /// </summary>
        private static void Add(string line)
        {
            Lines.Add(line);
            try { File.AppendAllText(ResultPath, line + Environment.NewLine, new UTF8Encoding(false)); } catch { }
        }

        private static string ResultPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CadQto", "qtytag_test.txt");

        /// <summary>
        /// Resolves the same path as ResultPath on its own and rewrites the file in full with the
        /// joined report, whose text matches what the appends produced.
        /// </summary>
        private static string WriteResultFile(string text)
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CadQto");
                Directory.CreateDirectory(dir);

                var path = Path.Combine(dir, "qtytag_test.txt");
                File.WriteAllText(path, text + Environment.NewLine, new UTF8Encoding(false));
                return path;
            }
            catch (Exception ex)
            {
                // On failure the message takes the place of the path, and Run prints it as is.
                return "（写文件失败：" + ex.Message + "）";
            }
        }
    }
}
