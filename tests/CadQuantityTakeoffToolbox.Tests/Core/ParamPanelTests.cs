/*
 * These tests run a recipe command end to end and then inspect the single solid it leaves in the
 * current space. Dialog answers, panel answers and picked points all have to be queued before
 * Model3DRecipeEngine.Run, because Run consumes them while it executes. In the first test a
 * WinForms timer fills in the parameter dialog once it appears. In the second, a recipe is loaded
 * from a temporary JSON file to check that a chain of subtractions is evaluated from left to
 * right.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Core
{
    public class ParamPanelTests
    {
        /// <summary>A two-point wall recipe: thickness and height come from the parameter dialog.</summary>
        private static Model3DRecipe WallRecipe() => new Model3DRecipe
        {
            Industry = "土建", Kind = "wall", Title = "测试墙", Command = "TJ_M_TEST", Prefix = "[测试] ",
            Specs = new[] { CoreSpecs.Wall() }, AppId = "CADQTO_CIVIL", Input = ModelInputKind.TwoPoints,
            Fields = new[] { RecipeField.Num("thickness", "墙厚", 200), RecipeField.Num("height", "墙高", 3000) },
            Compose = g => new Model3DComponent
            {
                Kind = "wall", Code = "Q9", StartPoint = g.Start, EndPoint = g.End,
                Thickness = g.Input.Number("thickness"), Height = g.Input.Number("height"),
            },
        };

        /// <summary>Types a value into the open parameter dialog's field (the box after its label) and presses OK.</summary>
        private static void AnswerDialogLater(string label, string value)
        {
            // The dialog blocks inside Run, so the answer cannot come from straight-line code. A
            // WinForms timer ticks through the message loop the open dialog keeps pumping, and it
            // checks every 400 ms.
            var timer = new System.Windows.Forms.Timer { Interval = 400 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text.Contains("测试墙"));
                // A tick that comes before the dialog opens does nothing, and polling carries on.
                if (form == null) return;
                // The timer is stopped before clicking, so a later tick cannot act on a dialog
                // that is closing or on the next one to open.
                timer.Stop();
                var all = Descendants(form).ToList();
                // StartsWith lets a caption such as "墙高" match even when the label adds text after
                // it. The first matching label wins.
                var caption = all.OfType<Label>().First(l => l.Text.StartsWith(label));
                // The input box must be the control that directly follows its caption in the same
                // parent. If the caption is the last control, the index is out of range and the
                // tick throws.
                var box = (TextBox)caption.Parent.Controls[caption.Parent.Controls.IndexOf(caption) + 1];
                box.Text = value;
                all.OfType<Button>().First(b => b.Text == "确定").PerformClick();
            };
            timer.Start();
        }

        /// <summary>
        /// Walks the control tree depth-first and yields each child before its own children. Fields
        /// nested in panels at any depth are therefore found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var d in Descendants(child)) yield return d;
            }
        }

        [Fact]
        public void RecipeCommandAsksThroughTheParameterDialogThenBuildsTheWall()
        {
            var doc = Cad.Open("HEADER insunits=4\n");
            // Clears the variable so this run does not pick up a mode left over from an earlier
            // test.
            System.Environment.SetEnvironmentVariable(ParamPanel.ModeVariable, null);
            // Only the height is typed in. The thickness keeps the recipe default of 200, which
            // the check below relies on: 5 × 0.2 × 2.8 = 2.8 m³.
            AnswerDialogLater("墙高", "2800");
            // The two points go to the front of the input queue, ahead of anything already queued,
            // so the two-point prompt reads them first.
            CadSession.Input.PushFront(new[] { "0,0,0", "5000,0,0" });
            // Throws away earlier output so the assertion below sees only what Run wrote.
            Cad.TakeOutput();

            Model3DRecipeEngine.Run(null, WallRecipe());

            var output = Cad.TakeOutput();
            Assert.Contains("测试墙 Q9 已创建", output);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                // Single also checks that exactly one solid was created.
                var solid = space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Solid3d>().Single();
                // 5 m × 0.2 m × 2.8 m as typed into the dialog
                Assert.Equal(2.8, solid.MassProperties.Volume * 1e-9, 9);
                // The height is checked in drawing millimetres, 2800, separately from the volume
                // check.
                Assert.Equal(2800, solid.GeometricExtents.MaxPoint.Z - solid.GeometricExtents.MinPoint.Z, 6);
                tr.Commit();
            }
        }

        [Fact]
        public void JsonRecipeSubtractsTwoTermsInARowFromLeftToRight()
        {
            // A recipe file with height = 3000 − 100 − 100: 2800, not 3000 − (100 − 100)
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cadqto-recipes-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "fitout.json"), @"{ ""industry"": ""装饰"", ""recipes"": [ {
                ""kind"": ""wall"", ""title"": ""测试墙"", ""command"": ""ZS_M_JSONWALL"", ""input"": ""TwoPoints"",
                ""fields"": [ { ""name"": ""height"", ""label"": ""墙高"", ""number"": 3000 }, { ""name"": ""slab"", ""label"": ""板厚"", ""number"": 100 },
                              { ""name"": ""beam"", ""label"": ""梁高"", ""number"": 100 } ],
                ""component"": { ""code"": ""Q9"", ""startPoint"": ""$start"", ""endPoint"": ""$end"", ""thickness"": 200,
                                 ""height"": ""$field.height - $field.slab - $field.beam"" } } ] }");
            var doc = Cad.Open("HEADER insunits=4\n");
            Model3DRecipeStore.AdditionalDirectory = dir;
            var recipe = Model3DRecipeStore.RecipesFor("装饰").Single();
            // The extra directory is reset straight after loading, so other tests do not see this
            // recipe. Single requires exactly one 装饰 recipe to load.
            Model3DRecipeStore.AdditionalDirectory = null;
            // The JSON declares no kind spec, so the wall spec is attached to the loaded recipe
            // before it runs.
            recipe.Specs = new[] { CoreSpecs.Wall() };
            System.Environment.SetEnvironmentVariable(ParamPanel.ModeVariable, null);
            // The panel answers the default values. Left to right, 3000 − 100 − 100 = 2800,
            // whereas 3000 − (100 − 100) would leave 3000.
            Civil.CivilRig.AnswerPanels(Civil.CivilRig.Panel("墙高", "3000", "板厚", "100", "梁高", "100"));
            CadSession.Input.PushFront(new[] { "0,0,0", "5000,0,0" });

            Model3DRecipeEngine.Run(null, recipe);

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                var solid = space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Solid3d>().Single();
                Assert.Equal(2800, solid.GeometricExtents.MaxPoint.Z - solid.GeometricExtents.MinPoint.Z, 6);
                tr.Commit();
            }
        }
    }
}
