// MEP module, drawing jobs: takeoff (AZ_QT, AZ_XZ), text mask (AZ_WZZZ/AZ_QCMZ, AZ_SMZDK, the
// whole-drawing and self-check routes), gap extension (GKBC), rules, layer exclusion and self-check.
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Mep
{
    /// <summary>
    /// Each test opens MepSession.Drawing afresh with its own data folder, clicks routes with
    /// queued answers, and reads result.csv through MepSession.Quantity as text, lengths in metres
    /// to three decimals.
    /// </summary>
    public class MepDrawingTests
    {
        [Fact]
        public void WholeDrawingTakeoffWritesPipeLengthsAndBlockCounts()
        {
            MepSession.Open();
            MepSession.Click("CADQTO_AZ_QT");
            Assert.Equal("12.550", MepSession.Quantity("031001006"));   // 给水 5 + 3 + 2 + 2.55 m
            Assert.Equal("7.700", MepSession.Quantity("031001007"));    // 排水 4 + 3.7 m
            Assert.Equal("2", MepSession.Quantity("030108001"));        // 风机 ×2
            Assert.Equal("1", MepSession.Quantity("030109001"));        // 水泵 ×1
            // Nine matches the six pipe entities (A1, A2, A3, A4, C1, C2) plus the three inserts.
            Assert.Equal(9, MepSession.Read("details.csv").Split('\n').Count(l => l.Contains("安装")));
        }

        [Fact]
        public void SelectionTakeoffCountsOnlyTheSelectedPipes()
        {
            MepSession.Open();
            // The queued answer selects only the 排水 layer, so 给水 has no row and Quantity returns
            // "".
            MepSession.Click("CADQTO_AZ_XZ", "layer=排水-DN100");
            Assert.Equal("7.700", MepSession.Quantity("031001007"));
            Assert.Equal("", MepSession.Quantity("031001006"));
        }

        [Fact]
        public void TextMaskHidesTheLabelGapAndClearRestores()
        {
            MepSession.Open();
            // Answers OK to the window the mask command opens.
            Cad.CloseWindowsLater(result: DialogResult.OK);
            MepSession.Click("CADQTO_AZ_WZZZ", "all", "550");
            // Every original line has a length other than 450, so a 450 line can only be the
            // bridge over the 2000→2450 给水 gap. Together with the wipeout that makes two added
            // entities.
            var added = MepSession.Entities().Where(e => e is Wipeout || (e is Line l && l.Length == 450)).ToList();
            Assert.Equal(2, added.Count);
            Assert.Equal("CADQTO-TextMask", added.OfType<Wipeout>().Single().Layer);
            Assert.Equal("给水-DN50", added.OfType<Line>().Single().Layer);

            // Clearing removes the wipeout and the bridge line alike.
            Assert.Contains("已清除 2 个辅助图元", MepSession.Click("CADQTO_AZ_QCMZ"));
            Assert.DoesNotContain(MepSession.Entities(), e => e is Wipeout || (e is Line l && l.Length == 450));
        }

        [Fact]
        public void ScanReportsTheLabelGapWithoutDrawing()
        {
            MepSession.Open();
            var before = MepSession.Entities().Count;
            // Only the 给水 gap holds a label (E2 at 2030,4880); the 300 排水 gap has none, so one is
            // found. The unchanged entity count shows the scan draws nothing.
            Assert.Contains("发现 1 处文字断口", MepSession.Click("CADQTO_AZ_SMZDK", "550"));
            Assert.Equal(before, MepSession.Entities().Count);
        }

        [Fact]
        public void WholeDrawingTextMaskBridgesWithoutAskingAndTakeoffGainsTheGap()
        {
            MepSession.Open();
            MepSession.Click("CADQTO_AZ_WZZZ_ALL");
            MepSession.Click("CADQTO_AZ_QT");
            Assert.Equal("13.000", MepSession.Quantity("031001006"));   // 12.55 + the 0.45 bridge
        }

        [Fact]
        public void WholeDrawingTextMaskRunTwiceBridgesTheGapOnce()
        {
            MepSession.Open();
            MepSession.Click("CADQTO_AZ_WZZZ_ALL");
            // A second run must not add another bridge over the same gap.
            MepSession.Click("CADQTO_AZ_WZZZ_ALL");
            MepSession.Click("CADQTO_AZ_QT");
            Assert.Equal("13.000", MepSession.Quantity("031001006"));   // the 0.45 bridge counted once
        }

        [Fact]
        public void TextMaskSelfCheckPasses()
        {
            MepSession.Open();
            Assert.Contains("[文字遮罩·自检] 结论：通过", MepSession.Click("CADQTO_AZ_WZZZ_ZJ"));
        }

        [Fact]
        public void GapExtensionClosesTheGapBetweenTwoPipeLines()
        {
            MepSession.Open();
            Cad.CloseWindowsLater(result: DialogResult.OK);
            // Limits the extension to the 排水 layer, answered 550. The bridge spans the 300 gap,
            // starting where A3 ends at x = 4000.
            MepSession.Click("CADQTO_GKBC", "layer=排水-DN100", "550");
            var bridge = MepSession.Entities().OfType<Line>().Single(l => l.Layer == "CADQTO-GapBridge");
            Assert.Equal(300, bridge.Length, 6);
            Assert.Equal(4000, System.Math.Min(bridge.StartPoint.X, bridge.EndPoint.X), 6);
        }

        [Fact]
        public void ShowRulesWritesTheDefaultRuleFile()
        {
            MepSession.Open();
            // The rules file is written into the fresh data folder, so it holds the defaults.
            Assert.Contains("给水→031001006", MepSession.Click("CADQTO_AZ_GZ"));
            Assert.Contains("\"layerContains\": \"给水\"", MepSession.Read("rules.json"));
        }

        [Fact]
        public void ExcludedLayerLeavesTheTakeoff()
        {
            MepSession.Open();
            // Excluding the layer drops its 7.7 m from result.csv, and excluding it again only
            // reports that it is already listed.
            MepSession.Click("CADQTO_AZ_LH", "排水-DN100");
            MepSession.Click("CADQTO_AZ_QT");
            Assert.Equal("", MepSession.Quantity("031001007"));
            Assert.Contains("本来就在排除清单里", MepSession.Click("CADQTO_AZ_LH", "排水-DN100"));
        }

        [Fact]
        public void SelfCheckPassesAndWritesItsReport()
        {
            MepSession.Open();
            // The report file also goes to DataDir.
            Assert.Contains("[安装·自检] 结论：通过", MepSession.Click("CADQTO_AZ_ZJ"));
            Assert.Contains("[PASS] 风机 = 2 台", MepSession.Read("selfcheck.txt"));
        }
    }
}
