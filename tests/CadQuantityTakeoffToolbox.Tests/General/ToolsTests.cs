// The General module's settings and tool jobs: unit settings, composite calculation and industry
// library query (signed-in jobs: the route refuses, the code behind the check is run directly), BIM
// parameters, component library, model tree, the module self-check, QTO maintenance and checks, and
// the module's API routes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.General;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.General
{
    /// <summary>
    /// Commands that need a sign-in are checked two ways: first the route's refusal text, then the
    /// code behind the check, reached directly or by reflection.
    /// </summary>
    public class ToolsTests
    {
        [Fact]
        public void UnitSettingsAskForSignInAndBehindItWriteTheDrawingUnit()
        {
            var doc = Job.OpenSample();
            // Without a sign-in, the command only reports the refusal.
            Assert.Contains("[UnitSettings] 需要先登录才能使用", Job.Run("UnitSettings"));
            // behind the sign-in check: the dialog, then the drawing unit it chose
            var commands = typeof(GeneralFeature).Assembly.GetType("CadQuantityTakeoffToolbox.Features.General.UnitSettingsCommands", true);
            // The dialog is a non-public nested type, so it is reached through reflection.
            var dialogType = commands.GetNestedType("UnitSettingsDialog", BindingFlags.NonPublic);
            // The constructor gets the drawing unit "mm" and the current unit settings.
            var dialog = (Form)Activator.CreateInstance(dialogType, "mm", Features.Sdk.Panels.UnitSettings.Current);
            // The handler picks 米 (m) and confirms, so ShowModalDialog returns OK.
            using var ui = new Ui().On("单位设置", f => { Ui.Click(f, "米 (m)"); Ui.Click(f, "确定"); });
            Assert.Equal(DialogResult.OK, Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog));
            // SetDatabaseUnit is static and non-public; it receives the drawing unit the dialog
            // exposes.
            commands.GetMethod("SetDatabaseUnit", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { doc.Database, dialogType.GetProperty("SelectedDrawingUnit").GetValue(dialog) });
            Assert.Equal(UnitsValue.Meters, doc.Database.Insunits);
        }

        [Fact]
        public void CompositeCalculationAsksForSignInAndItsCalculatorEvaluates()
        {
            Job.OpenSample();
            Assert.Contains("需要先登录才能使用", Job.Run("FHJS"));
            // (3.2 × 4.5 + 1.2) × 2 = (14.4 + 1.2) × 2 = 31.2, compared to 9 decimals.
            Assert.Equal(31.2, CompositeCalculationPanel.Evaluate("(3.2*4.5+1.2)*2"), 9);
            // An expression ending in an operator throws SyntaxErrorException instead of returning
            // a value.
            Assert.Throws<System.Data.SyntaxErrorException>(() => CompositeCalculationPanel.Evaluate("3.2*"));
        }

        [Fact]
        public void CompositeWpfPanelHostsTheCalculatorTheWpfWay()
        {
            // The WPF panel's content is a WindowsFormsHost whose child is the WinForms
            // calculator.
            var host = Assert.IsType<System.Windows.Forms.Integration.WindowsFormsHost>(new CompositeCalcPanel().Content);
            Assert.IsType<CompositeCalculationPanel>(host.Child);
        }

        [Fact]
        public void CompositeTextKeepsItsExpressionWhenTheQuantityUpdateRecomputesIt()
        {
            var doc = Job.OpenSample();
            using var form = new Form();
            form.Controls.Add(new CompositeCalculationPanel());
            form.Show();
            Autodesk.AutoCAD.StandIn.CadSession.Input.PushFront(new[] { "201", "202", "0,-3000" });
            // The one editable box holds the number that 加入数字 adds.
            Ui.All(form).OfType<TextBox>().Single(t => !t.ReadOnly).Text = "2";
            foreach (var button in new[] { "长度", "*", "加入数字", "+", "长度", "生成工程量" }) Ui.Click(form, button);   // "4m*2+3m = 11m"
            // 201 drops to 2 m, so the recomputed value is 2 × 2 + 3 = 7.
            Job.Shorten201(doc);
            var panel = Job.UpdateAll();
            // The new value repeats the expression with the new length and the fresh total.
            Assert.Equal("2m*2+3m = 7", Ui.Rows(panel).Single()[2]);
            panel.Hide();
        }

        [Fact]
        public void IndustryLibraryQueryAsksForSignInAndBehindItBrowsesThePlainLibrary()
        {
            Job.OpenSample();
            Assert.Contains("[清单检索] 需要先登录才能使用", Job.Run("QDJC"));
            // The handler fills these while the modal dialog is open, and they are checked after
            // it closes.
            string[] provinces = null, categories = null;
            using var ui = new Ui().On("行业清单检索", f =>
            {
                var boxes = Ui.All(f).OfType<ComboBox>().ToList();   // 地区, 行业, 专业, …
                provinces = boxes[0].Items.Cast<object>().Select(o => o.ToString()).ToArray();
                // Choosing a region and the first specialty fills the category tree that is read
                // next.
                boxes[0].SelectedItem = "广东省";
                boxes[2].SelectedIndex = 0;
                categories = Ui.All(f).OfType<TreeView>().Single().Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                f.Close();
            });
            IndustryLibraryQueryCommand.Run();
            // Ordinal sorting makes the expected order independent of culture.
            Assert.Equal(new[] { "全国", "广东省" }, provinces.OrderBy(p => p, StringComparer.Ordinal));
            Assert.NotEmpty(categories);
            var encrypted = Path.Combine(Job.TempDir(), "x.db");
            File.WriteAllBytes(encrypted, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17 });
            // LibCrypto.IsEncrypted takes this 17-byte file as encrypted, and DecryptFile throws
            // InvalidDataException carrying RefusedMessage instead of returning data.
            Assert.True(LibCrypto.IsEncrypted(encrypted));
            Assert.Equal(LibCrypto.RefusedMessage, Assert.Throws<InvalidDataException>(() => LibCrypto.DecryptFile(encrypted)).Message);
        }

        [Fact]
        public void BimParametersAddAUserParameterToTheDrawing()
        {
            var doc = Job.OpenSample();
            // The main window adds a type parameter. The name dialog is matched by being modal
            // with a 参数名 field, since its title is not checked, and then the main window saves.
            using var ui = new Ui()
                .On("BIM参数管理", f => Ui.Click(f, "新增类型参数"))
                .When("", f => f.Modal && Ui.Find(f, "参数名") != null, f => { Ui.Set(f, "参数名", "混凝土等级"); Ui.Click(f, "确定"); })
                .On("BIM参数管理", f => Ui.Click(f, "保存"));
            Job.Run("BIMCSGL");
            // The added column is a user column, not a system one, with Nature 1.
            var added = ProjectParameterManager.LoadColumns(doc.Database).Single(c => c.Name == "混凝土等级");
            Assert.False(added.IsSystem);
            Assert.Equal(1, added.Nature);
        }

        /// <summary>Stored parameter settings (v3 records): the WBS system column and the user columns named.</summary>
        private static string Settings(string dict, params string[] users) =>
            "XRECORD dict=" + dict + " key=0_settings data=\"1000:__ver;1070:3;1000:WBS编码;1070:1;1070:1;1070:0;1000:Wbs;1000:g0;1000:Text;1070:0;1000:;1000:系统参数;1000:"
            + string.Concat(users.Select((u, i) => $";1000:{u};1070:0;1070:1;1070:0;1000:{u};1000:g{i + 1};1000:Text;1070:1;1000:;1000:类型参数;1000:")) + "\"";

        /// <summary>
        /// The parameter window has a grid and a modal message with the same title has none;
        /// handlers tell them apart this way.
        /// </summary>
        private static bool HasGrid(Form f) => Ui.All(f).OfType<DataGridView>().Any();

        [Fact]
        public void BimParametersMoveFromTheOldBillDictionaryWithoutTheLegacyKey()
        {
            // Here the settings sit in the old BillOfQuantities dictionary.
            var doc = Job.OpenSample(Settings("CadQuantityTakeoffToolbox.BillOfQuantities", "强度等级"));
            Assert.Equal(new[] { "WBS编码", "强度等级" }, ProjectParameterManager.LoadColumns(doc.Database).Select(c => c.Name));
            // The second read must give the same two columns, so moving the settings neither loses
            // nor repeats them.
            Assert.Equal(new[] { "WBS编码", "强度等级" }, ProjectParameterManager.LoadColumns(doc.Database).Select(c => c.Name));
        }

        [Fact]
        public void BimParametersKeepGridEditsWhenAParameterIsAdded()
        {
            var doc = Job.OpenSample(Settings("CadQuantityTakeoffToolbox.Params", "强度等级", "抗渗等级"));
            using var ui = new Ui()
                .On("BIM参数管理", f =>
                {
                    var grid = Ui.All(f).OfType<DataGridView>().Single();
                    // Row 0 is the WBS system column, so rows 1 and 2 are the two user columns.
                    grid.Rows[1].Cells["Name"].Value = "混凝土强度";
                    grid.Rows[2].Cells["Hide"].Value = true;
                    // The grid edits are made before the add, and the add must not discard them.
                    Ui.Click(f, "新增类型参数");
                })
                .When("", f => f.Modal && Ui.Find(f, "参数名") != null, f => { Ui.Set(f, "参数名", "浇筑部位"); Ui.Click(f, "确定"); })
                .On("BIM参数管理", f => Ui.Click(f, "保存"));
            Job.Run("BIMCSGL");
            var cols = ProjectParameterManager.LoadColumns(doc.Database);
            // The rename stays, the hidden 抗渗等级 stays, and the new parameter is appended last.
            Assert.Equal(new[] { "WBS编码", "混凝土强度", "抗渗等级", "浇筑部位" }, cols.Select(c => c.Name));
            Assert.False(cols.Single(c => c.Name == "抗渗等级").Visible);
        }

        [Fact]
        public void BimParametersWithTwoEqualNamesReopenForTheRename()
        {
            var doc = Job.OpenSample(Settings("CadQuantityTakeoffToolbox.Params", "强度等级", "抗渗等级"));
            // The three handlers cover the grid window, then the duplicate-name message, then the
            // grid window shown again.
            using var ui = new Ui()
                .When("BIM参数管理", f => HasGrid(f), f =>
                {
                    var grid = Ui.All(f).OfType<DataGridView>().Single();
                    grid.Rows[1].Cells["Name"].Value = "等级";
                    grid.Rows[2].Cells["Name"].Value = "等级";
                    grid.Rows[2].Cells["Hide"].Value = true;
                    // Saving with two columns named 等级 is refused with a message, and the grid
                    // window opens again.
                    Ui.Click(f, "保存");
                })
                .When("BIM参数管理", f => f.Modal && !HasGrid(f), f => f.Close())   // 参数名「等级」重复
                .When("BIM参数管理", f => HasGrid(f), f =>
                {
                    // The hide flag set before the refused save is still in place when the row is
                    // renamed.
                    Ui.All(f).OfType<DataGridView>().Single().Rows[2].Cells["Name"].Value = "抗渗";
                    Ui.Click(f, "保存");
                });
            Job.Run("BIMCSGL");
            var cols = ProjectParameterManager.LoadColumns(doc.Database);
            // After the rename the names are unique and the save goes through; 抗渗 keeps its hidden
            // flag.
            Assert.Equal(new[] { "WBS编码", "等级", "抗渗" }, cols.Select(c => c.Name));
            Assert.False(cols.Single(c => c.Name == "抗渗").Visible);
        }

        [Fact]
        public void BimParametersListAnImportedDataTypeAndStoreTheIntegerChoice()
        {
            // Replace turns the first user column's data type from Text to Length.
            var doc = Job.OpenSample(Settings("CadQuantityTakeoffToolbox.Params", "长度参数", "件数").Replace("g1;1000:Text", "g1;1000:Length"));
            object[] items = null;
            using var ui = new Ui().When("BIM参数管理", f => HasGrid(f), f =>
            {
                var grid = Ui.All(f).OfType<DataGridView>().Single();
                // The DataType combo's items are copied out so the test can check they include the
                // imported type.
                items = ((DataGridViewComboBoxColumn)grid.Columns["DataType"]).Items.Cast<object>().ToArray();
                // The choice is shown as 整数 and stored as Integer.
                grid.Rows[2].Cells["DataType"].Value = "整数";
                Ui.Click(f, "保存");
            });
            Job.Run("BIMCSGL");
            // A cell value outside its combo's items raises the grid's data error.
            Assert.Contains("Length", items);
            // Types come back one per column: Text for the system column, the imported Length,
            // then the chosen Integer.
            Assert.Equal(new[] { "Text", "Length", "Integer" }, ProjectParameterManager.LoadColumns(doc.Database).Select(c => c.DataType));
        }

        [Fact]
        public void SharedParameterImportSkipsTheMetaHeader()
        {
            var doc = Job.OpenSample();
            var file = Path.Combine(Job.TempDir(), "shared.txt");
            // The file is written as UTF-16 and holds a META header row before the group and
            // parameter rows.
            File.WriteAllText(file, "# This is a Revit shared parameter file.\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\nGROUP\t1\t类型参数\r\n"
                + "*PARAM\tGUID\tNAME\tDATATYPE\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\nPARAM\t5e2b8c1a-0d3f-4a7e-9b61-2f4c8d0e1a37\t强度等级\tTEXT\t1\t1\t\t1\r\n", System.Text.Encoding.Unicode);
            // The file dialog gets the path, and the result message 共享参数 is closed.
            using var ui = new Ui().On("导入共享参数", f => Ui.File(f, file)).OnModal("共享参数", f => f.Close());
            ProjectParameterManager.ImportSharedParams();
            // Only the PARAM row adds a column, and the META row must add none.
            Assert.Equal("强度等级", ProjectParameterManager.LoadColumns(doc.Database).Last().Name);
            Assert.DoesNotContain(ProjectParameterManager.LoadColumns(doc.Database), c => c.Name.Contains("META"));
        }

        [Fact]
        public void ComponentLibraryNewComponentGoesToTheDrawingAndTheProjectLibrary()
        {
            var doc = Job.OpenSample();
            var excel = ComponentLibraryExcel.ExcelPath;
            // The project library's Excel file is kept here and written back in finally, so the
            // test leaves it as it found it.
            var kept = File.ReadAllBytes(excel);
            try
            {
                using var ui = new Ui()
                    .On("构件库", f => Ui.Click(f, "新建构件"))
                    .On("新建构件", f =>
                    {
                        var boxes = Ui.All(f).OfType<TextBox>().ToList();
                        // The first box is the name and the second the conversion value; the name
                        // is stored without its space.
                        boxes[0].Text = "HRB400 Φ12";
                        boxes[1].Text = "0.888kg/m";
                        Ui.Click(f, "确定");
                    })
                    .On("构件库", f => Ui.Click(f, "保存"))
                    .OnModal("构件库", f => f.Close());
                Job.Run("GJK");
                Assert.Contains(ComponentLibraryExcel.ReadProject(), c => c.Name == "HRB400Φ12" && c.Values["Conv"] == "0.888kg/m");
                using var tr = doc.Database.TransactionManager.StartTransaction();
                // The drawing's copy is a key in the ComponentLibrary dictionary under the
                // named-objects dictionary.
                var dict = (DBDictionary)tr.GetObject(((DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead)).GetAt("CadQuantityTakeoffToolbox.ComponentLibrary"), OpenMode.ForRead);
                Assert.True(dict.Contains("HRB400Φ12"));
            }
            finally { File.WriteAllBytes(excel, kept); }
        }

        [Fact]
        public void ComponentLibraryDeletedComponentLeavesTheDrawingOnSave()
        {
            var doc = Job.OpenSample("XRECORD dict=CadQuantityTakeoffToolbox.ComponentLibrary key=HRB400Φ12 data=\"1000:Conv;1000:0.888kg/m\"\n" +
                "XRECORD dict=CadQuantityTakeoffToolbox.ComponentLibrary key=HRB400Φ14 data=\"1000:Conv;1000:1.21kg/m\"");
            // HRB400Φ12 is selected and deleted. The confirmation with the same title but no 删除构件
            // button gets Yes, the window with 保存 saves, and the later modal without 保存 is closed.
            using var ui = new Ui()
                .On("构件库", f =>
                {
                    var grid = Ui.All(f).OfType<DataGridView>().Single();
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "HRB400Φ12").Cells[0];
                    Ui.Click(f, "删除构件");
                })
                .When("构件库", f => f.Modal && Ui.Find(f, "删除构件") == null, f => f.DialogResult = DialogResult.Yes)
                .When("构件库", f => Ui.Find(f, "保存") != null, f => Ui.Click(f, "保存"))
                .When("构件库", f => f.Modal && Ui.Find(f, "保存") == null, f => f.Close());
            Job.Run("GJK");
            Job.Pump();
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var dict = (DBDictionary)tr.GetObject(((DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead)).GetAt("CadQuantityTakeoffToolbox.ComponentLibrary"), OpenMode.ForRead);
            Assert.False(dict.Contains("HRB400Φ12"));
            // Only the deleted record leaves the dictionary; HRB400Φ14 stays.
            Assert.True(dict.Contains("HRB400Φ14"));
        }

        [Fact]
        public void ModelTreeSaysWhenTheDrawingHasNoModelledComponents()
        {
            Job.OpenSample();
            Job.Run("MXXS");
            var palette = Job.Window("项目模型树");
            // The sample drawing holds no modelled components.
            Assert.True(Ui.Shows(palette, "当前图纸没有建模构件"));
            palette.Hide();
        }

        [Fact]
        public void SelfCheckPassesWithEveryMenuEntryBound()
        {
            Job.OpenSample();
            // Only log text written after this point is searched, so earlier runs cannot satisfy
            // the check.
            var before = Job.Log.Length;
            Job.Run("MKZJ");
            Assert.Contains("[通用·自检] 通过：48 条路由；", Job.Log.Substring(before));
        }

        [Fact]
        public void QtoMaintenanceAndTagVerifyRunTheirChecks()
        {
            Job.OpenSample();
            // With an empty answer, the output reports QTOINITTYPES scanning 0 components in the
            // sample.
            Assert.Contains("QTOINITTYPES → 扫描 0 个构件", Job.Run("QTOFIX", ""));
            Assert.Contains("RESULT pass=48 fail=0", Job.Run("QTOTAG"));
        }

        [Fact]
        public void TypeCodesKeepTheirCodesWhenTheCodesPromptIsCancelled()
        {
            var doc = Job.OpenSample();
            // Codes are set first so the cancelled prompt has something to keep.
            Assert.True(CadQuantityTakeoffToolbox.Modeling3D.QtoMaintenance.SetCodes(doc.Database, "civil.wall", "wall", new[] { "010401001" }).Ok);
            // ^C cancels at the codes prompt, after Codes and civil.wall have been answered.
            Job.Run("QTOFIX", "Codes", "civil.wall", "^C");
            Assert.Equal(new[] { "010401001" }, CadQuantityTakeoffToolbox.Modeling3D.Model3DTypeLibrary.Get(doc.Database, "civil.wall").Codes);
        }

        [Fact]
        public void SolidChecksReadGripsDragAFaceAndReportClashes()
        {
            var doc = Job.OpenSample("3DSOLID handle=2F1 layer=COL body=\"P[8600,0,0;600,0,0;0,400,0;0,0,3000;0,0,0;1,0,0;0,0,0 1,0,0 1,1,0 0,1,0]\"");
            var grips = Job.Run("QTOGRIP", "20B");
            Assert.Contains("通用夹点 7 个", grips);
            // The PosX grip sits at X 8600 with axis (1,0,0), and 20B spans 600 along X.
            Assert.Matches(@"PosX  \(8600,[^)]*\)  轴 \(1,0,0\)  跨度 600", grips);
            // 20B and 2F1 form one pair, reported as touching rather than intersecting.
            Assert.Contains("碰撞检查：2 个实体，检测 1 对；贴合 1 对，相交 0 对。", Job.Run("QTOCLASH", "20B 2F1"));
            // Dragging grip 1 by 100 along +X stretches the span from 600 to 700.
            Assert.Contains("跨度 700.0", Job.Run("QTOGRIPREAL", "20B", "1", "@100,0,0"));
            // The volume grows with the span: the 0.72 m³ of the volume palette case × 700 / 600 =
            // 0.84 m³, with mm³ divided by 1e9.
            Assert.Equal(0.84, ((Solid3d)Job.Get(doc, "20B")).MassProperties.Volume / 1e9, 9);
            // a NegX drag moves the -X face and keeps the +X face where it is
            var maxX = ((Solid3d)Job.Get(doc, "20B")).GeometricExtents.MaxPoint.X;
            // Grip 2, dragged 100 along −X, adds another 100, giving 800.
            Assert.Contains("跨度 800.0", Job.Run("QTOGRIPREAL", "20B", "2", "@-100,0,0"));
            Assert.Equal(maxX, ((Solid3d)Job.Get(doc, "20B")).GeometricExtents.MaxPoint.X, 6);
            Assert.Contains("门窗洞同步完成。", Job.Run("QTOSYNC"));
            Assert.Contains("几何引擎验证：40 例，通过 38，失败 0，边界 2", Job.Run("QTOGEOM"));
            Assert.Contains("[PASS] F 失败路径 · null 传入 Measure", Job.Run("QTOGEOMTEST"));
        }

        /// <summary>
        /// Each case gives a route, its JSON arguments, a field name looked up anywhere in the
        /// result, and the expected value. The stats case expects 21 = 4 + 3 + 14, the lengths of
        /// 201, 202 and 203. The coordinate case expects \P, the MText paragraph break, between the
        /// two numbers.
        /// </summary>
        [Theory]
        [InlineData("general.expression.evaluate", "{\"expr\":\"(3.2*4.5+1.2)*2\"}", "value", "31.2")]
        [InlineData("general.units.convert", "{\"value\":2.5,\"dim\":\"area\"}", "unit", "m²")]
        [InlineData("general.units.current", "{}", "length", "m")]
        [InlineData("general.quantity.stats", "{\"handles\":[\"201\",\"202\",\"203\"]}", "length", "21")]
        [InlineData("tools.coordinate.format", "{\"x\":1000,\"y\":2000,\"decimals\":1}", "text", "1000.0\\P2000.0")]
        [InlineData("tools.industry.libraries", "{\"query\":\"市政\"}", "returned", "1")]
        [InlineData("general.component.library", "{\"scope\":\"industry\"}", "exists", "True")]
        public void ApiRoutesAnswerFromTheModule(string route, string args, string field, string expected)
        {
            Job.OpenSample();
            // ApiInvoke returns Ok, Error and Data, and Error becomes the failure message.
            var result = new GeneralFeature().ApiInvoke(route, args);
            Assert.True(result.Ok, result.Error);
            // Data is serialised so the field can be found whatever shape the result has.
            var json = JsonSerializer.Serialize(result.Data);
            using var doc = JsonDocument.Parse(json);
            var actual = Find(doc.RootElement, field);
            // Expected values that parse as numbers are compared to 9 decimals; "True" and "m²" do
            // not parse, so they are compared as text.
            if (double.TryParse(expected, out var number)) Assert.Equal(number, double.Parse(actual), 9);
            else Assert.Equal(expected, actual);
        }

        /// <summary>
        /// The search is depth-first over object properties and returns the first property named
        /// field whose value is not an object. An object with that name is searched into; arrays
        /// are not entered, and null means no match.
        /// </summary>
        private static string Find(JsonElement e, string field)
        {
            if (e.ValueKind == JsonValueKind.Object)
                foreach (var p in e.EnumerateObject())
                {
                    // JsonElement.ToString gives a string's text, a number's raw text, and True or
                    // False for booleans, which the exists case relies on.
                    if (p.Name == field && p.Value.ValueKind != JsonValueKind.Object) return p.Value.ToString();
                    var inner = Find(p.Value, field);
                    if (inner != null) return inner;
                }
            return null;
        }
    }
}
