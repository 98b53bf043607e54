// The General module's XData and dictionary tools on the small drawing: overview, editor, cost
// parameters, component properties on the Properties palette, named-dictionary dump, registered
// applications.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.General
{
    public class XDataTests
    {
        [Fact]
        public void SummaryListsTheEntitiesThatHoldXData()
        {
            Job.OpenSample();
            string[][] rows = null;
            using var ui = new Ui().On("XData 总览", f => { rows = Ui.Rows(f).ToArray(); f.Close(); });
            Job.Run("SUMMARY", "A");
            Assert.Equal(new[] { "202 CADQTO_CIVIL", "203 ProjectCode, ComponentName" }, rows.Select(r => r[1] + " " + r[3]));
        }

        [Fact]
        public void EditorAddsAnApplicationColumnToThePickedEntities()
        {
            var doc = Job.OpenSample();
            using var ui = new Ui()
                .On("XData 编辑器", f => Ui.Click(f, "添加应用列"))
                .On("添加应用列", f => { Ui.Set(f, "名称", "Remark"); Ui.Set(f, "值", "已核对"); Ui.Click(f, "确定"); })
                .On("XData 编辑器", f => Ui.Click(f, "确定"));
            Job.Run("XEDIT", "202 203");
            foreach (var handle in new[] { "202", "203" })
                Assert.Equal("已核对", Job.Get(doc, handle).GetXDataForApplication("Remark").AsArray()[1].Value);
            Assert.Equal("QZ1", Job.Get(doc, "202").GetXDataForApplication("CADQTO_CIVIL").AsArray()[1].Value);
        }

        [Fact]
        public void CostParametersWriteTheEditedValuesAsXData()
        {
            var doc = Job.OpenSample();
            using var ui = new Ui().On("造价参数管理", f =>
            {
                var grid = f.Controls.OfType<System.Windows.Forms.DataGridView>().Single();
                grid.Rows[0].Cells[grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().First(c => c.HeaderText == "编码").Index].Value = "010101001";
                Ui.Click(f, "写入 XData");
                f.Close();
            });
            Job.Run("FZZJCS", "203");
            var json = (string)Job.Get(doc, "203").GetXDataForApplication("FZZJCS").AsArray()[1].Value;
            Assert.Contains("\"编码\":\"010101001\"", json);
        }

        [Fact]
        public void ComponentPropertiesShowOnThePropertiesPaletteUntilSwitchedOff()
        {
            // a solid with the polyline's component name shows the same rows (the rows are registered per class)
            var doc = Job.OpenSample("3DSOLID handle=2F1 xdata:ComponentName=\"1000:平整场地\" body=\"P[0,0,0;1,0,0;0,1,0;0,0,100;0,0,0;1,0,0;0,0,0 100,0,0 100,100,0 0,100,0]\"");
            using var ui = new Ui().On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
            Job.Run("BMAP");
            var rows = PropertiesPalette.RowsFor(Job.Get(doc, "203"));
            Assert.Contains(rows, r => r.Key == "构件名称" && r.Value == "平整场地");
            Assert.Equal(rows.Select(r => r.Key), PropertiesPalette.RowsFor(Job.Get(doc, "2F1")).Select(r => r.Key));
            ui.On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
            Job.Run("BMAP");
            Assert.Empty(PropertiesPalette.RowsFor(Job.Get(doc, "203")));
        }

        [Fact]
        public void DictionaryDumpAndRegisteredApplicationsListWhatTheDrawingHolds()
        {
            Job.OpenSample();
            string[][] dicts = null, apps = null;
            using var ui = new Ui()
                .On("命名对象字典", f => { dicts = Ui.Rows(f).ToArray(); f.Close(); })
                .On("注册应用列表", f => { apps = Ui.Rows(f).ToArray(); f.Close(); });
            Job.Run("DUMPDICT");
            Job.Run("LCZCYY");
            Assert.Contains(dicts, r => r[1] == "CadQuantityTakeoffToolbox.BillOfQuantities" && r[2] == "子字典(2)");
            Assert.Equal(new[] { "ACAD", "CADQTO_CIVIL", "ComponentName", "ProjectCode" }, apps.Select(r => r[1]));
        }
    }
}
