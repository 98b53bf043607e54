// Alignment and road jobs of the Municipal module: the XLCX parameter palette, the horizontal and
// vertical curve commands (HPQX, ZQX), station/offset (ZHPC), profile and section sheets (ZDMX,
// DMTX), road earthwork (LDTF) and the alignment self-check (XLZJ), each run from its route.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Linear;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    public class AlignmentTests
    {
        /// <summary>A straight line north from the origin, 200 m long, level profile at 100 m.</summary>
        private static void OpenWithStraightAlignment()
        {
            MunicipalRig.Open("HEADER insunits=6\n");
            var db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            AlignmentStore.Write(tr, db, new AlignmentRecord
            {
                Id = "A1", Name = "测试线",
                Curves = new List<AlignmentPiRecord> { new() { X = 0, Y = 100 }, new() { X = 0, Y = 200 } },
                TailLength = 100,
                ProfileStartElevation = 100,
            });
            tr.Commit();
        }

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
            var palette = Application.OpenForms.Cast<Form>().Single(f => f.Text == "线路参数 (XLCX)");
            var controls = MunicipalRig.Flatten(palette).ToList();
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("名称", "一号路", "标识", "road1"));
            controls.OfType<Button>().Single(b => b.Text == "新建").PerformClick();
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
            var log = MunicipalRig.Invoke("CADQTO_HPQX", "B1", "500", "80", "1", "20", "0", "N");
            Assert.Contains("T=174.109  L=341.799", log);
            Assert.Contains("ZH K0+125.891", log);
            Assert.Single(Entities("CADQTO-线路-平曲线"));
        }

        [Fact]
        public void VerticalCurveElementsAreComputedFromGradePoints()
        {
            MunicipalRig.Open("HEADER insunits=6\n");
            var log = MunicipalRig.Invoke("CADQTO_ZQX", "0", "100", "200,104,5000;500,98,0", "0", "20", "0.1", "5", "0,0");
            Assert.Contains("R=5000  T=100  L=200  E=1", log);   // i1 = +2%, i2 = −2%
            Assert.Contains(Entities("CADQTO-线路-纵断面"), e => e is Polyline3d);
        }

        [Fact]
        public void StationAndOffsetOfAPickedPoint()
        {
            OpenWithStraightAlignment();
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
            var log = MunicipalRig.Invoke("CADQTO_XLZJ");
            foreach (var tag in new[] { "s.fill.left=48.75", "s.volume=19500", "wd.area.grows", "se.area.changes", "dt.ditch.points",
                "dt.ditch.volume", "rw.zone.inside", "rw.station.forced", "pv.area.reduce", "pv.volume.report", "gm.terrain.codec.chunks",
                "gm.earthwork.tin.volume", "dw.section.text.content" })
                Assert.Contains("OK   " + tag, log);
        }

        [Fact]
        public void RoadEarthworkOfAStraightFill()
        {
            // Flat 5 m + 1 m formation, fill slope 1:1.5, 5 m fill: 12 × 5 + 1.5 × 25 = 97.5 m² over 200 m.
            OpenWithStraightAlignment();
            var log = MunicipalRig.Invoke("CADQTO_LDTF", "5", "0", "1", "0", "1.5", "1", "H", "95", "20");
            Assert.Contains("填方 19500 m³　挖方 0 m³", log);
            Assert.Contains("地面缺失断面 0 / 11 个", log);
        }
    }
}
