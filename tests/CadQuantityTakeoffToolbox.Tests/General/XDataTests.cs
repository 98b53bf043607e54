// The General module's XData and dictionary tools on the small drawing: overview, editor, cost
// parameters, component properties on the Properties palette, named-dictionary dump, registered
// applications, handles, XData dump, overflow check, clearing, dead links, link tree, highlight.
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Tests.Support;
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
            // The handler copies every grid row before closing the form; column 1 holds the handle
            // and column 3 the application names, which the assertion joins.
            using var ui = new Ui().On("XData 总览", f => { rows = Ui.Rows(f).ToArray(); f.Close(); });
            Job.Run("SUMMARY", "A");
            // Only 202 and 203 carry XData, so 201 is absent; 203 holds two applications, listed
            // comma-separated in one cell.
            Assert.Equal(new[] { "202 CADQTO_CIVIL", "203 ProjectCode, ComponentName" }, rows.Select(r => r[1] + " " + r[3]));
        }

        [Fact]
        public void SummaryOfTheSelectionListsOnlyTheSelectedEntities()
        {
            Job.OpenSample();
            string[][] rows = null;
            using var ui = new Ui().On("XData 总览", f => { rows = Ui.Rows(f).ToArray(); f.Close(); });
            // 201 is picked but holds no XData, so the selection summary still yields only 202.
            Job.Run("SUMMARY", "S", "201 202", "^C");
            Assert.Equal(new[] { "202 CADQTO_CIVIL" }, rows.Select(r => r[1] + " " + r[3]));
        }

        [Fact]
        public void EditorAddsAnApplicationColumnToThePickedEntities()
        {
            var doc = Job.OpenSample();
            // The handlers follow the dialog order: the editor opens the add-column dialog, that
            // dialog names the application Remark and gives its value, and then the editor is
            // confirmed.
            using var ui = new Ui()
                .On("XData 编辑器", f => Ui.Click(f, "添加应用列"))
                .On("添加应用列", f => { Ui.Set(f, "名称", "Remark"); Ui.Set(f, "值", "已核对"); Ui.Click(f, "确定"); })
                .On("XData 编辑器", f => Ui.Click(f, "确定"));
            Job.Run("XEDIT", "202 203");
            // Index 0 of an application's buffer is its 1001 name, so index 1 is the first value
            // written.
            foreach (var handle in new[] { "202", "203" })
                Assert.Equal("已核对", Job.Get(doc, handle).GetXDataForApplication("Remark").AsArray()[1].Value);
            // Adding Remark must leave 202's existing CADQTO_CIVIL value intact.
            Assert.Equal("QZ1", Job.Get(doc, "202").GetXDataForApplication("CADQTO_CIVIL").AsArray()[1].Value);
        }

        [Fact]
        public void CostParametersWriteTheEditedValuesAsXData()
        {
            var doc = Job.OpenSample();
            using var ui = new Ui().On("造价参数管理", f =>
            {
                var grid = f.Controls.OfType<System.Windows.Forms.DataGridView>().Single();
                // The code column is found by its header text rather than its position.
                grid.Rows[0].Cells[grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().First(c => c.HeaderText == "编码").Index].Value = "010101001";
                Ui.Click(f, "写入 XData");
                f.Close();
            });
            Job.Run("FZZJCS", "203");
            // FZZJCS keeps the row as a JSON string in its first value; the check expects no
            // whitespace between key and value.
            var json = (string)Job.Get(doc, "203").GetXDataForApplication("FZZJCS").AsArray()[1].Value;
            Assert.Contains("\"编码\":\"010101001\"", json);
        }

        [Fact]
        public void CostParametersKeepALongDescriptionWithinTheXDataStringLimit()
        {
            var doc = Job.OpenSample();
            // Each chunk is 19 characters but 51 UTF-8 bytes (three ASCII characters plus sixteen
            // three-byte CJK characters and punctuation marks), so six chunks make 306 bytes,
            // above the 255-byte cap on one 1000 string; the tool must split the text over several
            // strings and still return it whole.
            var description = string.Concat(Enumerable.Repeat("C30商品混凝土，泵送，含模板及支撑；", 6));
            string shown = null;
            // Finds the first row's cell under the 特征 header; both dialog passes use it.
            System.Windows.Forms.DataGridViewCell Cell(System.Windows.Forms.Form f)
            {
                var grid = f.Controls.OfType<System.Windows.Forms.DataGridView>().Single();
                return grid.Rows[0].Cells[grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().First(c => c.HeaderText == "特征").Index];
            }
            // The first run writes the description; the second reopens the same object to read
            // what the form loads back.
            using (new Ui().On("造价参数管理", f => { Cell(f).Value = description; Ui.Click(f, "写入 XData"); f.Close(); })) Job.Run("FZZJCS", "203");
            using (new Ui().On("造价参数管理", f => { shown = Cell(f).Value?.ToString(); f.Close(); })) Job.Run("FZZJCS", "203");
            // Only 1000 groups are strings, and each must stay within 255 UTF-8 bytes.
            var strings = Job.Get(doc, "203").GetXDataForApplication("FZZJCS").AsArray().Where(v => v.TypeCode == 1000).ToArray();
            Assert.All(strings, v => Assert.True(System.Text.Encoding.UTF8.GetByteCount((string)v.Value) <= 255));
            Assert.Equal(description, shown);
        }

        /// <summary>
        /// The switch is a toggle: clicking the same checkbox and confirming a second time turns
        /// the rows off, which the last assertion checks.
        /// </summary>
        [Fact]
        public void ComponentPropertiesShowOnThePropertiesPaletteUntilSwitchedOff()
        {
            // a solid with the polyline's component name shows the same rows (the rows are registered per class)
            var doc = Job.OpenSample("3DSOLID handle=2F1 xdata:ComponentName=\"1000:平整场地\" body=\"P[0,0,0;1,0,0;0,1,0;0,0,100;0,0,0;1,0,0;0,0,0 100,0,0 100,100,0 0,100,0]\"");
            using var ui = new Ui().On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
            Job.Run("BMAP");
            var rows = PropertiesPalette.RowsFor(Job.Get(doc, "203"));
            Assert.Contains(rows, r => r.Key == "构件名称" && r.Value == "平整场地");
            // Only the key sequences are compared: the solid has the polyline's component name, so
            // it gets the same rows.
            Assert.Equal(rows.Select(r => r.Key), PropertiesPalette.RowsFor(Job.Get(doc, "2F1")).Select(r => r.Key));
            ui.On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
            Job.Run("BMAP");
            Assert.Empty(PropertiesPalette.RowsFor(Job.Get(doc, "203")));
        }

        [Fact]
        public void CostParametersReadBackAValueWithAColonAndRefreshFromTheDrawing()
        {
            var doc = Job.OpenSample();
            string Cell(System.Windows.Forms.Form f, string header)
            {
                var grid = f.Controls.OfType<System.Windows.Forms.DataGridView>().Single();
                return grid.Rows[0].Cells[grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().First(c => c.HeaderText == header).Index].Value?.ToString();
            }
            using (new Ui().On("造价参数管理", f =>
            {
                var grid = f.Controls.OfType<System.Windows.Forms.DataGridView>().Single();
                // The name contains a colon, which must stay inside the stored value rather than
                // act as a separator.
                grid.Rows[0].Cells[grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().First(c => c.HeaderText == "名称").Index].Value = "1:2 水泥砂浆";
                Ui.Click(f, "写入 XData");
                f.Close();
            })) Job.Run("FZZJCS", "203");
            string shown = null, refreshed = null;
            using (new Ui().On("造价参数管理", f =>
            {
                shown = Cell(f, "名称");
                // With the form still open, the object's XData is rewritten directly with a new
                // name, so the refresh button has to re-read the drawing rather than reuse the
                // form's copy.
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ((Entity)tr.GetObject(Job.Get(doc, "203").ObjectId, OpenMode.ForWrite)).XData =
                        new ResultBuffer(new TypedValue(1001, "FZZJCS"), new TypedValue(1000, "{\"名称\":\"M5 砂浆\"}"));
                    tr.Commit();
                }
                Ui.Click(f, "刷新数据");
                refreshed = Cell(f, "名称");
                f.Close();
            })) Job.Run("FZZJCS", "203");
            Assert.Equal("1:2 水泥砂浆", shown);
            Assert.Equal("M5 砂浆", refreshed);
        }

        [Fact]
        public void ComponentPropertiesShowTheLibraryValuesOfTheObjectInItsOwnDrawing()
        {
            // The library record is keyed by component name and holds alternating key and value
            // strings; 203's component name is 平整场地, so its rows come from this record.
            var doc = Job.OpenSample("XRECORD dict=CadQuantityTakeoffToolbox.ComponentLibrary key=平整场地 data=\"1000:Feature;1000:三类土;1000:Unit;1000:m2;1000:Price;1000:4.5\"");
            using var ui = new Ui().On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
            Job.Run("BMAP");
            try
            {
                var rows = PropertiesPalette.RowsFor(Job.Get(doc, "203"));
                // Feature, Unit and Price appear under the palette keys 特征, 单位 and 单价.
                Assert.Equal(new[] { "三类土", "m2", "4.5" }, new[] { "特征", "单位", "单价" }.Select(k => rows.Single(r => r.Key == k).Value));
                // another drawing whose object 203 has another component name
                var other = Cad.Open(System.IO.File.ReadAllText(Job.SamplePath).Replace("xdata:ComponentName=\"1000:平整场地\"", "xdata:ComponentName=\"1000:挖一般土方\""));
                // The second drawing is the sample text with only the component name replaced, so
                // the row must come from the object's own database, not from the first drawing.
                Assert.Contains(PropertiesPalette.RowsFor(Job.Get(other, "203")), r => r.Key == "构件名称" && r.Value == "挖一般土方");
            }
            finally
            {
                // The toggle is clicked again in finally so the rows are switched off even when an
                // assertion fails; left on, a later test that toggles it would switch it off
                // instead of on.
                ui.On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
                Job.Run("BMAP");
            }
        }

        [Fact]
        public void ComponentPropertiesShowTheStoredInstanceParameter()
        {
            // UserParams nests each parameter as a 1002 brace list holding its name and a second
            // brace list holding its value; IsMeasured shows under the key 是否计量.
            var doc = Job.OpenSample("APPID name=UserParams\nLINE handle=2E3 start=0,0,0 end=1000,0,0 xdata:ComponentName=\"1000:平整场地\" xdata:UserParams=\"1002:{;1000:IsMeasured;1002:{;1000:否;1002:};1002:}\"");
            using var ui = new Ui().On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
            Job.Run("BMAP");
            try { Assert.Contains(PropertiesPalette.RowsFor(Job.Get(doc, "2E3")), r => r.Key == "是否计量" && r.Value == "否"); }
            finally
            {
                ui.On("BIM属性开关", f => { Ui.Click(f, "在属性栏显示构件的工程量属性"); Ui.Click(f, "确定"); });
                Job.Run("BMAP");
            }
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
            // The BillOfQuantities entry is reported as a subdictionary with two entries.
            Assert.Contains(dicts, r => r[1] == "CadQuantityTakeoffToolbox.BillOfQuantities" && r[2] == "子字典(2)");
            // ACAD is present in every drawing's registered-application table; the expected list
            // is in name order.
            Assert.Equal(new[] { "ACAD", "CADQTO_CIVIL", "ComponentName", "ProjectCode" }, apps.Select(r => r[1]));
        }

        [Fact]
        public void HandlesAndXDataOfThePickedObjectsAreListed()
        {
            Job.OpenSample();
            object[] listed = null;
            // The handle form's single list box holds one item per picked handle.
            using var ui = new Ui().On("关联句柄列表", f => { listed = Ui.All(f).OfType<ListBox>().Single().Items.Cast<object>().ToArray(); f.Close(); });
            // The command-line listing gives handle, type name and layer for each picked object.
            Assert.Contains("203  多段线  ROOM", Job.Run("TYJB", "202 203"));
            Assert.Equal(new object[] { "202", "203" }, listed);
            // The dump puts each application's name in a bracket header, followed by one line per
            // group code and value.
            Assert.Contains("[ProjectCode]\n  组码 1000: 010101001\n[ComponentName]\n  组码 1000: 平整场地", Job.Run("DUMPXDATA", "203"));
            // An empty selection is answered with a message.
            Assert.Contains("未选择图元。", Job.Run("TYJB", ""));
        }

        [Fact]
        public void OverflowCheckReportsTheObjectNearTheXDataLimit()
        {
            // 56 strings of 250 characters are 14,000 payload bytes; counting the rest of the
            // record the check reports 14120, under AutoCAD's 16 KB per-object XData limit but
            // flagged as near it.
            Job.OpenSample("APPID name=Remark\nLINE handle=2E2 start=0,0,0 end=1,0,0 xdata:Remark=" + string.Join(";", Enumerable.Repeat("1000:" + new string('x', 250), 56)));
            var report = Job.Run("XOF");
            Assert.Contains("2E2  直线  14120 字节（接近）", report);
            Assert.Contains("接近上限 1 个，超出 0 个", report);
        }

        [Fact]
        public void ClearRemovesTheNamedApplicationOrAllXDataOfTheSelection()
        {
            var doc = Job.OpenSample();
            Assert.Contains("未选择图元。", Job.Run("QCXDATA", ""));
            // Only 203 holds ProjectCode (202 has just CADQTO_CIVIL), so the count is 1 although
            // two objects were picked.
            Assert.Contains("已清除 1 个图元的 ProjectCode XData。", Job.Run("QCXDATA", "202 203", "ProjectCode"));
            // The remaining 1001 names show that ComponentName survived.
            Assert.Equal(new[] { "ComponentName" }, Job.Get(doc, "203").XData.AsArray().Where(v => v.TypeCode == 1001).Select(v => v.Value));
            // An empty application name clears all XData of both picked objects.
            Job.Run("QCXDATA", "202 203", "");
            Assert.Null(Job.Get(doc, "202").XData);
            Assert.Null(Job.Get(doc, "203").XData);
        }

        [Fact]
        public void LinkTreeShowsTheDeadLinksAndTheCleanupDropsThem()
        {
            // two quantity texts linking objects; 2FF is erased, so the second text's only link is dead
            var doc = Job.OpenSample("APPID name=LinkedHandles\nCIRCLE handle=2FF center=0,0,0 radius=100\n"
                + "TEXT handle=2E0 position=0,-2000,0 height=250 text=7 xdata:LinkedHandles=\"1002:{;1005:201;1005:202;1005:2FF;1002:}\"\n"
                + "TEXT handle=2E1 position=0,-2500,0 height=250 text=3 xdata:LinkedHandles=\"1002:{;1005:2FF;1002:}\"");
            Cad.Run("ERASE", "2FF");
            string[] tree = null;
            using var ui = new Ui().On("网络关系图", f =>
            {
                // Flattens the tree one level: each text node is followed by its link nodes, in
                // display order.
                tree = Ui.All(f).OfType<TreeView>().Single().Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>().Prepend(n)).Select(n => n.Text).ToArray();
                f.Close();
            });
            // Links are counted per reference: 201, 202 and 2FF from 2E0 plus 2FF again from 2E1
            // make 4, and both 2FF references are dead.
            Assert.Contains("2 个工程量文字，关联 4 个图元（失效 2 个）", Job.Run("WLGXT"));
            Assert.Equal(new[] { "2E0  7", "201  直线  WALL", "202  直线  WALL", "2FF  （已失效）", "2E1  3", "2FF  （已失效）" }, tree);
            // Each text loses one dead handle; 2E1, left with no links, loses its XData entirely,
            // while 2E0 keeps 201 and 202.
            Assert.Contains("清理失效 XData：2 个图元，移除 2 个失效句柄。", Job.Run("QLSXHDATA"));
            Assert.Equal(new[] { "201", "202" }, XDataManager.ReadLinkedHandles((Entity)Job.Get(doc, "2E0")));
            Assert.Null(Job.Get(doc, "2E1").XData);
        }

        [Fact]
        public void WritingAnApplicationAgainReplacesOnlyItsOwnData()
        {
            var doc = Job.OpenSample();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var room = (Entity)tr.GetObject(Job.Get(doc, "203").ObjectId, OpenMode.ForWrite);
                // 203 already holds ProjectCode, and UserParams is written twice; each write must
                // replace only that application's data.
                XDataManager.WriteStringXData(room, tr, "ProjectCode", "010101002");
                XDataManager.WritePairs(room, tr, "UserParams", new System.Collections.Generic.Dictionary<string, string> { ["IsMeasured"] = "是" });
                XDataManager.WritePairs(room, tr, "UserParams", new System.Collections.Generic.Dictionary<string, string> { ["IsMeasured"] = "否" });
                tr.Commit();
            }
            var entity = (Entity)Job.Get(doc, "203");
            Assert.Equal("010101002", XDataManager.ReadStringXData(entity, "ProjectCode"));
            // Skip(1) drops the 1001 application name; ComponentName is untouched by the other
            // writes.
            Assert.Equal(new[] { "平整场地" }, entity.GetXDataForApplication("ComponentName").AsArray().Skip(1).Select(v => v.Value));
            // The second UserParams write replaced the first rather than appending, leaving one
            // IsMeasured pair holding 否.
            Assert.Equal(new[] { "{", "IsMeasured", "{", "否", "}", "}" }, entity.GetXDataForApplication("UserParams").AsArray().Skip(1).Select(v => v.Value));
        }

        [Fact]
        public void HighlightSelectsTheObjectsThatCarryXData()
        {
            var doc = Job.OpenSample();
            // An empty application name matches any XData, which in the sample means 202 and 203.
            Assert.Contains("已选中并高亮 2 个带 XData 的图元。", Job.Run("GLXDataTY", ""));
            Job.Pump(1000);
            // The objects found must be left as the implied selection, readable through
            // SelectImplied.
            Assert.Equal(new[] { "202", "203" }, doc.Editor.SelectImplied().Value.GetObjectIds().Select(id => id.Handle.ToString()));
            // No sample object carries Remark, so only a message is printed.
            Assert.Contains("没有带该 XData 的图元。", Job.Run("GLXDataTY", "Remark"));
        }
    }
}
