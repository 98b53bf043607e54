// Alignment and road jobs of the Municipal module: the XLCX parameter palette, the horizontal and
// vertical curve commands (HPQX, ZQX), station/offset (ZHPC), profile and section sheets (ZDMX,
// DMTX), road earthwork (LDTF), the alignment self-check (XLZJ), rebuild (XLREB), table export (XLDC),
// design check (GFJC) and the ground model (DMTJ), each run from its route.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Linear;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    /// <summary>
    /// Drawings come either from MunicipalRig.Open text, where insunits=6 means metres and 4 means
    /// millimetres, or from an AlignmentRecord written straight to the store; commands run through
    /// Invoke with their prompt answers in order, and the checks read the returned log or entities
    /// found by layer prefix.
    /// </summary>
    public class AlignmentTests
    {
        /// <summary>A straight line north from the origin, 200 m long, level profile at 100 m.</summary>
        private static void OpenWithStraightAlignment() => OpenWith(new AlignmentRecord
        {
            Id = "A1", Name = "测试线",
            Curves = new List<AlignmentPiRecord> { new() { X = 0, Y = 100 }, new() { X = 0, Y = 200 } },
            TailLength = 100,
            ProfileStartElevation = 100,
        });

        /// <summary>
        /// Writing inside a committed transaction leaves the record in the drawing database, where
        /// the commands run afterwards look it up.
        /// </summary>
        private static void OpenWith(AlignmentRecord record)
        {
            MunicipalRig.Open("HEADER insunits=6\n");
            var db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            AlignmentStore.Write(tr, db, record);
            tr.Commit();
        }

        /// <summary>
        /// Layers are matched by prefix, so CADQTO-线路 also takes layers such as CADQTO-线路-主点; only
        /// the current space is searched.
        /// </summary>
        private static List<Entity> Entities(string layerPrefix)
        {
            var db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            return space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                .Where(e => e.Layer.StartsWith(layerPrefix)).ToList();
        }

        [Fact]
        public void PaletteDefinesAnAlignmentAndBuildsIt()
        {
            MunicipalRig.Open("HEADER insunits=6\n");
            MunicipalRig.Invoke("CADQTO_XLCX");
            // Single fails unless exactly one open form has this title, so the palette must still
            // be showing after XLCX returns.
            var palette = Application.OpenForms.Cast<Form>().Single(f => f.Text == "线路参数 (XLCX)");
            var controls = MunicipalRig.Flatten(palette).ToList();
            // The name and id are queued before 新建 is clicked, because that click opens the panel
            // that asks for them.
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("名称", "一号路", "标识", "road1"));
            controls.OfType<Button>().Single(b => b.Text == "新建").PerformClick();
            // The profile grid is found by its six columns with 桩号 second, and the row's third
            // value becomes the stored elevation of 103.
            var profile = controls.OfType<DataGridView>().Single(g => g.Columns.Count == 6 && g.Columns[1].HeaderText == "桩号");
            profile.Rows.Add("1", "300", "103", "0");
            controls.OfType<Button>().Single(b => b.Text == "应用并重建").PerformClick();
            palette.Close();

            var stored = AlignmentStore.ReadAll(AcadApp.DocumentManager.MdiActiveDocument.Database).Single();
            Assert.Equal("一号路", stored.Name);
            Assert.Equal(2, stored.Curves.Count);
            Assert.Equal(103, stored.Profile.Single().Elevation);
            Assert.NotEmpty(Entities("CADQTO-线路"));
        }

        [Fact]
        public void HorizontalCurveElementsAreComputedFromATraverse()
        {
            // ZD(0,0) → JD1(0,300) → turn 30° right; R = 500, Ls = 80.
            MunicipalRig.Open("HEADER insunits=6\nLWPOLYLINE handle=B1 layer=导线 vertices=0,0;0,300;150,559.8076211\n");
            // B1 answers the traverse pick, followed by R = 500 and Ls = 80; the turn at JD1 is
            // 30° because atan(150/259.808) = 30°.
            var log = MunicipalRig.Invoke("CADQTO_HPQX", "B1", "500", "80", "1", "20", "0", "N");
            // T = (R + Ls²/24R)·tan15° + (Ls/2 − Ls³/240R²) = 500.533 × 0.26795 + 39.991 =
            // 174.109; L = 500 × π/6 + 80 = 341.799; ZH = 300 − 174.109 = 125.891, and the end is
            // 125.891 + 341.799 = 467.690.
            Assert.Contains("T=174.109  L=341.799", log);
            Assert.Contains("ZH K0+125.891", log);
            Assert.Contains("终点 K0+467.690", log);           // the last vertex only orients: the line ends at HZ
            Assert.Single(Entities("CADQTO-线路-平曲线"));
        }

        [Fact]
        public void StationTableOfAMillimetreDrawingKeepsTheIntervalInMetres()
        {
            // A straight 100 m traverse drawn in mm: the 20 m rows lie 20000 units apart.
            MunicipalRig.Open("HEADER insunits=4\nLWPOLYLINE handle=B1 layer=导线 vertices=0,0;0,100000;0,200000\n");
            var log = MunicipalRig.Invoke("CADQTO_HPQX", "B1", "500", "0", "1", "20", "0", "N");
            // The table path is read from the log text that follows 逐桩坐标表：.
            var table = File.ReadAllLines(Regex.Match(log, @"逐桩坐标表：(.+\.csv)").Groups[1].Value);
            Assert.Equal(7, table.Length);                       // header + 0, 20, …, 100 m
        }

        [Fact]
        public void SecondCurveIsStationedLessTheFirstCurvesShortfall()
        {
            // (0,0)-(100,0)-(150,86.603)-(250,86.603), R 50: each curve T 28.868, L 52.36, J 5.375.
            MunicipalRig.Open("HEADER insunits=6\nLWPOLYLINE handle=B1 layer=导线 vertices=0,0;100,0;150,86.60254037844386;250,86.60254037844386\n");
            var log = MunicipalRig.Invoke("CADQTO_HPQX", "B1", "50", "0", "1", "20", "0", "N");
            // JD2 lies 100 m past JD1, so its station is 100 + 100 − 5.375 = 194.625.
            Assert.Contains("JD2  K0+194.625", log);
            // HZ2 = 194.625 − 28.868 + 52.360 = 218.117, which lies on the last tangent y =
            // 86.603.
            Assert.Contains(Entities("CADQTO-线路-主点").OfType<DBText>(), t => t.TextString == "HZ K0+218.117" && System.Math.Abs(t.Position.Y - 86.603) < 1);
        }

        [Fact]
        public void McpAlignmentPutWithoutAzimuthStartsTowardTheFirstPi()
        {
            MunicipalRig.Open("HEADER insunits=6\n");
            // Only an id and two PIs are given, with no start point or azimuth.
            Assert.True(Mcp.Mcp.Call("alignment_put", new { id = "E1", curves = new[] { new { x = 200, y = 0 }, new { x = 500, y = 0 } } }).GetProperty("ok").GetBoolean());
            // Station 100 and offset 0 at the point 100,0 show that the line starts at the origin
            // and heads east toward the PI at 200,0.
            var at = Mcp.Mcp.Call("alignment_inverse", new { id = "E1", x = 100, y = 0 });
            Assert.Equal(100, at.GetProperty("station").GetDouble(), 6);
            Assert.Equal(0, at.GetProperty("offset").GetDouble(), 6);
        }

        [Fact]
        public void VerticalCurveElementsAreComputedFromGradePoints()
        {
            MunicipalRig.Open("HEADER insunits=6\n");
            // The profile starts at station 0 and 100 m, followed by grade points given as
            // station,elevation,radius: i1 = 4/200 = +2% and i2 = −6/300 = −2%, so ω = 0.04, L =
            // 5000 × 0.04 = 200, T = 100 and E = T²/2R = 1.
            var log = MunicipalRig.Invoke("CADQTO_ZQX", "0", "100", "200,104,5000;500,98,0", "0", "20", "0.1", "5", "0,0");
            Assert.Contains("R=5000  T=100  L=200  E=1", log);   // i1 = +2%, i2 = −2%
            Assert.Contains(Entities("CADQTO-线路-纵断面"), e => e is Polyline3d);
        }

        [Fact]
        public void VerticalCurveOverAGradePointWithoutACurveIsRefused()
        {
            // i1 = +2%, i2 = +10%, R = 1000: L = 80 runs 160–240, over the grade change at 230 (no curve there).
            MunicipalRig.Open("HEADER insunits=6\n");
            // i2 = (107 − 104)/30 = +10%, so ω = 0.08 and T = 40 on each side of 200.
            var log = MunicipalRig.Invoke("CADQTO_ZQX", "0", "100", "200,104,1000;230,107,0;500,98,0", "0", "20", "0.1", "5", "0,0");
            Assert.Contains("生成失败：竖曲线 1 与 2 重叠", log);
        }

        [Fact]
        public void StationAndOffsetOfAPickedPoint()
        {
            OpenWithStraightAlignment();
            // The point 5,120 lies 5 m east of the northbound line at y = 120, giving station 120
            // and offset right 5; H is the level profile's 100.
            var log = MunicipalRig.Invoke("CADQTO_ZHPC", "R", "5,120");
            Assert.Contains("里程 K0+120.000　偏距 右5 m", log);
            var label = Entities("CADQTO-线路-里程标注").OfType<DBText>().Single();
            Assert.Equal("K0+120.000  右5m  H=100", label.TextString);
        }

        [Fact]
        public void ProfileSheetIsDrawnIntoTheDrawing()
        {
            OpenWithStraightAlignment();
            var log = MunicipalRig.Invoke("CADQTO_ZDMX", "H", "95", "20", "", "", "", "", "0,-300");
            Assert.Contains("已出图元", log);
            Assert.NotEmpty(Entities("CADQTO-纵断面-设计线"));
            Assert.NotEmpty(Entities("CADQTO-纵断面-地面线"));
        }

        [Fact]
        public void SectionSheetIsDrawnIntoTheDrawing()
        {
            OpenWithStraightAlignment();
            var log = MunicipalRig.Invoke("CADQTO_DMTX", "D", "H", "95", "100", "", "", "", "", "", "0,-300");
            Assert.Contains("断面 3 个", log);                      // K0+000, K0+100, K0+200
            Assert.Equal(3, Entities("CADQTO-断面-图框").Count);
            Assert.NotEmpty(Entities("CADQTO-断面-填方"));
        }

        [Fact]
        public void SelfCheckConfirmsTheRoadSectionEngineByHand()
        {
            MunicipalRig.Open("HEADER insunits=6\n");
            // Each listed tag must be logged as passing, and the summary must count no failures.
            var log = MunicipalRig.Invoke("CADQTO_XLZJ");
            foreach (var tag in new[] { "s.fill.left=48.75", "s.volume=19500", "wd.area.grows", "se.area.changes", "dt.ditch.points",
                "dt.ditch.volume", "rw.zone.inside", "rw.station.forced", "pv.area.reduce", "pv.volume.report", "gm.terrain.codec.chunks",
                "gm.earthwork.tin.volume", "dw.section.text.content" })
                Assert.Contains("OK   " + tag, log);
            Assert.Contains(" fail=0", log);
        }

        [Fact]
        public void RoadEarthworkOfAStraightFill()
        {
            // Flat 5 m + 1 m formation, fill slope 1:1.5, 5.2 m fill: 12 × 5.2 + 1.5 × 5.2² = 102.96 m² over
            // 200 m; the toe lies where the slope meets the ground, 6 + 1.5 × 5.2 = 13.8 m out.
            OpenWithStraightAlignment();
            // Ground at 94.8 under the 100 m profile gives the 5.2 m fill, and 102.96 m² × 200 m =
            // 20592 m³.
            var log = MunicipalRig.Invoke("CADQTO_LDTF", "5", "0", "1", "0", "1.5", "1", "H", "94.8", "20");
            Assert.Contains("填方 20592 m³　挖方 0 m³", log);
            Assert.Contains("左 填 13.8 m", log);
            // Sections every 20 m over 200 m give 200/20 + 1 = 11, and every one of them finds
            // ground.
            Assert.Contains("地面缺失断面 0 / 11 个", log);
        }

        [Fact]
        public void CurvedAlignmentIsRebuiltExportedAndCheckedAgainstTheSpeedTable()
        {
            // ZD(0,0) → JD1(0,300) R = 500, Ls = 80, turning 30° right toward (150,559.8), as in the HPQX test:
            // T = 174.109, L = 341.799, ZH K0+125.891; the last PI only sets the direction, so the line ends at HZ.
            OpenWith(new AlignmentRecord
            {
                Id = "A2", Name = "弯道",
                Curves = new List<AlignmentPiRecord> { new() { X = 0, Y = 300, Radius = 500, Spiral = 80 }, new() { X = 150, Y = 559.8076211 } },
            });
            // A2 names the stored record to rebuild.
            Assert.Contains("已重建「弯道」", MunicipalRig.Invoke("CADQTO_XLREB", "", "A2"));
            var line = Entities("CADQTO-线路-平曲线").OfType<Polyline>().Single();
            // The line runs from the start to HZ, so its length is the ZH station 125.891 plus L =
            // 341.799.
            Assert.Equal(125.891 + 341.799, line.Length, 2);
            // Rebuilding records the new polyline's handle in the stored alignment.
            Assert.Equal(line.Handle.ToString(), AlignmentStore.ReadAll(AcadApp.DocumentManager.MdiActiveDocument.Database).Single().DisplayHandle);
            Assert.Contains(Entities("CADQTO-线路-主点").OfType<DBText>(), t => t.TextString == "ZH K0+125.891");

            var export = MunicipalRig.Invoke("CADQTO_XLDC");
            // The folder follows → in the log and the file name starts with the alignment's name,
            // so both are matched and then joined.
            var table = Path.Combine(Regex.Match(export, "→ (.+)").Groups[1].Value.Trim(), Regex.Match(export, @"弯道_直曲表_\S+\.csv").Value);
            // The row fields are PI, station, x, y, deflection 30°, side, R, Ls, T and L.
            Assert.Contains("JD1,K0+300.000,0,300,30,右,500,80,174.109,341.799", File.ReadAllText(table));

            // At 100 km/h R ≥ 700 m and Ls ≥ max(R/9, 85) m: both fail.
            var check = MunicipalRig.Invoke("CADQTO_GFJC", "100");
            // The shortfall is 700 − 500 = 200 m.
            Assert.Contains("JD1 圆曲线半径 500 m 小于 100 km/h 的一般值 700 m（差 200 m）", check);
            Assert.Contains("有 2 条错误项", check);
            var csv = Regex.Match(check, @"检查表：(.+\.csv)").Groups[1].Value;
            // R/9 = 55.6 m is under 85 m, so 85 is the minimum that the 80 m spiral fails, and the
            // error is logged at ZH.
            Assert.Contains("min-spiral,最小缓和曲线长,错误,K0+125.891,80,85,m", File.ReadAllText(csv));
        }

        [Fact]
        public void GroundModelIsBuiltFromElevationPointsAndStored()
        {
            // Four corner points and a level text on the plane z = 1 + 0.2·y; a note text is skipped.
            MunicipalRig.Open("HEADER insunits=6\nPOINT position=0,0,1\nPOINT position=10,0,1\nPOINT position=10,10,3\n" +
                "POINT position=0,10,3\nTEXT position=5,5,0 height=1 text=\"▽2.0\"\nTEXT position=5,1,0 height=1 text=\"说明\"\n");
            // all takes every object, and T1 and 现状地面 become the terrain's id and name.
            var log = MunicipalRig.Invoke("CADQTO_DMTJ", "all", "0", "T1", "现状地面");
            // There are five points: four POINT entities plus the ▽2.0 text; 说明 is reported as not
            // a number.
            Assert.Contains("高程点 5 个", log);
            Assert.Contains("1 个文字/属性内容不是数字", log);
            var terrain = TerrainStore.ReadAll(AcadApp.DocumentManager.MdiActiveDocument.Database).Single();
            // The centre point at 5,5 splits the square into four triangles.
            Assert.Equal(("T1", "现状地面", 5, 4), (terrain.Id, terrain.Name, terrain.Vertices.Count, terrain.Triangles.Count));
            // ▽2.0 at y = 5 lies on z = 1 + 0.2y, so every triangle stays on that plane and z at y
            // = 8 is 2.6.
            Assert.Equal(1 + 0.2 * 8, terrain.ToSurface().ZAt(2, 8), 6);
        }
    }
}
