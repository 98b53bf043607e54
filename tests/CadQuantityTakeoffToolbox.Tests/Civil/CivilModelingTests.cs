// Member modelling (menus 3–4): each command's parameter dialog answered, its picks typed, the
// solid written with CADQTO_CIVIL data; the model takeoff prices what was modelled.
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;
using static CadQuantityTakeoffToolbox.Tests.Civil.CivilRig;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    public class CivilModelingTests
    {
        /// <summary>The newest entity of model space with its civil record.</summary>
        internal static (Entity Entity, CivilComponent Component) Newest()
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            // Last() takes the entity that model space lists last, which is taken to be the one
            // the command just appended. On an empty space, Last() throws.
            var entity = space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Last();
            // The result of TryRead is not checked. When the entity has no record, record stays
            // null and a null payload is passed to FromJson.
            CivilXData.TryRead(entity, out var record);
            return (entity, CivilComponentJson.FromJson(record?.Payload));
        }

        [Fact]
        public void ColumnBeamAndSlabFromTheirDialogsAreTakenOff()
        {
            // insunits=4 makes the drawing millimetres, so picks and dialog sizes are in mm while
            // the log reports m³ and m².
            Cad.Open("HEADER insunits=4\n");
            // AnswerPanels runs before Invoke because its timer fills the dialog only while the
            // command is waiting on it. The column gives 0.4 × 0.6 × 3 = 0.720 m³, and its
            // formwork is the 2 m perimeter × 3 m = 6.000 m².
            AnswerPanels(Panel("截面形式", "Rect", "截面宽", "400", "截面长", "600", "柱高", "3000", "柱底标高", "0", "柱纵筋根数", "4"));
            Assert.Contains("KZ1 已创建：0.720 m³，模板 6.000 m²", Invoke("CADQTO_TJ_M_ZHU", "0,0,0"));
            AnswerPanels(Panel("梁宽", "300", "梁高", "600"));
            // The beam as created is 6 × 0.3 × 0.6 = 1.080 m³. Its formwork covers both sides and
            // the bottom, (0.6 + 0.3 + 0.6) × 6 = 9.000 m², before the takeoff trims it to the
            // column face.
            Assert.Contains("KL1 已创建：1.080 m³，模板 9.000 m²", Invoke("CADQTO_TJ_M_LIANG", "0,0,3000", "6000,0,3000"));
            AnswerPanels(Panel("板顶标高", "3000", "板厚", "120"));
            // The "Rect" answer picks the rectangle mode, and two corners follow. The slab is 6 ×
            // 4 × 0.12 = 2.880 m³, and its formwork is the 24 m² underside.
            Assert.Contains("B1 已创建：2.880 m³，模板 24.000 m²", Invoke("CADQTO_TJ_M_BAN", "Rect", "0,0", "6000,4000"));

            var log = Invoke("CADQTO_TJ_M_SL");
            // The CADQTO_TJ_M_SL run above wrote this file into the civil data folder.
            var csv = File.ReadAllLines(Path.Combine(Dir, "模型算量.csv"));
            // The collection overload of Assert.Contains needs a CSV line equal to this whole
            // text, so quantities must be written with three decimals.
            Assert.Contains("010502001,矩形柱,m3,0.720,1", csv);
            // The beam runs to the column's face (GB 50854): 5.8 m × 0.3 × 0.6, sides and bottom 1.5 × 5.8.
            Assert.Contains("010503002,矩形梁,m3,1.044,1", csv);
            Assert.Contains("011702006,矩形梁模板,m2,8.700,1", csv);
            Assert.Contains("010505001,有梁板,m3,2.880,1", csv);
            Assert.Contains("011702014,有梁板模板,m2,24.000,1", csv);
            Assert.Contains("3 个构件", log);
        }

        /// <summary>
        /// Each row gives the route, the dialog's label/value pairs, the pick answers and the
        /// expected volume in m³. For example, the wall is 0.2 × 3 × 6 = 3.6 and the stair is 3 ×
        /// 2.5 × 0.15 = 1.125.
        /// </summary>
        public static TheoryData<string, string[], string[], double> Members => new()
        {
            { "CADQTO_TJ_M_QIANG", new[] { "墙厚", "200", "墙高", "3000" }, new[] { "0,0,0", "6000,0,0" }, 3.6 },
            { "CADQTO_TJ_M_LOUTI", new[] { "楼梯顶标高", "1500", "折算厚度", "150" }, new[] { "Rect", "0,0", "3000,2500" }, 1.125 },
            { "CADQTO_TJ_M_GZZ", new[] { "截面宽", "240", "截面长", "240", "柱高", "3000" }, new[] { "0,0,0" }, 0.1728 },
            { "CADQTO_TJ_M_QL", new[] { "圈梁宽", "240", "圈梁高", "180" }, new[] { "0,0,3000", "6000,0,3000" }, 0.2592 },
            { "CADQTO_TJ_M_GL", new[] { "过梁宽", "240", "过梁高", "180", "根数", "2" }, new[] { "0,0,2100", "1500,0,2100" }, 0.1296 },
            { "CADQTO_TJ_M_NEQ", new[] { "墙厚", "200", "墙高", "1200" }, new[] { "0,0,9000", "6000,0,9000" }, 1.44 },
            { "CADQTO_TJ_M_YP", new[] { "板厚", "120" }, new[] { "Rect", "0,0", "3000,1500" }, 0.54 },
            { "CADQTO_TJ_M_SS", new[] { "散水厚", "60" }, new[] { "Rect", "0,0", "10000,800" }, 0.48 },
            { "CADQTO_TJ_M_TJ", new[] { "折算厚度", "150" }, new[] { "Rect", "0,0", "3000,1200" }, 0.54 },
            { "CADQTO_TJ_M_DK", new[] { "板厚", "120" }, new[] { "Rect", "0,0", "1000,1000" }, 0.12 },
            // 坑口 3×3，深 1，45°：坑底 1×1，四棱台 1/6 × (9 + 4×4 + 1)
            { "CADQTO_TJ_M_JSK", new[] { "坑口宽", "3000", "坑口长", "3000", "坑深", "1000", "放坡角度", "45" }, new[] { "0,0,0" }, 26.0 / 6 },
            // 60°：收分 1/√3，坑底边 3 − 2/√3，中截面边 3 − 1/√3
            { "CADQTO_TJ_M_JSK", new[] { "坑口宽", "3000", "坑口长", "3000", "坑深", "1000", "放坡角度", "60" }, new[] { "0,0,0" },
              (9 + 4 * System.Math.Pow(3 - 1 / System.Math.Sqrt(3), 2) + System.Math.Pow(3 - 2 / System.Math.Sqrt(3), 2)) / 6 },
            { "CADQTO_TJ_M_HJD", new[] { "带宽", "800", "带厚", "120" }, new[] { "0,0,3000", "6000,0,3000" }, 0.576 },
            { "CADQTO_TJ_M_DJJC", new[] { "基础宽", "2000", "基础长", "2000", "基础高", "500" }, new[] { "0,0,0" }, 2.0 },
            { "CADQTO_TJ_M_TXJC", new[] { "条基宽", "600", "条基高", "300" }, new[] { "0,0,-1000", "6000,0,-1000" }, 1.08 },
            { "CADQTO_TJ_M_CT", new[] { "承台宽", "2400", "承台长", "2400", "承台高", "800" }, new[] { "0,0,-1000" }, 4.608 },
            { "CADQTO_TJ_M_ZH", new[] { "桩径", "600", "桩长", "12000" }, new[] { "0,0,-1800" }, System.Math.PI * 0.09 * 12 },
            { "CADQTO_TJ_M_FB", new[] { "筏板厚", "1200" }, new[] { "Rect", "0,0", "10000,8000" }, 96.0 },
            { "CADQTO_TJ_M_DC", new[] { "垫层厚", "100" }, new[] { "Rect", "0,0", "3000,3000" }, 0.9 },
            { "CADQTO_TJ_M_TF", new[] { "开挖深度", "3000" }, new[] { "Rect", "0,0", "10000,10000" }, 300.0 },
        };

        [Theory]
        [MemberData(nameof(Members))]
        public void EachMemberCommandBuildsItsSolid(string route, string[] panel, string[] picks, double volume)
        {
            Cad.Open("HEADER insunits=4\n");
            AnswerPanels(Panel(panel));
            var log = Invoke(route, picks);
            // F3 rounds the expected volume the same way the log does, so 26/6 becomes 4.333.
            Assert.Contains($"已创建：{volume:F3} m³", log);
            var (entity, component) = Newest();
            var solid = Assert.IsType<Solid3d>(entity);
            // The solid the factory built (one piece of the member's quantity) holds the same volume.
            Assert.Equal(volume, solid.MassProperties.Volume * 1e-9 * component.Quantity, 3);
        }

        /// <summary>With the default top elevation 0 the footing's or cap's top sits at the picked point.</summary>
        [Theory]
        [InlineData("CADQTO_TJ_M_DJJC", "基础高")]
        [InlineData("CADQTO_TJ_M_CT", "承台高")]
        public void FootingTopSitsAtThePickedPoint(string route, string heightLabel)
        {
            Cad.Open("HEADER insunits=4\n");
            // Only the height is answered, so every other field keeps its dialog default,
            // including the top elevation of 0.
            AnswerPanels(Panel(heightLabel, "500"));
            Invoke(route, "0,0,-1000");
            var e = Newest().Entity.GeometricExtents;
            // The top lands at the picked z of −1000, and the bottom lies 500 below at −1500.
            Assert.Equal(-1000, e.MaxPoint.Z, 6);
            Assert.Equal(-1500, e.MinPoint.Z, 6);
        }

        /// <summary>Dragging an upper-floor column's top grip up 1 m keeps its base: 3–6 m becomes 3–7 m.</summary>
        [Fact]
        public void TopGripDragOfAnUpperFloorColumnKeepsItsBase()
        {
            var doc = Cad.Open("HEADER insunits=4\n");
            // The base elevation of 3000, not the pick's z of 0, sets the column at 3000–6000.
            AnswerPanels(Panel("柱高", "3000", "柱底标高", "3000"));
            Invoke("CADQTO_TJ_M_ZHU", "0,0,0");
            var id = Newest().Entity.ObjectId;
            var grips = new GripDataCollection();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                Model3DGripOverrule.Instance.GetGripPoints((Entity)tr.GetObject(id, OpenMode.ForRead), grips, 1, 5, Vector3d.ZAxis, default);
            // Single throws unless exactly one Top grip is reported.
            var top = grips.OfType<Model3DGrip>().Single(g => g.Kind == Model3DGripKind.Top);
            // A 1000 mm drag along +Z raises the height from 3000 to 4000.
            Assert.Equal("竖向尺寸 3000 → 4000 mm", Model3DGripOverrule.SimulateDrag(doc, id, top, new Vector3d(0, 0, 1000)));
            var e = Newest().Entity.GeometricExtents;
            Assert.Equal(3000, e.MinPoint.Z, 6);
            Assert.Equal(7000, e.MaxPoint.Z, 6);
        }

        [Fact]
        public void GenericMemberAsksForTheKindThenRunsItsCommand()
        {
            Cad.Open("HEADER insunits=4\n");
            // The first panel answers the kind dialog with 独立基础. The second answers the footing
            // dialog that the chosen command then opens: 1 × 1 × 0.5 = 0.500 m³.
            AnswerPanels(Panel("构件类型", "独立基础"), Panel("基础宽", "1000", "基础长", "1000", "基础高", "500"));
            Assert.Contains("JC1 已创建：0.500 m³", Invoke("CADQTO_TJ_M", "0,0,0"));
            // the general tab's 通用建模 (MODEL) is the same flow
            AnswerPanels(Panel("构件类型", "独立基础"), Panel("基础宽", "2000", "基础长", "1000", "基础高", "500"));
            // The footing is 2 × 1 × 0.5 = 1.000 m³.
            Assert.Contains("已创建：1.000 m³", General.Job.Run("MODEL", "5000,0,0"));
        }
    }
}
