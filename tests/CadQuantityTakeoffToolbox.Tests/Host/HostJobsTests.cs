// The start (NETLOAD → Initialize → features → ribbon) and the host's own jobs beside the feature
// routes: the classic menu, table OCR, ribbon tab switching.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.StandIn;
using Autodesk.Windows;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Host
{
    public class HostJobsTests
    {
        [Fact]
        public void StartActivatesTheFiveModulesAndARibbonButtonRunsItsJob()
        {
            // Start loads every module; the assertion takes the last dot segment of each loaded id
            // and sorts them, so id prefixes and load order do not matter.
            Cad.Start();
            Assert.Equal(new[] { "civil", "fitout", "general", "mep", "municipal" },
                FeatureRuntime.Current.Features.LoadedIds.Select(i => i.Split('.').Last()).OrderBy(i => i));
            // Walk descends into row panels, where buttons can be nested, and collects every
            // button it reaches.
            IEnumerable<RibbonButton> Walk(IEnumerable<RibbonItem> items) =>
                items.SelectMany(i => i is RibbonRowPanel row ? Walk(row.Items) : i is RibbonButton b ? new[] { b } : new RibbonButton[0]);
            var button = ComponentManager.Ribbon.Tabs.SelectMany(t => t.Panels).SelectMany(p => Walk(p.Source.Items))
                .First(b => b.Text == "长度统计");
            // Executing the handler directly runs the button's job; the job must open a palette
            // titled with its name and command.
            button.CommandHandler.Execute(button);
            var palette = General.Job.Window("长度统计 (CDTJ)");
            Assert.NotNull(palette);
            palette.Hide();
        }

        [Fact]
        public void RouteRunnerRunsATypedRoute()
        {
            // INSUNITS 4 means millimetres; the drawing holds no objects, so the summary route
            // finds nothing to total.
            Cad.Open("HEADER insunits=4\n");
            // The route name is queued at the front of input so Cmd_Run reads it as its answer;
            // earlier output is discarded first.
            CadSession.Input.PushFront(new[] { "hztj" });
            Cad.TakeOutput();
            ToolboxCommands.Cmd_Run();
            Assert.Contains("没有可汇总的记录", Cad.TakeOutput());
        }

        [Fact]
        public void SelfTestsReportTheFiveModules()
        {
            Cad.Start();
            Cad.TakeOutput();
            ToolboxCommands.SelfTestReport();
            var report = Cad.TakeOutput();
            // Exactly five result lines, one per module, are required; they are counted whether
            // they pass or fail.
            Assert.Equal(5, report.Split('\n').Count(l => l.StartsWith("[PASS]") || l.StartsWith("[FAIL]")));
            ToolboxCommands.FeatureManagerSelfTest();
            Assert.Contains("=== HOST-SMOKE START ===", Cad.TakeOutput());
        }

        [Fact]
        public void ClassicMenuIsLoadedOntoTheMenuBar()
        {
            Cad.Start();
            var menu = AcadComApplication.Instance.MenuBar.Menus.Single(m => m.Name == "CAD算量工具箱");
            Assert.Equal("CADQTO", menu.Parent.Name);
            // The macro cancels any running command twice before starting the toolbox runner.
            Assert.Contains(menu.Items, i => i.Macro == "^C^CCADQTO_RUN");
        }

        [Fact]
        public void TableOcrWithoutItsPackTellsHowToInstall()
        {
            Cad.Start();
            Cad.TakeOutput();
            ToolboxCommands.TableOcr();
            Assert.Contains("[表格OCR识别] 这是**可选功能包**，当前未安装", Cad.TakeOutput());
        }

        [Fact]
        public void ALoggedMessageShowsAllItsLinesOnTheCommandLine()
        {
            Cad.Open("HEADER insunits=4\n");
            var log = Civil.CivilRig.Invoke("CADQTO_TJ_LH", "WALL");
            // The exclusion is stored in a file under the civil rig's directory; deleting it keeps
            // it from affecting later tests.
            File.Delete(CadQuantityTakeoffToolbox.Takeoff.TakeoffExcludeStore.PathFor(Civil.CivilRig.Dir));
            // the exclusion's second line, on the command line and in the module log
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(log, "重新算量即生效").Count);
        }

        [Fact]
        public void UiTabSwitchesToTheRequestedTabThenCycles()
        {
            Cad.Start();
            var ribbon = ComponentManager.Ribbon;
            var a = new RibbonTab { Id = "T_A", Title = "测试页签甲" };
            var b = new RibbonTab { Id = "T_B", Title = "测试页签乙" };
            ribbon.Tabs.Add(a);
            ribbon.Tabs.Add(b);
            try
            {
                // UiTab reads the requested title from this temp file, matches it to the tab whose
                // title contains it, and deletes the file once used.
                var request = Path.Combine(Path.GetTempPath(), "cadqto_ui_tab.txt");
                File.WriteAllText(request, "页签甲");
                ToolboxCommands.UiTab();
                Assert.Same(a, ribbon.ActiveTab);
                Assert.False(File.Exists(request));
                // With no request file left, the next call moves on to the following tab.
                ToolboxCommands.UiTab();
                Assert.Same(b, ribbon.ActiveTab);
            }
            finally { ribbon.Tabs.Remove(a); ribbon.Tabs.Remove(b); }
        }
    }
}
