// Terrain and earthwork (menu 2.x): a surface built from survey points, then analysed, compared
// with a design level, coloured, contoured, measured and graded; the grid earthwork palette.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;
using static CadQuantityTakeoffToolbox.Tests.Civil.CivilRig;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    public class CivilTerrainTests
    {
        /// <summary>
        /// Survey points of the plane z = 100 + 0.05x + 0.02y every 10 m over 100 × 100 m (metres),
        /// plus the extra lines given; the surface is built from all points (preselected with pickAll).
        /// </summary>
        private static string Terrain(string extra = "", bool pickAll = false)
        {
            var text = new StringBuilder("HEADER insunits=6\n");
            for (var i = 0; i <= 10; i++)
                for (var j = 0; j <= 10; j++)
                    text.Append(string.Format(CultureInfo.InvariantCulture, "POINT layer=GCD position={0},{1},{2}\n", i * 10, j * 10, 100 + 0.5 * i + 0.2 * j));
            var doc = Cad.Open(text + extra);
            if (pickAll) doc.Editor.SetImpliedSelection(((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().ToArray());
            AnswerPanels(Panel("曲面名称", "现状", "剔除畸形三角形", "否", "图面写统计文字", "0"));
            var log = Invoke("CADQTO_QM_JL");
            Assert.Contains("已写 1 个网格对象", log);
            return log;
        }

        [Fact]
        public void PickedBoundaryClipsTheSurfaceWithoutBeingSampled()
        {
            // The boundary's corners (z = 0 in the drawing) take the survey's height: 100.35 at 5,5 and 106.65 at 95,95.
            var log = Terrain("LWPOLYLINE handle=B4 layer=边界 closed=1 vertices=5,5;95,5;95,95;5,95\n", pickAll: true);
            Assert.Contains("边界 4 点", log);
            Assert.Contains("投影 8100.00 m²", log);
            Assert.Contains("高程 100.35~106.65 m", log);
        }

        /// <summary>Disposes the open palettes: a palette left open would be brought forward by the next run instead of a new result.</summary>
        private static System.Collections.Generic.List<System.Windows.Forms.Form> DropPalettes()
        {
            var palettes = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => !f.Modal).ToList();
            palettes.ForEach(f => f.Dispose());
            return palettes;
        }

        private static int Count<T>() where T : Entity
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            return space.Cast<ObjectId>().Count(id => tr.GetObject(id, OpenMode.ForRead) is T);
        }

        [Fact]
        public void SurveyPointsGiveCutAndFillAgainstADesignLevel()
        {
            Terrain();
            AnswerPanels(Panel("计算方式", "Plane", "设计标高（相对基准）", "103"));
            var log = Invoke("CADQTO_QM_TF", "last");
            // The surface lies above 103 m over 6000 m² (fill 9333.333 m³) and below it over 4000 m².
            Assert.Contains("挖方 4333.333 m³（4000.00 m²）｜填方 9333.333 m³（6000.00 m²）", log);
            Assert.Contains("零线", log);
            Assert.True(Count<Line>() > 0);
        }

        [Fact]
        public void AnalysisReportsSlopeAndDrawsContours()
        {
            Terrain();
            AnswerPanels(Panel("同时生成等高线", "1", "等高距", "1"));
            var log = Invoke("CADQTO_QM_FX", "last");
            Assert.Contains("投影面积 10000.00 m²", log);
            Assert.Contains("高程 100.00~107.00 m", log);
            Assert.Contains("等高线", log);
        }

        [Fact]
        public void ContoursAreDrawnAtTheInterval()
        {
            Terrain();
            AnswerPanels(Panel("等高距", "2"));
            var log = Invoke("CADQTO_QM_DGX", "last");
            Assert.Contains("标高 102.00~106.00 m", log);
        }

        [Fact]
        public void ColouringPaintsTheSurface()
        {
            Terrain();
            AnswerPanels(Panel("着色方式", "CutFill", "基准标高（挖填用）", "103"));
            Assert.Contains("已着色 1 个面", Invoke("CADQTO_QM_ZS", "last"));
        }

        [Fact]
        public void MeshVolumeAboveGroundLevel()
        {
            Terrain();
            AnswerPanels(Panel("计算方式", "Plane", "地面标高", "100"));
            // ∫(0.05x + 0.02y) over 100 × 100 m = 25000 + 10000 m³
            Assert.Contains("体积 35000.000 m³", Invoke("CADQTO_QM_JS", "last"));
        }

        [Fact]
        public void ClosedMeshAwayFromTheOriginIsMeasuredAsClosed()
        {
            // A 10 m cube of 3D faces, each seen counter-clockwise from outside, at (1000, 2000, 100).
            var faces = new[]
            {
                "0,0,0;0,1,0;1,1,0;1,0,0", "0,0,1;1,0,1;1,1,1;0,1,1", "0,0,0;1,0,0;1,0,1;0,0,1",
                "0,1,0;0,1,1;1,1,1;1,1,0", "0,0,0;0,0,1;0,1,1;0,1,0", "1,0,0;1,1,0;1,1,1;1,0,1",
            };
            var text = new StringBuilder("HEADER insunits=6\n");
            foreach (var face in faces)
                text.Append("3DFACE vertices=").Append(string.Join(";", face.Split(';').Select(p => p.Split(',').Select(double.Parse).ToArray())
                    .Select(p => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", 1000 + 10 * p[0], 2000 + 10 * p[1], 100 + 10 * p[2])))).Append('\n');
            Cad.Open(text.ToString());
            AnswerPanels(Panel("计算方式", "Closed"));
            Assert.Contains("体积 1000.000 m³（表面积 600.00 m²，12 面，方法 closed-divergence，闭合）", Invoke("CADQTO_QM_JS", "all"));
        }

        [Fact]
        public void NearestSurveyPointsOfAGridNodeFarFromTheSurveyAreFound()
        {
            // A .dat with Y and X the other way round puts nine survey points some 3500 km from the grid's nodes.
            var survey = new System.Collections.Generic.List<CadQuantityTakeoffToolbox.Features.Civil.SurveyPoint>();
            for (var i = 0; i <= 20; i += 10)
                for (var j = 0; j <= 20; j += 10)
                    survey.Add(new CadQuantityTakeoffToolbox.Features.Civil.SurveyPoint(3000000 + i, 500000 + j, 10));
            var index = new CadQuantityTakeoffToolbox.Features.Civil.PointSpatialIndex(survey);
            var search = System.Threading.Tasks.Task.Run(() => index.FindKNearest(500000, 3000000, 10));
            Assert.True(search.Wait(20000), "the search for the nearest points doesn't end");
            Assert.Equal(9, search.Result.Count);
        }

        [Fact]
        public void GradedPitReachesTheGroundAndIsMeasured()
        {
            Terrain("LWPOLYLINE handle=B1 layer=坑底 closed=1 vertices=40,40;60,40;60,60;40,60\n");
            AnswerPanels(Panel("坑底标高 (m)", "98", "每级坡高 (m)", "3", "坡率 1:m（m=水平/垂直）", "1", "坡顶平台宽 (m)", "1"));
            var log = Invoke("CADQTO_QM_FP");
            Assert.Contains("已放至地面", log);
            Assert.Contains("挖方", log);
        }

        [Fact]
        public void GridEarthworkOpensItsPalette()
        {
            Terrain("LWPOLYLINE handle=B2 layer=边界 closed=1 vertices=0,0;100,0;100,100;0,100\n");
            var log = Invoke("CADQTO_FGWTF", "B2", "20", "P", "layer=GCD", "P", "103", "N");
            var palette = DropPalettes();
            Assert.Contains("方格网土方计算完成", log);
            Assert.Contains("总挖方", log);
            Assert.NotEmpty(palette);
        }

        [Fact]
        public void GridEarthworkOnFewerPointsThanItsNeighboursReturns()
        {
            // Nine survey points on z = 10 + 0.1y over 20 × 20 m, design level 11 m (the interpolator asks for 10 neighbours).
            var text = new StringBuilder("HEADER insunits=6\nLWPOLYLINE handle=B3 layer=边界 closed=1 vertices=0,0;20,0;20,20;0,20\n");
            for (var i = 0; i <= 20; i += 10)
                for (var j = 0; j <= 20; j += 10)
                    text.Append($"POINT layer=GCD position={i},{j},{10 + j / 10}\n");
            Cad.Open(text.ToString());
            var log = Invoke("CADQTO_FGWTF", "B3", "10", "P", "layer=GCD", "P", "11", "N");
            DropPalettes();
            Assert.Contains("总挖方: 100.00 m³", log);
            Assert.Contains("总填方: 100.00 m³", log);
        }

        [Theory]
        // Four points on z = 10 + 0.1y (zero line y = 5); the triangle x + y ≤ 20 leaves one 20 m part cell:
        // fill = ∫(20 − y)(0.5 − 0.1y)dy over 0..5 = 22.92, cut = 33.33 + 22.92 = 56.25.
        [InlineData(10, 10, 12, 12, "56.25", "22.92")]
        // Heights 0 at (0,0), 1 at (20,0), −1 at (0,20): the zero line runs to (10,10), 100 m² × 1 / 3 each side.
        [InlineData(10.5, 11.5, 9.5, 10.5, "33.33", "33.33")]
        public void GridEarthworkSplitsAPartCellAtItsZeroLine(double z0, double z1, double z2, double z3, string cut, string fill)
        {
            // Ground at (0,0), (20,0), (0,20) and (20,20); design level 10.5 m.
            Cad.Open(string.Format(CultureInfo.InvariantCulture, "HEADER insunits=6\nLWPOLYLINE handle=B4 layer=边界 closed=1 vertices=0,0;20,0;0,20\n" +
                "POINT layer=GCD position=0,0,{0}\nPOINT layer=GCD position=20,0,{1}\nPOINT layer=GCD position=0,20,{2}\nPOINT layer=GCD position=20,20,{3}\n", z0, z1, z2, z3));
            var log = Invoke("CADQTO_FGWTF", "B4", "20", "P", "layer=GCD", "P", "10.5", "N");
            DropPalettes();
            Assert.Contains($"总挖方: {cut} m³", log);
            Assert.Contains($"总填方: {fill} m³", log);
        }

        [Fact]
        public void GridEarthworkCornerWithoutElevationFlagsItsPartCellAndTheRestIsComputed()
        {
            // Height 1 everywhere but NaN at (40,0): the whole cell (400) and the upper part cell (200) are cut.
            var result = new EarthworkGrid(new List<Point2D> { new Point2D(0, 0), new Point2D(40, 0), new Point2D(0, 40) }, 20,
                (x, y) => x > 30 ? double.NaN : 1, GridInterpolator.ConstantField(0)).Compute();
            Assert.Equal(600, result.TotalCut, 6);
            Assert.True(result.Cells.Single(c => c.I == 1).Extrapolated);
            // A whole cell of heights 1, NaN, −1, −1 keeps the triangle 1, −1, −1 (200 m²): cut 50 / 3, fill 250 / 3.
            result = new EarthworkGrid(new List<Point2D> { new Point2D(0, 0), new Point2D(20, 0), new Point2D(20, 20), new Point2D(0, 20) }, 20,
                (x, y) => x == 20 && y == 0 ? double.NaN : y > 10 ? -1 : 1, GridInterpolator.ConstantField(0)).Compute();
            Assert.Equal(50.0 / 3, result.TotalCut, 6);
            Assert.Equal(250.0 / 3, result.TotalFill, 6);
        }

        /// <summary>
        /// Grid earthwork (10 m, design level 10.95 m) over the boundary given, on 25 survey points of z = 10 + 0.1y + 0.02x:
        /// net = the boundary's area × (ground − 10.95) at its centroid.
        /// </summary>
        private static string GridEarthworkOver(string vertices)
        {
            var text = new StringBuilder($"HEADER insunits=6\nLWPOLYLINE handle=B5 layer=边界 closed=1 vertices={vertices}\n");
            for (var i = 0; i <= 20; i += 5)
                for (var j = 0; j <= 20; j += 5)
                    text.Append(string.Format(CultureInfo.InvariantCulture, "POINT layer=GCD position={0},{1},{2}\n", i, j, 10 + 0.1 * j + 0.02 * i));
            Cad.Open(text.ToString());
            var log = Invoke("CADQTO_FGWTF", "B5", "10", "P", "layer=GCD", "P", "10.95", "N");
            DropPalettes();
            return log;
        }

        [Fact]
        public void GridEarthworkPartCellReadsItsLeftEdgeFromTheTop() =>
            // (0,17) and (10,8.5) lie on cells' left edges: 170 m² × (10.70 − 10.95)
            Assert.Contains("净方量(挖-填): -42.50 m³", GridEarthworkOver("0,0;20,0;0,17"));

        [Fact]
        public void GridEarthworkBoundaryThroughACellCornerGivesThePartCellsVolume() =>
            // The hypotenuse passes (10,10): 200 m² × (10.80 − 10.95)
            Assert.Contains("净方量(挖-填): -30.00 m³", GridEarthworkOver("0,0;20,0;0,20"));

        [Fact]
        public void GridEarthworkBoundaryDrawnClockwiseGivesTheSameVolume() =>
            Assert.Contains("净方量(挖-填): -42.50 m³", GridEarthworkOver("0,0;0,17;20,0"));

        [Fact]
        public void GridEarthworkNotchBetweenACellsCornersMakesItAPartCell()
        {
            // The notch (13,20) (15,15) (17,20) leaves all four corners of the top right cell inside: 390 m²,
            // net = 400 × (11.20 − 10.95) − 10 × (11.1833 − 10.95) = 88.17.
            var log = GridEarthworkOver("0,0;20,0;20,20;17,20;15,15;13,20;0,20");
            Assert.Contains("整格: 3   部分格: 1", log);
            Assert.Contains("净方量(挖-填): 88.17 m³", log);
            Assert.Contains("总面积: 390.00 m²", log);
        }

        /// <summary>Grid earthwork (10 m) of one whole cell whose ground corners are given from (0,0) anticlockwise, design level 10.5 m.</summary>
        private static string GridEarthworkOfOneCell(double z0, double z1, double z2, double z3)
        {
            Cad.Open(string.Format(CultureInfo.InvariantCulture, "HEADER insunits=6\nLWPOLYLINE handle=B6 layer=边界 closed=1 vertices=0,0;10,0;10,10;0,10\n" +
                "POINT layer=GCD position=0,0,{0}\nPOINT layer=GCD position=10,0,{1}\nPOINT layer=GCD position=10,10,{2}\nPOINT layer=GCD position=0,10,{3}\n", z0, z1, z2, z3));
            var log = Invoke("CADQTO_FGWTF", "B6", "10", "P", "layer=GCD", "P", "10.5", "N");
            DropPalettes();
            return log;
        }

        [Fact]
        public void GridEarthworkCellWhoseFirstCornerIsLoneTakesThatCornerAsLone()
        {
            // Heights −0.5 at (0,0), else 0.5, 1.5, 0.5: the lone corner's pyramid 100 × 0.125 / 6 = 2.08 fill,
            // the rest 100 / 6 × (0.5 + 1.5 + 1 − 0.5) + 2.08 = 52.08 cut.
            var log = GridEarthworkOfOneCell(10, 11, 12, 11);
            Assert.Contains("总挖方: 52.08 m³", log);
            Assert.Contains("总填方: 2.08 m³", log);
        }

        [Fact]
        public void GridEarthworkCellWithAZeroCornerBesideTheLoneOneKeepsTheRestsVolume()
        {
            // Heights −0.5, 0.5 (lone), 0, −0.5: the lone corner's pyramid 100 × 0.125 / (6 × 0.5) = 4.17 cut,
            // the rest 100 / 6 × (0 + 0.5 + 1 − 0.5) + 4.17 = 20.83 fill.
            var log = GridEarthworkOfOneCell(10, 11, 10.5, 10);
            Assert.Contains("总挖方: 4.17 m³", log);
            Assert.Contains("总填方: 20.83 m³", log);
        }
    }
}
