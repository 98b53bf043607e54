/*
 * Runs one component recipe inside the Model3DCommandHelpers.Run command shell. A recipe either
 * supplies its own Action, or goes through the standard pipeline. The standard pipeline builds a
 * parameter panel from the recipe's fields, collects the picks its Input kind asks for, then calls
 * ComposeMany or Compose. Each resulting component is written with the takeoff spec matching its
 * Kind, plus the recipe's AppId and Layer. The panel reaches the constructors only through
 * PanelRecipeInput, stored in Model3DRecipeGeometry.Input alongside the picked coordinates.
 * ToParamField maps each recipe field to a panel field by type, filling in a default unit.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    // 构件配方的通用引擎：取输入 → 跑构造 → 落体。扩展新构件时只接配方。
    //
    // 构件参数一次收进一个命令行面板，但构造器签名不变（仍收 IRecipeInput）——
    // 这里把面板适配为这个接口：面板返回值与命令行键入等价，
    // 取消也不会写下半个构件。
    public static class Model3DRecipeEngine
    {
        public static void Run(FeatureContext context, Model3DRecipe recipe)
        {
            // A null recipe returns silently without opening a command.
            if (recipe == null)
            {
                return;
            }

            // 自带动作的配方：自身解析输入，只借用外壳运行。
            if (recipe.Action != null)
            {
                Model3DCommandHelpers.Run(context, recipe.Prefix, recipe.Title, (doc, ed) => recipe.Action(context));
                return;
            }

            Model3DCommandHelpers.Run(context, recipe.Prefix, recipe.Title, (doc, ed) =>
            {
                // Runs before the field list is built, so it always precedes the panel.
                recipe.RefreshDefaults?.Invoke();

                // 面板形态：一个命令行面板收齐全部参数，面板值即构造器所取之值。
                var fields = (recipe.FieldsFactory != null ? recipe.FieldsFactory() : recipe.Fields)
                    .Select(ToParamField).ToArray();
                // The panel is disposed when the lambda exits, including when picking or composing
                // throws.
                using var panel = Model3DCommandHelpers.Input(
                    context, recipe.Prefix, recipe.Command, recipe.PanelTitle ?? recipe.Title, fields);

                var geometry = new Model3DRecipeGeometry
                {
                    Input = new PanelRecipeInput(panel),
                };

                // 几何输入：按形态一次取完，取消在此已经发生——构造器与落体都不会跑。
                switch (recipe.Input)
                {
                    case ModelInputKind.Point:
                        var point = Model3DCommandHelpers.PPoint(ed, recipe.Prefix, recipe.PointPrompt ?? recipe.Title + "位置");
                        // Each point is flattened into an X, Y, Z double array, the same shape
                        // used for Start and End.
                        geometry.Point = new[] { point.X, point.Y, point.Z };
                        break;
                    case ModelInputKind.TwoPoints:
                        var pair = Model3DCommandHelpers.PTwoPoints(ed, recipe.Prefix,
                            recipe.StartPrompt ?? recipe.Title + "起点",
                            recipe.EndPrompt ?? recipe.Title + "终点");
                        geometry.Start = new[] { pair.Item1.X, pair.Item1.Y, pair.Item1.Z };
                        geometry.End = new[] { pair.Item2.X, pair.Item2.Y, pair.Item2.Z };
                        break;
                    case ModelInputKind.Path:
                        var path = Model3DCommandHelpers.PAxisOrPath(ed, recipe.Prefix, recipe.PathPrompt ?? recipe.Title, true);
                        // PAxisOrPath returns start, end and path as a tuple, unpacked here in
                        // that order.
                        geometry.Start = path.Item1;
                        geometry.End = path.Item2;
                        geometry.Path = path.Item3;
                        break;
                    case ModelInputKind.Outline:
                        geometry.Outline = Model3DCommandHelpers.POutline(
                            ed, doc, recipe.Prefix, recipe.OutlinePrompt ?? recipe.Title, false);
                        break;
                    // These kinds need no picks, so the constructor works from panel values alone.
                    case ModelInputKind.Section:
                    case ModelInputKind.Custom:
                        break;
                    default:
                        // An unrecognised kind throws before any constructor runs.
                        throw new InvalidOperationException("未知输入形态：" + recipe.Input);
                }

                // ComposeMany takes precedence over Compose. Null parts are dropped, and a null or
                // empty result throws, so nothing is written.
                if (recipe.ComposeMany != null)
                {
                    var components = recipe.ComposeMany(geometry)?.Where(component => component != null).ToList();
                    if (components == null || components.Count == 0)
                    {
                        throw new InvalidOperationException($"[{recipe.Kind}] 配方没有产出构件");
                    }

                    foreach (var part in components)
                    {
                        // The spec is looked up by each part's own Kind, so one recipe can write
                        // parts of different kinds.
                        Model3DCommandHelpers.Write(
                            doc, ed, recipe.Prefix, recipe.Title, part,
                            Model3DTakeoff.Find(recipe.Specs, part.Kind),
                            recipe.AppId, recipe.Layer);
                    }

                    return;
                }

                // When ComposeMany is absent, this single-component path applies; a null result
                // throws instead of writing.
                var single = recipe.Compose(geometry);
                if (single == null)
                {
                    throw new InvalidOperationException($"[{recipe.Kind}] 配方没有产出构件");
                }

                var spec = Model3DTakeoff.Find(recipe.Specs, single.Kind);
                Model3DCommandHelpers.Write(
                    doc, ed, recipe.Prefix, recipe.Title, single, spec, recipe.AppId, recipe.Layer);
            });
        }

        // 配方字段 → 面板字段：整数、文字、选项、数值四种；
        // 未写单位的整数字段不带单位，未写单位的数值字段统一挂 mm 单位。
        public static ParamField ToParamField(RecipeField field)
        {
            // A null Type counts as "number", and matching ignores case. For example, Type
            // "Integer" with no Unit becomes an integer with an empty unit, while an unrecognised
            // type with no Unit becomes a number in mm.
            switch ((field.Type ?? "number").ToLowerInvariant())
            {
                case "integer" when !string.IsNullOrEmpty(field.Unit):
                    return ParamField.Integer(field.Name, field.Label, field.Integer, field.Unit);
                case "integer":
                    return ParamField.Integer(field.Name, field.Label, field.Integer, "");
                case "text":
                    return ParamField.Text(field.Name, field.Label, field.Text);
                case "choice":
                    // A null Options list becomes an empty choice list.
                    return ParamField.Choice(field.Name, field.Label, field.DefaultOption, field.Options ?? []);
                default:
                    return !string.IsNullOrEmpty(field.Unit)
                        ? ParamField.Number(field.Name, field.Label, field.Number, field.Unit)
                        : ParamField.Number(field.Name, field.Label, field.Number, "mm");
            }
        }

        // 面板→构造器输入适配器：同一构造器既吃命令行输入
        // 也吃面板输入，两处的数值语义完全一致。
        private sealed class PanelRecipeInput : IRecipeInput
        {
            /// <summary>
            /// Every member forwards its name and fallback unchanged to this panel input.
            /// </summary>
            private readonly ParamInput _input;

            public PanelRecipeInput(ParamInput input) => _input = input;

            public double Number(string name, double fallback) => _input.Number(name, fallback);

            public int Integer(string name, int fallback) => _input.Integer(name, fallback);

            public string Text(string name, string fallback) => _input.Text(name, fallback);

            public string Choice(string names, string choices, string fallback) => _input.Choice(names, choices, fallback);
        }
    }
}
