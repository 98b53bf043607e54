/*
 * Tests the takeoff path from model members to bill lines, plus two pieces it relies on.
 * Model3DTakeoff.Build takes in-memory items, the specs and a callback that returns an item rule
 * for each component, then groups members into lines with per-member details. The other tests
 * drive the program through a drawing opened from text and queued prompt answers: the item-code
 * write-back that QuantitySummary.Scan reads, and CadPrompt.Pick's type filter. TakeoffCsv is
 * checked by writing a temp file, appending a bad row and reading it back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Takeoff;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;
using static CadQuantityTakeoffToolbox.Tests.Civil.CivilRig;

namespace CadQuantityTakeoffToolbox.Tests.Core
{
    public class TakeoffTests
    {
        /// <summary>
        /// The wall runs along x from the origin, so its volume is length × thickness × height in
        /// mm; WallItem("Q3", 1000, 200, 1000) gives 2e8 mm³, which is 0.2 m³; Handle and Code both
        /// carry the code so details can be traced back to their wall.
        /// </summary>
        private static Model3DItem WallItem(string code, double lengthMm, double thicknessMm, double heightMm) => new Model3DItem
        {
            Handle = code,
            Layer = "土建-墙",
            Component = new Model3DComponent
            {
                Kind = "wall", Code = code, StartPoint = new[] { 0.0, 0, 0 }, EndPoint = new[] { lengthMm, 0, 0 },
                Thickness = thicknessMm, Height = heightMm,
            },
        };

        [Fact]
        public void ModelTakeoffSumsLinesPerItemAndRoundsTheSumOnce()
        {
            // two walls of 0.0006 m³ each (each detail rounds up to 0.001) and one 0.2 m³ wall on another item
            var items = new[] { WallItem("Q1", 100, 60, 100), WallItem("Q2", 100, 60, 100), WallItem("Q3", 1000, 200, 1000) };
            // The callback sends Q3 to 010401003 and Q1 and Q2 to 010504001, so one line has a
            // single member and the other has two.
            var result = Model3DTakeoff.Build(items, new[] { CoreSpecs.Wall() }, c => c.Code == "Q3"
                ? new Model3DItemRule { Kind = "wall", ItemCode = "010401003", ItemName = "实心砖墙", Unit = "m3" }
                : new Model3DItemRule { Kind = "wall", ItemCode = "010504001", ItemName = "直形墙", Unit = "m3" });

            Assert.Empty(result.Unmatched);
            // The expected order puts 010401003 first even though Q3 is the last item given.
            Assert.Equal(new[] { "010401003", "010504001" }, result.Lines.Select(l => l.ItemCode));
            var concrete = result.Lines[1];
            Assert.Equal(2, concrete.Count);
            Assert.Equal(3, concrete.Decimals);
            Assert.Equal(0.001, concrete.Quantity, 12);           // 0.0012 rounded once, not 0.001 + 0.001
            Assert.Equal(0.2, result.Lines[0].Quantity, 12);
            // The details keep each member's own rounded quantity, while the line above rounds
            // only the sum.
            Assert.Equal(new[] { 0.001, 0.001, 0.2 }, result.Details.Select(d => d.Quantity));
            Assert.Equal(new[] { "Q1", "Q2", "Q3" }, result.Details.Select(d => d.Handle));
            // The text form is code, name, quantity at the line's decimals and unit, then the
            // member count in full-width parentheses.
            Assert.Equal("010504001 直形墙 0.001 m3（2 项）", concrete.ToString());
        }

        /// <summary>A volume unit written in Chinese keeps 3 decimals like m3: 0.2 m³ is not rounded to 0.</summary>
        [Theory]
        [InlineData("方")]
        [InlineData("立方米")]
        public void ModelTakeoffKeepsThreeDecimalsForChineseUnits(string unit)
        {
            // Only the unit text differs from the m3 case above, so any change in the result comes
            // from the unit alone.
            var result = Model3DTakeoff.Build(new[] { WallItem("Q3", 1000, 200, 1000) }, new[] { CoreSpecs.Wall() },
                c => new Model3DItemRule { Kind = "wall", ItemCode = "010401003", ItemName = "实心砖墙", Unit = unit });

            var line = Assert.Single(result.Lines);
            // At 0 decimals 0.2 would round to 0, so both the decimals and the quantity are
            // checked.
            Assert.Equal(3, line.Decimals);
            Assert.Equal(0.2, line.Quantity, 12);
        }

        /// <summary>The model takeoff writes its item code back onto the member, and the summary reads it from there.</summary>
        [Fact]
        public void ModelTakeoffWritesBackTheItemCodeThatTheSummaryReads()
        {
            // insunits=4 in the header sets the drawing to millimetres.
            var doc = Cad.Open("HEADER insunits=4\n");
            AnswerPanels(Panel("做法", "地砖", "做法厚度", "50", "完成面标高", "0", "构件编号", "DM1"));
            // A 5000 × 4000 mm rectangle is a 20 m² floor, which is the value checked below.
            Invoke("CADQTO_ZS_M_FLOOR", "Rect", "0,0", "5000,4000");
            // Only the takeoff command puts the item code on the floor member; the summary scan
            // afterwards finds 011102003 there.
            Invoke("CADQTO_ZS_M_SL");
            var line = Assert.Single(QuantitySummary.Scan(doc).Lines);
            Assert.Equal("011102003", line.ItemCode);
            Assert.Equal(20, line.Value, 6);
        }

        /// <summary>A pick limited to lines turns down the circle and takes the line given after it.</summary>
        [Fact]
        public void PickOfAnAllowedTypeRejectsOtherEntitiesAndTakesTheLine()
        {
            var doc = Cad.Open("HEADER insunits=4\nCIRCLE handle=2C center=0,0,0 radius=100\nLINE handle=2A start=0,0,0 end=4000,0,0\n");
            // The first answer picks the circle, which must be refused, and the second picks the
            // line.
            Autodesk.AutoCAD.StandIn.CadSession.Input.PushFront(new[] { "2C", "2A" });
            // Clears earlier output so that the check below sees only what the pick printed.
            Cad.TakeOutput();

            var result = CadQuantityTakeoffToolbox.PluginKit.CadPrompt.Pick(doc.Editor, "直线", typeof(Autodesk.AutoCAD.DatabaseServices.Line));

            Assert.Equal(Autodesk.AutoCAD.EditorInput.PromptStatus.OK, result.Status);
            Assert.Equal("2A", result.ObjectId.Handle.ToString());
            Assert.Contains("直线的类型不对", Cad.TakeOutput());
        }

        [Fact]
        public void ResultCsvReadsBackWhatWasWrittenAndNamesTheRowsItCannotRead()
        {
            // The folder has a fresh GUID name and this test does not create it.
            var path = Path.Combine(Path.GetTempPath(), "cadqto-" + System.Guid.NewGuid().ToString("N"), "result.csv");
            // The first name holds a comma and double quotes, so it only survives the round trip
            // if it is quoted and escaped.
            var lines = new List<TakeoffLine>
            {
                new TakeoffLine { ItemCode = "010502001", ItemName = "矩形柱, C30 \"商砼\"", Unit = "m3", Quantity = 1.5, Decimals = 3, Count = 2 },
                new TakeoffLine { ItemCode = "030108001", ItemName = "通风机", Unit = "台", Quantity = 2, Decimals = 0, Count = 2 },
            };
            TakeoffCsv.Write(path, lines);
            File.AppendAllText(path, "040101001,挖沟槽土方,m3,十二,1\n");

            var read = TakeoffCsv.Read(path);

            // The bad row is not read as a line; it is reported in Errors instead.
            Assert.Equal(2, read.Lines.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(lines[i].ItemCode, read.Lines[i].ItemCode);
                Assert.Equal(lines[i].ItemName, read.Lines[i].ItemName);
                Assert.Equal(lines[i].Unit, read.Lines[i].Unit);
                // Quantities are compared exactly, so the written text must parse back to the same
                // double.
                Assert.Equal(lines[i].Quantity, read.Lines[i].Quantity);
                Assert.Equal(lines[i].Decimals, read.Lines[i].Decimals);
                Assert.Equal(lines[i].Count, read.Lines[i].Count);
            }
            var error = Assert.Single(read.Errors);
            // The error names both the file line and the value that could not be read.
            Assert.Contains("第 4 行", error);
            Assert.Contains("十二", error);
        }
    }
}
