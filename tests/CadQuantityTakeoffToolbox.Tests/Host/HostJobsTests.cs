// The host's own jobs beside the feature routes: the classic menu, table OCR, ribbon tab switching.
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.StandIn;
using Autodesk.Windows;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Host
{
    public class HostJobsTests
    {
        [Fact]
        public void ClassicMenuIsLoadedOntoTheMenuBar()
        {
            Cad.Start();
            var menu = AcadComApplication.Instance.MenuBar.Menus.Single(m => m.Name == "CAD算量工具箱");
            Assert.Equal("CADQTO", menu.Parent.Name);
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
                var request = Path.Combine(Path.GetTempPath(), "cadqto_ui_tab.txt");
                File.WriteAllText(request, "页签甲");
                ToolboxCommands.UiTab();
                Assert.Same(a, ribbon.ActiveTab);
                Assert.False(File.Exists(request));
                ToolboxCommands.UiTab();
                Assert.Same(b, ribbon.ActiveTab);
            }
            finally { ribbon.Tabs.Remove(a); ribbon.Tabs.Remove(b); }
        }
    }
}
