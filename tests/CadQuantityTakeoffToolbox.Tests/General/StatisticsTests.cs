// The General module's statistics jobs on the small drawing: count, length, area, volume and number
// sum palettes (from the pick-first selection), quantity update and compare, quantity summary.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.General
{
    public class StatisticsTests
    {
        /// <summary>
        /// Each case gives the command shortcut, the title of the palette it opens and the expected
        /// rows as handle=value pairs in palette order. Handles the measure does not apply to give
        /// no row, so the length case lists only 201 to 204, 209, 20A and 20B.
        /// </summary>
        [Theory]
        [InlineData("JSTJ", "计数统计", "201=1.00 202=1.00 203=1.00 204=1.00 205=1.00 206=1.00 207=1.00 208=1.00 209=1.00 20A=1.00 20B=1.00 20C=1.00")]
        [InlineData("CDTJ", "长度统计", "201=4.00 202=3.00 203=14.00 204=1.57 209=1.00 20A=1.00 20B=3.00")]
        [InlineData("MJTJ", "面积统计", "203=12.00 204=0.20")]
        [InlineData("TJTJ", "体积统计", "20B=0.72")]
        [InlineData("SZQH", "数字求和", "205=12.50 206=7.50")]
        public void PaletteMeasuresThePickedEntities(string shortcut, string title, string expected)
        {
            var doc = Job.OpenSample();
            // Every entity id in current space is gathered so the command measures the whole
            // drawing as its pick-first selection.
            var all = ((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().ToArray();
            doc.Editor.SetImpliedSelection(all);
            Job.Run(shortcut);
            // The selection is emptied straight after the run so it does not carry into the
            // commands that follow.
            doc.Editor.SetImpliedSelection(new ObjectId[0]);
            var palette = Job.Window(title);
            Assert.NotNull(palette);
            var rows = Ui.Rows(palette);
            // Column 0 holds the entity handle and column 4 its value with two decimals; the
            // joined string also checks the row order.
            Assert.Equal(expected, string.Join(" ", rows.Select(r => r[0] + "=" + r[4])));
            palette.Hide();
        }

        [Fact]
        public void NumberSumSkipsAnErasedTextOnAUnitChangeAndKeepsTheUnitWhenReopened()
        {
            var doc = Job.OpenSample();
            // 205 goes into the palette first and is erased afterwards, while the palette still
            // lists it.
            var erased = Job.Get(doc, "205").ObjectId;
            doc.Editor.SetImpliedSelection(new[] { erased, Job.Get(doc, "206").ObjectId });
            Job.Run("SZQH");
            doc.Editor.SetImpliedSelection(new ObjectId[0]);
            var palette = Job.Window("数字求和");
            // The erase is committed in its own transaction before the unit changes, so the
            // recomputation meets an object that is really erased.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                tr.GetObject(erased, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            // The unit box is found by its 吨 (t) item rather than by its position among the
            // palette's combo boxes.
            System.Windows.Forms.ComboBox Unit(System.Windows.Forms.Form f) =>
                Ui.All(f).OfType<System.Windows.Forms.ComboBox>().First(c => c.Items.Cast<object>().Any(o => o.ToString() == "吨 (t)"));
            // Changing the unit makes the palette recompute; with 205 gone, the 206 row must still
            // come out at 7.50.
            Unit(palette).SelectedItem = Unit(palette).Items.Cast<object>().First(o => o.ToString() == "吨 (t)");
            Assert.Contains(Ui.Rows(palette), r => r[0] == "206" && r[4] == "7.50");
            palette.Hide();
            // Rerunning with an empty selection brings back the palette with the same title, where
            // the unit chosen before must still show.
            Job.Run("SZQH");
            palette = Job.Window("数字求和");
            Assert.Equal("吨 (t)", Unit(palette).Text);
            Unit(palette).SelectedIndex = 1;   // back to the drawing's millimetres
            palette.Hide();
        }

        [Fact]
        public void LengthTextStandsCentredOnThePointGiven()
        {
            var doc = Job.OpenSample();
            doc.Editor.SetImpliedSelection(new[] { Job.Get(doc, "201").ObjectId });
            Job.Run("CDTJ");
            doc.Editor.SetImpliedSelection(new ObjectId[0]);
            var palette = Job.Window("长度统计");
            // The point is queued before the click, so the placement prompt raised by 生成工程量 takes
            // it as the text position.
            Autodesk.AutoCAD.StandIn.CadSession.Input.PushFront(new[] { "0,4000" });
            Ui.Click(palette, "生成工程量");
            palette.Hide();
            // "4m", 2.5 high: 4 wide as the stand-in measures text; the left baseline half of that left and half the height down
            var text = ((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<DBText>().Last();
            Assert.Equal("4m", text.TextString);
            Assert.Equal(new Autodesk.AutoCAD.Geometry.Point3d(-2, 3998.75, 0), text.Position);
        }

        [Fact]
        public void QuantityUpdateComparesAQuantityTextWithItsChangedEntitiesAndAcceptsTheNewValue()
        {
            // a length text as the length palette writes it: linked to lines 201 (4 m) and 202 (3 m)
            var doc = Job.OpenSample("TEXT handle=2F0 layer=0 position=0,-3000,0 height=250 text=7m " +
                "xdata:LinkedHandles=\"1002:{;1005:201;1005:202;1002:}\" xdata:QuantityType=\"1002:{;1000:LengthSum;1002:}\" xdata:QuantityUnit=1000:m");
            Job.Shorten201(doc);
            var panel = Job.UpdateAll();
            var row = Ui.Rows(panel).Single();
            // Column 1 is the text's current value and column 2 the new one. The first word is
            // kept and ".00" and "m" are stripped, so "7.00 m" and "7m" both compare as "7".
            Assert.Equal(new[] { "7", "5" }, new[] { row[1], row[2] }.Select(v => v.Split(' ')[0].Replace(".00", "").Replace("m", "")).ToArray());
            // The handler closes the 更新对比 modal raised by 全部接受; ui.Done turns true once it has
            // run.
            using var ui = new Ui().OnModal("更新对比", f => f.Close());
            Ui.Click(panel, "全部接受");
            // Up to 50 pumps of 100 give the handler time to run before the text is checked.
            for (int i = 0; i < 50 && !ui.Done; i++) Job.Pump(100);
            // The accepted value keeps the text's own "m" spelling.
            Assert.Equal("5m", ((DBText)Job.Get(doc, "2F0")).TextString);
            panel.Hide();
        }

        [Fact]
        public void QuantityUpdateListsOnlyTheChangedAreaTextInItsOwnUnitSpelling()
        {
            // area texts as the area palette writes them, linked to the 12 m² room 203: one up to date, one not
            const string area = " xdata:LinkedHandles=\"1002:{;1005:203;1002:}\" xdata:QuantityType=\"1002:{;1000:AreaSum;1002:}\" xdata:QuantityUnit=1000:m^2\n";
            Job.OpenSample("TEXT handle=2F0 position=0,-3000,0 height=250 text=12m²" + area + "TEXT handle=2F1 position=0,-4000,0 height=250 text=13m²" + area);
            var panel = Job.UpdateAll();
            // 2F0 already reads 12m² and is left out. 2F1 lists 13 as current, 12 as new and m² as
            // its unit: the text's spelling, not the stored m^2.
            Assert.Equal("2F1 13 12 m²", string.Join(" | ", Ui.Rows(panel).Select(r => $"{r[0]} {r[1]} {r[2]} {r[4]}")));
            panel.Hide();
        }

        [Fact]
        public void QuantityUpdateKeepsEachTermOfAFormulaTextOfOneKind()
        {
            // an area formula as 生成计算式 writes it, over room 203 (12 m²) and room 2F1, grown since from 1 m² to 2 m²
            Job.OpenSample("LWPOLYLINE handle=2F1 layer=ROOM closed=1 vertices=5000,0;7000,0;7000,1000;5000,1000\n" +
                "MTEXT handle=2F0 location=0,-3000,0 height=250 contents=\"12m2 + 1m2 = 13m2\" xdata:LinkedHandles=\"1002:{;1005:203;1005:2F1;1002:}\" " +
                "xdata:QuantityType=\"1002:{;1000:AreaSum.Formula;1002:}\" xdata:QuantityUnit=1000:m^2\n");
            // Room 2F1 measures 2000 × 1000, so 2 m², and the sum becomes 12 + 2 = 14; each term
            // keeps its "m2" spelling.
            var panel = Job.UpdateAll();
            Assert.Equal("12m2 + 2m2 = 14", Ui.Rows(panel).Single()[2]);
            panel.Hide();
        }

        [Fact]
        public void QuantitySummaryTellsWhyThereIsNothingToSum()
        {
            // HZTJ finds nothing to sum in the sample drawing, and its output must give that
            // reason.
            Job.OpenSample();
            var output = Job.Run("HZTJ");
            Assert.Contains("没有可汇总的记录", output);
        }
    }
}
