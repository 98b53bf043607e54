/*
 * Runs the interactive AutoCAD commands that build concrete members, attach rebar rules to them
 * and total their quantities. Every public command goes through Run, which finds the active
 * document and turns cancel and failure exceptions into command-line messages. Member commands
 * collect values from a parameter panel and picked points, let a recipe compose a CivilComponent,
 * then Write appends it to the drawing in one transaction. Rebar commands first call
 * PickComponent, which stores the picked entity id in _lastComponentId; ApplyRebarRule then
 * rewrites that entity's XData, so the two must run in that order within one command. TakeoffModel
 * reads every civil XData record back from the current space, derives bars for members whose rebar
 * is not yet drawn, and writes a CSV plus a summary. Static fields carry the last cover, diameters
 * and spacing from one rebar command to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.PluginKit;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Civil
{

    /// <summary>
    /// 土建手工建模命令：所有通过 AutoCAD 交互输入的构件建模都在这里。
    /// </summary>
    public static class CivilModelingCommands
    {
        /// <summary>按建模配方建构件。</summary>
        internal static void RunRecipe(FeatureContext context, CivilModelRecipe recipe)
        {
            // A null recipe throws here, before Run, so the exception reaches the caller instead
            // of being turned into a command-line failure message.
            if (recipe == null) { throw new ArgumentNullException(nameof(recipe)); }
            Run(context, recipe.Title, (doc, ed) =>
            {
                // Runs before the fields are converted, so any defaults it refreshes are the ones
                // the panel offers; recipes without the hook skip it.
                recipe.RefreshDefaults?.Invoke();
                var fields = recipe.Fields.Select(ToParamField).ToArray();
                // A recipe with a rebar kind gets its rebar fields appended after its own fields
                // in one panel. The panel is disposed only when the lambda ends, which is after
                // Write.
                using var input = recipe.RebarKind is null
                    ? Input(context, recipe.Command, recipe.PanelTitle, fields)
                    : Input(context, recipe.Command, recipe.PanelTitle, fields, RebarFields(recipe.RebarKind));
                // Compose reads its values through this wrapper, so it sees the same panel answers
                // as the rest of this method.
                var ctx = new CivilModelContext { Input = new RecipeInput(input) };
                CivilComponent? component;
                switch (recipe.Input)
                {
                    case Modeling3D.ModelInputKind.Section:
                        {
                            // The section path does not call Compose: BuildSectionComponent
                            // prompts for shape and position itself. Width and length start from
                            // the column defaults and go in by ref, so the rectangle branch can
                            // hand back what the user typed.
                            var section = recipe.Section ?? new SectionDefaults();
                            var width = CivilModelDefaults.ColumnWidth;
                            var length = CivilModelDefaults.ColumnLength;
                            component = BuildSectionComponent(doc.Editor, doc, recipe.ComponentKind,
                                recipe.Title, ref width, ref length,
                                section.Height, section.CodePrefix, section.Base, input);
                            // Only columns write their dimensions back as defaults. For a circle
                            // or polyline section, width and length come back unchanged, so the
                            // stored defaults keep their old values. Height is read from the panel
                            // again, with the recipe's section height as the fallback.
                            if (recipe.ComponentKind == CivilKind.Column)
                            {
                                CivilModelDefaults.ColumnWidth = width;
                                CivilModelDefaults.ColumnLength = length;
                                CivilModelDefaults.ColumnHeight = input.Number("height", section.Height);
                            }
                            break;
                        }
                    case Modeling3D.ModelInputKind.Point:
                        {
                            // Without a PointPrompt the prompt becomes the title plus "中心点". The
                            // point is passed to Compose as an X, Y, Z array.
                            var point = PPoint(doc.Editor, recipe.PointPrompt ?? recipe.Title + "中心点");
                            ctx.Point = new double[] { point.X, point.Y, point.Z };
                            component = recipe.Compose(ctx);
                            break;
                        }
                    case Modeling3D.ModelInputKind.TwoPoints:
                        {
                            // PTwoPoints uses the start point as the base of the second prompt, so
                            // the user sees a rubber-band line to the end point.
                            var (start, end) = PTwoPoints(doc.Editor,
                                recipe.StartPrompt ?? recipe.Title + "起点",
                                recipe.EndPrompt ?? recipe.Title + "终点");
                            ctx.Start = new double[] { start.X, start.Y, start.Z };
                            ctx.End = new double[] { end.X, end.Y, end.Z };
                            component = recipe.Compose(ctx);
                            break;
                        }
                    case Modeling3D.ModelInputKind.Outline:
                        // The outline is a list of two-value X, Y arrays, taken from either a
                        // rectangle or a closed polyline.
                        ctx.Outline = POutline(doc.Editor, doc, recipe.OutlinePrompt ?? recipe.Title);
                        component = recipe.Compose(ctx);
                        break;
                    default:
                        // Run catches this exception and reports it as a command failure.
                        throw new InvalidOperationException($"未知输入形态：{recipe.Input}");
                }
                // A recipe that returns no component is treated as an error, so nothing is written
                // to the drawing.
                if (component is null) { throw new InvalidOperationException($"[{recipe.Kind}] 配方没有产出构件"); }
                // ReadRebar returns null when every rebar value is empty, so all-zero rebar input
                // leaves RebarRule null. This assignment replaces any rule Compose had set.
                if (recipe.RebarKind != null) { component.RebarRule = ReadRebar(input, recipe.RebarKind); }
                // Writing comes last, so a cancel at any prompt above leaves the drawing
                // untouched.
                Write(doc, doc.Editor, recipe.Title, component);
            });
        }

        /// <summary>配方字段 → 通用参数面板字段。</summary>
        private static Modeling3D.ParamField ToParamField(Modeling3D.RecipeField field)
            => (field.Type ?? "number").ToLowerInvariant() switch
            {
                "integer" when !string.IsNullOrEmpty(field.Unit) => Modeling3D.ParamField.Integer(field.Name, field.Label, field.Integer, field.Unit),
                "integer" => Modeling3D.ParamField.Integer(field.Name, field.Label, field.Integer),
                "text" => Modeling3D.ParamField.Text(field.Name, field.Label, field.Text),
                "choice" => Modeling3D.ParamField.Choice(field.Name, field.Label, field.DefaultOption, field.Options ?? Array.Empty<string>()),
                _ when !string.IsNullOrEmpty(field.Unit) => Modeling3D.ParamField.Number(field.Name, field.Label, field.Number, field.Unit),
                _ => Modeling3D.ParamField.Number(field.Name, field.Label, field.Number, "mm"),
            };

        /// <summary>通用构件：先选构件类型，再进入对应建模。</summary>
        internal static void Generic(FeatureContext context)
        {
            // The user first picks a recipe by its title, and the chosen recipe then runs through
            // RunRecipe.
            Run(context, "通用构件", (doc, ed) =>
            {
                const string title = "选择构件类型（通用建模）";
                var recipes = CivilModelRecipes.All;
                var titles = recipes.Select(r => r.Title).ToArray();
                // The panel has one choice field listing every recipe title, with the first title
                // as the default, so at least one recipe must exist for titles[0] to be valid.
                using var input = Input(context, "TJ_M", title, new[]
                {
                    Modeling3D.ParamField.Choice("kind", "构件类型", titles[0], titles)
                });
                var picked = input.Choice("kind", string.Join("/", titles), titles[0]);
                // An exact ordinal match on the title is tried first; otherwise the same text goes
                // to CivilModelRecipes.Find.
                var recipe = recipes.FirstOrDefault(r => string.Equals(r.Title, picked, StringComparison.Ordinal))
                             ?? CivilModelRecipes.Find(picked);
                if (recipe is null) { throw new InvalidOperationException("未知构件类型：" + picked); }
                // RunRecipe opens its own Run inside this one while this panel is still
                // undisposed. The inner Run catches and reports every exception, so a cancel
                // inside the recipe reaches this outer lambda as a normal return.
                RunRecipe(context, recipe);
            });
        }

        /// <summary>
        /// Each modeling command looks up its recipe by a fixed key. If a lookup gives null,
        /// RunRecipe throws ArgumentNullException outside Run's handler.
        /// </summary>
        public static void Column(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("column"));
        public static void Beam(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("beam"));
        public static void Slab(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("slab"));
        public static void Wall(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("wall"));
        public static void Stair(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("stair"));
        public static void Foundation(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("foundation"));
        public static void StripFoundation(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("strip_foundation"));
        public static void PileCap(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("pile_cap"));
        public static void Pile(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("pile"));
        public static void Raft(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("raft"));
        public static void Cushion(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("cushion"));
        public static void TieColumn(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("tie_column"));
        public static void RingBeam(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("ring_beam"));
        public static void Lintel(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("lintel"));
        public static void Parapet(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("parapet"));
        public static void Canopy(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("canopy"));
        public static void Apron(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("apron"));
        public static void Step(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("step"));
        public static void SlabOpening(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("slab_opening"));
        public static void SumpPit(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("sump_pit"));
        public static void PostCastStrip(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("post_cast_strip"));
        public static void Earthwork(FeatureContext context) => RunRecipe(context, CivilModelRecipes.Find("earthwork"));

        /// <summary>
        /// Sets the column reinforcement on an existing column or KZ column and saves it to that
        /// entity.
        /// </summary>
        public static void RebarColumn(FeatureContext context) => Run(context, "柱钢筋", (doc, ed) =>
        {
            var component = PickComponent(doc.Editor, doc,
                "选择柱", CivilKind.Column, CivilKind.KzColumn);
            var rule = component.RebarRule ?? new CivilRebarRule();
            // Each panel default prefers the value already on the rule and otherwise uses the last
            // value entered. For example, a rule with VerticalDiameter 0 shows _verticalDiameter,
            // which is 20 on first use.
            using var input = Input(context, "TJ_G_ZHU", "柱配筋（平法）", new[]
            {
                Modeling3D.ParamField.Integer("vertical_diameter", "纵筋直径",
                    rule.VerticalDiameter > 0 ? rule.VerticalDiameter : _verticalDiameter),
                Modeling3D.ParamField.Integer("vertical_count", "纵筋根数",
                    rule.VerticalCount > 0 ? rule.VerticalCount : 8, "根"),
                Modeling3D.ParamField.Integer("stirrup_diameter", "箍筋直径",
                    rule.StirrupDiameter > 0 ? rule.StirrupDiameter : _stirrupDiameter),
                Modeling3D.ParamField.Number("bar_spacing", "箍筋间距",
                    rule.StirrupSpacing > 0 ? rule.StirrupSpacing : _rebarSpacing, "mm"),
                Modeling3D.ParamField.Number("bar_spacing_dense", "箍筋加密间距",
                    rule.StirrupSpacingDense > 0 ? rule.StirrupSpacingDense : 100, "mm"),
                Modeling3D.ParamField.Number("concrete_cover", "保护层",
                    rule.ConcreteCover > 0 ? rule.ConcreteCover : _cover, "mm"),
                Modeling3D.ParamField.Choice("seismic_level", "抗震等级", rule.SeismicLevel ?? "二级",
                    "一级", "二级", "三级", "四级"),
            });
            // The shared static values are updated from the panel, so the next beam, slab or wall
            // command offers them. Vertical count and dense spacing are not remembered and fall
            // back to 8 and 100.
            _verticalDiameter = input.Integer("vertical_diameter", _verticalDiameter);
            _stirrupDiameter = input.Integer("stirrup_diameter", _stirrupDiameter);
            _rebarSpacing = input.Number("bar_spacing", _rebarSpacing);
            _cover = input.Number("concrete_cover", _cover);
            // The rule is changed in place; when it came from component.RebarRule, the component
            // already holds these changes.
            rule.VerticalDiameter = _verticalDiameter;
            rule.VerticalCount = input.Integer("vertical_count", 8);
            rule.StirrupDiameter = _stirrupDiameter;
            rule.StirrupSpacing = _rebarSpacing;
            rule.StirrupSpacingDense = input.Number("bar_spacing_dense", 100);
            rule.ConcreteCover = _cover;
            // If the panel gives no usable level, the fallback is "二级", which is also the panel
            // default.
            rule.SeismicLevel = input.Choice("seismic_level", "一级/二级/三级/四级", "二级");
            // ApplyRebarRule writes to the entity whose id PickComponent stored above.
            ApplyRebarRule(doc, doc.Editor, component, rule, "柱钢筋");
        });

        /// <summary>
        /// Sets beam reinforcement on a beam, ring beam or lintel, using the same pick-panel-apply
        /// flow as the column command.
        /// </summary>
        public static void RebarBeam(FeatureContext context) => Run(context, "梁钢筋", (doc, ed) =>
        {
            var component = PickComponent(doc.Editor, doc,
                "选择梁", CivilKind.Beam, CivilKind.RingBeam, CivilKind.Lintel);
            var rule = component.RebarRule ?? new CivilRebarRule();
            // The top and bottom bar counts and diameters use fixed fallbacks (2 × 20 and 3 × 22).
            // Stirrup diameter, stirrup spacing and cover use the values shared with the column
            // command.
            using var input = Input(context, "TJ_G_LIANG", "梁配筋（平法）", new[]
            {
                Modeling3D.ParamField.Integer("top_count", "上部通长筋根数",
                    rule.TopCount > 0 ? rule.TopCount : 2, "根"),
                Modeling3D.ParamField.Integer("top_diameter", "上部通长筋直径",
                    rule.TopDiameter > 0 ? rule.TopDiameter : 20),
                Modeling3D.ParamField.Integer("bottom_count", "下部纵筋根数",
                    rule.BottomCount > 0 ? rule.BottomCount : 3, "根"),
                Modeling3D.ParamField.Integer("bottom_diameter", "下部纵筋直径",
                    rule.BottomDiameter > 0 ? rule.BottomDiameter : 22),
                Modeling3D.ParamField.Integer("stirrup_diameter", "箍筋直径",
                    rule.StirrupDiameter > 0 ? rule.StirrupDiameter : _stirrupDiameter),
                Modeling3D.ParamField.Number("bar_spacing", "箍筋间距",
                    rule.StirrupSpacing > 0 ? rule.StirrupSpacing : _rebarSpacing, "mm"),
                Modeling3D.ParamField.Number("concrete_cover", "保护层",
                    rule.ConcreteCover > 0 ? rule.ConcreteCover : _cover, "mm"),
            });
            // Only stirrup diameter, spacing and cover go back into the shared static values; the
            // longitudinal bar values stay with this rule.
            _stirrupDiameter = input.Integer("stirrup_diameter", _stirrupDiameter);
            _rebarSpacing = input.Number("bar_spacing", _rebarSpacing);
            _cover = input.Number("concrete_cover", _cover);
            rule.TopCount = input.Integer("top_count", 2);
            rule.TopDiameter = input.Integer("top_diameter", 20);
            rule.BottomCount = input.Integer("bottom_count", 3);
            rule.BottomDiameter = input.Integer("bottom_diameter", 22);
            rule.StirrupDiameter = _stirrupDiameter;
            rule.StirrupSpacing = _rebarSpacing;
            rule.ConcreteCover = _cover;
            ApplyRebarRule(doc, doc.Editor, component, rule, "梁钢筋");
        });

        /// <summary>
        /// Sets slab mesh reinforcement on a slab, cushion, canopy or apron.
        /// </summary>
        public static void RebarSlab(FeatureContext context) => Run(context, "板钢筋", (doc, ed) =>
        {
            var component = PickComponent(doc.Editor, doc,
                "选择板", CivilKind.Slab, CivilKind.Cushion, CivilKind.Canopy,
                CivilKind.Apron);
            var rule = component.RebarRule ?? new CivilRebarRule();
            // The slab panel's cover fallback is 15, not the shared _cover.
            using var input = Input(context, "TJ_G_BAN", "板配筋（平法）", new[]
            {
                Modeling3D.ParamField.Integer("bottom_diameter", "底筋直径",
                    rule.SlabBottomDiameter > 0 ? rule.SlabBottomDiameter : 10),
                Modeling3D.ParamField.Number("bottom_spacing", "底筋间距",
                    rule.SlabBottomSpacing > 0 ? rule.SlabBottomSpacing : 150, "mm"),
                Modeling3D.ParamField.Flag("with_top", "加面筋", rule.SlabWithTop),
                Modeling3D.ParamField.Integer("top_diameter", "面筋直径",
                    rule.SlabTopDiameter > 0 ? rule.SlabTopDiameter : 10),
                Modeling3D.ParamField.Number("top_spacing", "面筋间距",
                    rule.SlabTopSpacing > 0 ? rule.SlabTopSpacing : 150, "mm"),
                Modeling3D.ParamField.Number("concrete_cover", "保护层",
                    rule.ConcreteCover > 0 ? rule.ConcreteCover : 15, "mm"),
            });
            // The slab cover overwrites the shared _cover. For example, after a slab set to 15, a
            // beam whose rule has cover 0 will show 15 as its default.
            _cover = input.Number("concrete_cover", 15);
            rule.SlabBottomDiameter = input.Integer("bottom_diameter", 10);
            rule.SlabBottomSpacing = input.Number("bottom_spacing", 150);
            // The top-mesh diameter and spacing below are stored even when the flag is off.
            rule.SlabWithTop = input.Flag("with_top", false);
            rule.SlabTopDiameter = input.Integer("top_diameter", 10);
            rule.SlabTopSpacing = input.Number("top_spacing", 150);
            rule.ConcreteCover = _cover;
            ApplyRebarRule(doc, doc.Editor, component, rule, "板钢筋");
        });

        /// <summary>
        /// Sets vertical and horizontal bars on a wall or parapet.
        /// </summary>
        public static void RebarWall(FeatureContext context) => Run(context, "墙钢筋", (doc, ed) =>
        {
            var component = PickComponent(doc.Editor, doc,
                "选择墙", CivilKind.Wall, CivilKind.Parapet);
            var rule = component.RebarRule ?? new CivilRebarRule();
            // The horizontal bar diameter is read from and written to StirrupDiameter, because the
            // rule has no separate field for it.
            using var input = Input(context, "TJ_G_QIANG", "墙配筋（平法）", new[]
            {
                Modeling3D.ParamField.Integer("vertical_diameter", "竖向筋直径",
                    rule.VerticalDiameter > 0 ? rule.VerticalDiameter : 12),
                Modeling3D.ParamField.Number("vertical_spacing", "竖向筋间距",
                    rule.VerticalSpacing > 0 ? rule.VerticalSpacing : 200, "mm"),
                Modeling3D.ParamField.Integer("horizontal_diameter", "水平筋直径",
                    rule.StirrupDiameter > 0 ? rule.StirrupDiameter : 12),
                Modeling3D.ParamField.Number("horizontal_spacing", "水平筋间距",
                    rule.HorizontalSpacing > 0 ? rule.HorizontalSpacing : 200, "mm"),
                Modeling3D.ParamField.Number("concrete_cover", "保护层",
                    rule.ConcreteCover > 0 ? rule.ConcreteCover : 20, "mm"),
            });
            // Like the slab command, the wall's cover (fallback 20) replaces the shared _cover for
            // later rebar panels.
            _cover = input.Number("concrete_cover", 20);
            rule.VerticalDiameter = input.Integer("vertical_diameter", 12);
            rule.VerticalSpacing = input.Number("vertical_spacing", 200);
            rule.StirrupDiameter = input.Integer("horizontal_diameter", 12);
            rule.HorizontalSpacing = input.Number("horizontal_spacing", 200);
            rule.ConcreteCover = _cover;
            ApplyRebarRule(doc, doc.Editor, component, rule, "墙钢筋");
        });

        /// <summary>钢筋预览。</summary>
        public static void RebarPreview(FeatureContext context) => Run(context, "钢筋预览", (doc, ed) =>
        {
            // The preview is handled entirely by CivilRebarView.Run, on the active editor and
            // database.
            CivilRebarView.Run(doc.Editor, doc.Database);
        });

        /// <summary>生成钢筋图（7.5）：按构件上的配筋规则出钢筋并落图。</summary>
        public static void RebarDraw(FeatureContext context) => Run(context, "生成钢筋图", (doc, ed) =>
        {
            // Only members whose rebar can be derived are accepted. The picked component must
            // already carry a rule from one of the rebar commands.
            var component = PickComponent(doc.Editor, doc,
                "选择构件（按配筋规则出钢筋图）",
                CivilKind.Column, CivilKind.KzColumn, CivilKind.Beam,
                CivilKind.RingBeam, CivilKind.Lintel, CivilKind.Slab, CivilKind.Cushion,
                CivilKind.Wall, CivilKind.Parapet);
            // An empty bar list means the component has no usable rule, so nothing is added to the
            // drawing.
            var bars = CivilRebarDeriver.Derive(component);
            if (bars.Count == 0)
            {
                doc.Editor.WriteMessage("\n[土建] 该构件还没有配筋规则（先跑 7.1~7.4）");
                return;
            }
            // This is the only path in this class that appends rebar entities; ApplyRebarRule only
            // previews them.
            WriteRebarBars(doc, doc.Editor, bars, "生成钢筋图");
        });

        /// <summary>把配筋规则落到构件上（XData 持久化）并预览钢筋。</summary>
        private static void ApplyRebarRule(Document doc, Editor ed, CivilComponent component,
            CivilRebarRule rule, string title)
        {
            // The rule is put on the component first, so the JSON written below includes it.
            component.RebarRule = rule;
            // 更新图上构件的 XData，随文档保存
            if (!_lastComponentId.IsNull)
            {
                // When PickComponent found an entity, its XData is replaced with the component
                // JSON in its own committed transaction. The rule is therefore saved even if no
                // bars can be derived below.
                using var tr = doc.Database.TransactionManager.StartTransaction();
                // If the stored id no longer opens as an Entity, no XData is written, but the
                // empty transaction is still committed.
                if (tr.GetObject(_lastComponentId, OpenMode.ForWrite) is Entity entity)
                {
                    CivilXData.Attach(tr, doc.Database, entity,
                        component.Kind, component.Code, CivilComponentJson.ToJson(component));
                }
                tr.Commit();
            }
            // Bars are derived after saving; missing main diameters produce an empty list and only
            // a message.
            var bars = CivilRebarDeriver.Derive(component);
            if (bars.Count == 0)
            {
                ed.WriteMessage($"\n[土建] {title}：配筋规则不完整（缺纵筋或箍筋直径），未生成钢筋");
                return;
            }
            // The view reports what it drew, and Describe combines that with the component for the
            // summary line.
            var drawn = CivilRebarView.Show(doc, component, ed);
            ed.WriteMessage($"\n[土建] {title}：" + CivilRebarDeriver.Describe(component, drawn));
            // preview: true labels the schedule as not yet placed; drawn rebar entities are
            // created only by RebarDraw.
            PrintRebarSchedule(ed, bars, preview: true);
        }

        /// <summary>
        /// 按项目规则汇总模型算量（7.7）：遍历图上所有土建数据（模型构件 + 钢筋落图），
        /// 按 <see cref="CivilComponent.Kind"/> 分发到构件工程量，套项目规则清单。
        /// </summary>
        public static void TakeoffModel(FeatureContext context) => Run(context, "模型算量", (doc, ed) =>
        {
            // items feed the concrete takeoff; components and bars feed the rebar total.
            // drawnCodes holds member codes that already have drawn bars, so those members are not
            // derived a second time.
            var items = new List<CivilModelItem>();
            var components = new List<CivilComponent>();
            var bars = new List<CivilRebarBar>();
            // Codes are compared without regard to case, so a bar coded "kz1" counts as drawn for
            // member "KZ1".
            var drawnCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Only the current space is scanned; entities in other layouts or spaces are not
                // counted.
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    if (id.IsErased) { continue; }
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity) { continue; }
                    // Entities without civil XData are ignored.
                    if (!CivilXData.TryRead(entity, out var record)) { continue; }
                    // A record of kind "rebar" is one drawn bar; every other kind is parsed as a
                    // member component.
                    if (string.Equals(record.Kind, "rebar", StringComparison.OrdinalIgnoreCase))
                    {
                        // 钢筋落图：单根解析，整图一起汇总
                        var bar = CivilRebarMath.FromJson(record.Payload);
                        if (bar != null)
                        {
                            bars.Add(bar);
                            // A bar with a blank member code is still counted, but it cannot stop
                            // a member's rule from being derived.
                            if (!string.IsNullOrWhiteSpace(bar.MemberCode)) { drawnCodes.Add(bar.MemberCode); }
                        }
                        continue;
                    }
                    var component = CivilComponentJson.FromJson(record.Payload);
                    // A payload that fails to parse is skipped without a message.
                    if (component == null) { continue; }
                    components.Add(component);
                    // The layer and handle are kept with each component for the takeoff lines.
                    items.Add(new CivilModelItem { Component = component, Layer = entity.Layer, Handle = entity.Handle.ToString() });
                }
                // The transaction was only used for reading, so it is aborted rather than
                // committed.
                tr.Abort(); // 只读，不消脏
            }
            int generatedRebarCount = 0;
            foreach (var component in components)
            {
                // Members with no rule or an empty rule add no derived bars.
                if (component.RebarRule is null || component.RebarRule.IsEmpty) { continue; }
                // A blank member code is matched as "构件". For example, a member coded "KZ1" with
                // drawn bars coded "kz1" is skipped, and only its drawn bars are counted.
                var code = string.IsNullOrWhiteSpace(component.Code) ? "构件" : component.Code;
                // This skip keeps a member's drawn bars and its derived bars from both going into
                // the total.
                if (drawnCodes.Contains(code)) { continue; }
                var generated = CivilRebarDeriver.Derive(component);
                generatedRebarCount += generated.Count;
                bars.AddRange(generated);
            }
            // With no members and no bars, the command stops before the rules file is touched or
            // the CSV is written.
            if (items.Count == 0 && bars.Count == 0)
            {
                ed.WriteMessage("\n[土建] 图上没有三维构件（先用 4~6 面板建模，或用 1.1 从图纸识别）");
                return;
            }

            // The data directory must exist before rules.json is loaded or created and before the
            // CSV is written there.
            Directory.CreateDirectory(CivilFeature.DataDir());
            var rulePath = Path.Combine(CivilFeature.DataDir(), "rules.json");
            var rules = CivilRuleSet.LoadOrCreate(rulePath, null);
            // The concrete lines come from the rules; the rebar weight is set separately. It is
            // the sum over drawn and derived bars, rounded to three decimals.
            var result = CivilModelTakeoff.Build(items, rules);
            result.RebarWeightKg = Math.Round(bars.Sum(CivilRebarMath.WeightKg), 3);

            var sb = new StringBuilder();
            // The CSV has one row per takeoff line and then a rebar row. Values are joined with
            // plain commas.
            sb.AppendLine("项目编码,项目名称,单位,工程量,构件数");
            foreach (var line in result.Lines)
            {
                sb.AppendLine($"{line.ItemCode},{line.ItemName},{line.Unit},{line.Quantity:F3},{line.Count}");
            }
            // The rebar row has a blank item name and count; its quantity is the total weight in
            // kg.
            sb.AppendLine($"钢筋,,kg,{result.RebarWeightKg:F3},");
            var csv = Path.Combine(CivilFeature.DataDir(), "模型算量.csv");
            // UTF8Encoding(true) writes a byte order mark, so readers can tell the Chinese headers
            // are UTF-8. The file is overwritten on every run.
            File.WriteAllText(csv, sb.ToString(), new UTF8Encoding(true));

            // The bar count includes both drawn bars and bars derived from member rules.
            ed.WriteMessage($"\n[土建] 模型算量：{items.Count} 个构件、{bars.Count} 根钢筋");
            foreach (var line in result.Lines)
            {
                // The item name is left-aligned in 10 characters and the quantity right-aligned in
                // 10, which keeps the command-line columns lined up.
                ed.WriteMessage($"\n  {line.ItemCode} {line.ItemName,-10} {line.Quantity,10:F3} {line.Unit}");
            }
            // The command line shows the rebar total only when it is above zero, but the CSV
            // always has the rebar row.
            if (result.RebarWeightKg > 0)
            {
                ed.WriteMessage($"\n  钢筋合计 {result.RebarWeightKg:F3} kg");
            }
            foreach (var note in result.Notes) { ed.WriteMessage("\n  · " + note); }
            ed.WriteMessage("\n[土建] 明细已写入 " + csv);
        });

        internal static void Run(FeatureContext context, string name, Action<Document, Editor> action)
        {
            // Without an active document the command only logs, through a context and services
            // that may be null, and returns.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                context?.Services?.Log("[土建] 没有活动文档");
                return;
            }
            var ed = doc.Editor;
            // The two cancel exceptions are caught before the general handler, so cancels print a
            // short message and are not logged as failures. Other errors show only their message
            // on the command line, while the log gets the full exception.
            try
            {
                context?.Services?.Log($"[土建] 建模命令 {name} 开始");
                action(doc, ed);
            }
            catch (Modeling3D.ParamCancelException)
            {
                ed.WriteMessage($"\n[土建] {name} 已取消（参数面板）");
            }
            catch (CancelException)
            {
                ed.WriteMessage($"\n[土建] {name} 已取消");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[土建] {name} 失败：{ex.Message}");
                context?.Services?.Log($"[土建] {name} 失败：{ex}");
            }
        }

        internal static void Write(Document doc, Editor ed, string title, CivilComponent component)
        {
            CivilWriteResult result;
            // The component goes into the current space in one committed transaction. The messages
            // below use the quantities, layer and handle the writer returns.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var space = CivilEntityWriter.CurrentSpace(tr, doc.Database);
                result = CivilEntityWriter.Append(tr, doc.Database, space, component);
                tr.Commit();
            }
            // A component without a code is reported as "（未编号）".
            var code = string.IsNullOrWhiteSpace(component.Code) ? "（未编号）" : component.Code;
            ed.WriteMessage(
                $"\n[土建] {title} {code} 已创建：{result.Quantities.Volume:F3} m³" +
                $"，模板 {result.Quantities.Formwork:F3} m²" +
                $"（图层 {result.Layer}，handle {result.Handle}）");
            // Each writer warning is printed on its own line after the creation message.
            foreach (var warning in result.Warnings)
            {
                ed.WriteMessage($"\n  ⚠ {warning}");
            }
        }

        private static void DbgWrite(string message)
        {
            try
            {
                var path = Path.Combine(CivilFeature.DataDir(), "model_commands.log");
                Directory.CreateDirectory(CivilFeature.DataDir());
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff ") + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>把钢筋条写进图并打印钢筋表。</summary>
        private static void WriteRebarBars(Document doc, Editor ed, List<CivilRebarBar> bars, string title)
        {
            // A null or empty list only prints a hint and opens no transaction.
            if (bars == null || bars.Count == 0)
            {
                ed.WriteMessage($"\n[土建] {title}：没有生成钢筋（检查构件尺寸与保护层）");
                return;
            }

            // Every bar goes on this layer, and EnsureLayer runs before any entity is appended to
            // it.
            const string layer = "土建-钢筋";
            int written = 0;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var db = doc.Database;
                var space = CivilEntityWriter.CurrentSpace(tr, db);
                CivilEntityWriter.EnsureLayer(tr, db, layer);
                foreach (var bar in bars)
                {
                    // A bar the factory cannot build is skipped and not counted in written, but
                    // the length and weight totals below still include it.
                    var entity = CivilRebarFactory.Build(bar);
                    if (entity is null) { continue; }
                    entity.Layer = layer;
                    space.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                    // Each entity gets XData of kind "rebar", with its member code and bar JSON.
                    // TakeoffModel uses this to count the bar and to skip deriving bars for that
                    // member again.
                    CivilXData.Attach(tr, db, entity, "rebar", bar.MemberCode,
                        CivilRebarMath.ToJson(bar));
                    written++;
                }
                tr.Commit();
            }

            // Length in metres is the cut length in mm divided by 1000, times the bar count with a
            // minimum of 1. For example, a 2400 mm cut with BarCount 4 gives 9.6 m, and BarCount 0
            // counts as one bar.
            var total = bars.Sum(b => CivilRebarMath.CutLengthMm(b) / 1000.0 * Math.Max(1, b.BarCount));
            var weight = bars.Sum(CivilRebarMath.WeightKg);
            ed.WriteMessage($"\n[土建] {title}：{written} 根，下料总长 {total:F3} m，总重 {weight:F3} kg（图层 {layer}）");

            // 按钢筋料单分组打印
            var schedule = RebarSchedule.Build(bars);
            // One line is printed per row of the schedule RebarSchedule.Build groups from the
            // bars.
            foreach (var row in schedule)
            {
                ed.WriteMessage(
                    $"\n  {row.Grade} φ{row.Diameter} ×{row.Count} " +
                    $"总长 {row.TotalLengthMeter:F3} m 重 {row.TotalWeightKg:F3} kg");
            }
        }

        /// <summary>把钢筋表打到命令行（预览或落图后都用它）。</summary>
        private static void PrintRebarSchedule(Editor ed, List<CivilRebarBar> bars, bool preview)
        {
            // A null editor or bar list prints nothing.
            if (ed is null || bars is null) { return; }
            // The length total uses the same formula as WriteRebarBars, so preview and drawn
            // totals match for the same bars.
            var total = bars.Sum(b => CivilRebarMath.CutLengthMm(b) / 1000.0 * Math.Max(1, b.BarCount));
            var weight = bars.Sum(CivilRebarMath.WeightKg);
            ed.WriteMessage($"\n[土建] 钢筋表（{(preview ? "预览：未落图" : "已落图")}）：下料 {total:F3} m，总重 {weight:F3} kg");
            foreach (var row in RebarSchedule.Build(bars))
            {
                ed.WriteMessage($"\n  {row.Grade} φ{row.Diameter} ×{row.Count} 总长 {row.TotalLengthMeter:F3} m 重 {row.TotalWeightKg:F3} kg");
            }
        }

        /// <summary>
        /// Every panel opened here gets the "[土建] " prefix and the given command shortcut.
        /// </summary>
        internal static Modeling3D.ParamInput Input(FeatureContext context, string shortcut,
            string title, Modeling3D.ParamField[] fields)
            => Modeling3D.ParamPanel.Begin(context, "[土建] ", shortcut, title, fields);

        internal static Modeling3D.ParamInput Input(FeatureContext context, string shortcut,
            string title, Modeling3D.ParamField[] fields, Modeling3D.ParamField[] extra)
        {
            // The recipe fields come first and the extra fields after them. For example, 3 fields
            // and 6 extras give 9 slots, with the extras at indexes 3 to 8.
            var all = new Modeling3D.ParamField[fields.Length + extra.Length];
            fields.CopyTo(all, 0);
            extra.CopyTo(all, fields.Length);
            return Modeling3D.ParamPanel.Begin(context, "[土建] ", shortcut, title, all);
        }

        /// <summary>构件专属钢筋字段（按种类）。</summary>
        internal static Modeling3D.ParamField[] RebarFields(string kind)
        {
            // Any kind other than column, beam or slab gets the wall-style fields. Each field name
            // here must match the one ReadRebar reads for the same kind. All values are Number
            // fields, which is why ReadRebar rounds counts and diameters.
            return kind switch
            {
                "column" => CombineRebarFields(
                    Modeling3D.ParamField.Number("vertical_count", "柱纵筋根数", 4, "根"),
                    Modeling3D.ParamField.Number("vertical_diameter", "纵筋直径(mm)", 25, "mm"),
                    Modeling3D.ParamField.Number("stirrup_diameter", "箍筋直径(mm)", 8, "mm"),
                    Modeling3D.ParamField.Number("stirrup_spacing", "箍筋间距(mm)", 200, "mm")),
                "beam" => CombineRebarFields(
                    Modeling3D.ParamField.Number("top_count", "上部通长筋根数", 2, "根"),
                    Modeling3D.ParamField.Number("top_diameter", "上部筋直径(mm)", 20, "mm"),
                    Modeling3D.ParamField.Number("bottom_count", "下部纵筋根数", 3, "根"),
                    Modeling3D.ParamField.Number("bottom_diameter", "下部筋直径(mm)", 22, "mm"),
                    Modeling3D.ParamField.Number("stirrup_diameter", "箍筋直径(mm)", 8, "mm"),
                    Modeling3D.ParamField.Number("stirrup_spacing", "箍筋间距(mm)", 200, "mm")),
                "slab" => CombineRebarFields(
                    Modeling3D.ParamField.Number("slab_bottom_diameter", "板底筋直径(mm)", 8, "mm"),
                    Modeling3D.ParamField.Number("slab_bottom_spacing", "板底筋间距(mm)", 150, "mm")),
                _ => CombineRebarFields(
                    Modeling3D.ParamField.Number("vertical_diameter", "竖向筋直径(mm)", 12, "mm"),
                    Modeling3D.ParamField.Number("vertical_spacing", "竖向筋间距(mm)", 200, "mm"),
                    Modeling3D.ParamField.Number("horizontal_spacing", "水平筋间距(mm)", 200, "mm")),
            };
        }

        private static Modeling3D.ParamField[] CombineRebarFields(params Modeling3D.ParamField[] extra)
        {
            // Seismic level and cover are put ahead of every kind's own fields. Their defaults of
            // "二级" and 25 match ReadRebar's fallbacks.
            var shared = new Modeling3D.ParamField[]
            {
                Modeling3D.ParamField.Choice("seismic_level", "抗震等级", "二级", "一级", "二级", "三级", "四级"),
                Modeling3D.ParamField.Number("concrete_cover", "保护层(mm)", 25, "mm"),
            };
            var all = new Modeling3D.ParamField[shared.Length + extra.Length];
            shared.CopyTo(all, 0);
            extra.CopyTo(all, shared.Length);
            return all;
        }

        /// <summary>读构件专属配筋字段 + 抗震等级/保护层。</summary>
        internal static CivilRebarRule? ReadRebar(Modeling3D.ParamInput input, string kind)
        {
            // Seismic level and cover are always filled in, so the other fields decide whether the
            // rule is empty.
            var rule = new CivilRebarRule
            {
                SeismicLevel = input.Choice("seismic_level", "一级/二级/三级/四级", "二级"),
                ConcreteCover = input.Number("concrete_cover", 25),
            };
            // The cases must follow RebarFields. A fallback of 0 means a field missing from the
            // panel leaves that value unset.
            switch (kind)
            {
                case "column":
                    // Math.Round rounds to even, so 24.6 becomes 25 and 2.5 becomes 2.
                    rule.VerticalCount = (int)Math.Round(input.Number("vertical_count", 0));
                    rule.VerticalDiameter = (int)Math.Round(input.Number("vertical_diameter", 0));
                    rule.StirrupDiameter = (int)Math.Round(input.Number("stirrup_diameter", 0));
                    rule.StirrupSpacing = input.Number("stirrup_spacing", 0);
                    break;
                case "beam":
                    rule.TopCount = (int)Math.Round(input.Number("top_count", 0));
                    rule.TopDiameter = (int)Math.Round(input.Number("top_diameter", 0));
                    rule.BottomCount = (int)Math.Round(input.Number("bottom_count", 0));
                    rule.BottomDiameter = (int)Math.Round(input.Number("bottom_diameter", 0));
                    rule.StirrupDiameter = (int)Math.Round(input.Number("stirrup_diameter", 0));
                    rule.StirrupSpacing = input.Number("stirrup_spacing", 0);
                    break;
                case "slab":
                    rule.SlabBottomDiameter = (int)Math.Round(input.Number("slab_bottom_diameter", 0));
                    rule.SlabBottomSpacing = input.Number("slab_bottom_spacing", 0);
                    break;
                default:
                    rule.VerticalDiameter = (int)Math.Round(input.Number("vertical_diameter", 0));
                    rule.VerticalSpacing = input.Number("vertical_spacing", 0);
                    rule.HorizontalSpacing = input.Number("horizontal_spacing", 0);
                    break;
            }
            // An empty rule is returned as null, so the caller attaches no rule at all.
            return rule.IsEmpty ? null : rule;
        }

        /// <summary>构件截面输入：矩形 / 圆形 / 多段线轮廓。</summary>
        internal static CivilComponent BuildSectionComponent(Editor ed, Document doc, CivilKind kind,
            string title, ref double width, ref double length,
            double defaultHeight, string defaultCode, double defaultBase,
            Modeling3D.ParamInput input)
        {
            // Anything other than exactly "Circle" or "Polyline", including the "Rect" fallback,
            // takes the rectangle branch.
            var shape = input.Choice("section_shape", "矩形(Rect)/圆形(Circle)/多段线(Polyline)", "Rect");
            // The kind is stored as the name CivilComponentJson gives the enum value, which is the
            // same form PickComponent parses back.
            var component = new CivilComponent { Kind = CivilComponentJson.KindName(kind) };
            // Diameter and height are read from the panel before the centre is picked. Only X and
            // Y of the centre are kept, and the elevation comes from base_elevation.
            if (shape == "Circle")
            {
                var diameter = input.Number("diameter", 600);
                var height = input.Number("height", defaultHeight);
                var center = PPoint(ed, "圆心");
                component.Diameter = diameter;
                component.Height = height;
                component.BaseElevation = input.Number("base_elevation", defaultBase);
                component.OriginX = center.X;
                component.OriginY = center.Y;
                component.SectionShape = "circle";
            }
            else if (shape == "Polyline")
            {
                // forcePolyline skips the Rect/Polyline prompt and goes straight to picking a
                // closed polyline. Its 2D vertices become the section.
                var outline = POutline(ed, doc, title, forcePolyline: true);
                var height = input.Number("height", defaultHeight);
                component.OutlinePoints = outline;
                component.Height = height;
                component.BaseElevation = input.Number("base_elevation", defaultBase);
                component.SectionShape = "polygon";
            }
            else
            {
                // For a rectangle, the width and length fallbacks are the values passed in by ref,
                // and the final values are written back to those refs for the caller.
                var origin = PPoint(ed, title + "中心点");
                width = input.Number("width", width);
                length = input.Number("length", length);
                var height = input.Number("height", defaultHeight);
                component.Width = width;
                component.Length = length;
                component.Height = height;
                component.BaseElevation = input.Number("base_elevation", defaultBase);
                component.OriginX = origin.X;
                component.OriginY = origin.Y;
            }
            // The member code comes from the panel and falls back to the recipe's code prefix.
            component.Code = input.Text("code", defaultCode);
            return component;
        }

        /// <summary>
        /// PickComponent sets this id and ApplyRebarRule reads it. Because it is static it outlives
        /// the command, but PickComponent resets it to Null at the start of each pick.
        /// </summary>
        private static ObjectId _lastComponentId = ObjectId.Null;

        /// <summary>选择一个土建构件并读出 XData；allowed 为空则接受任意土建构件。</summary>
        private static CivilComponent PickComponent(Editor ed, Document doc, string message, params CivilKind[] allowed)
        {
            // Handle mode resolves an entity by its hex handle; Select mode uses the pickfirst set
            // or a new selection.
            var mode = PKey(ed, message + " [选对象(Select)/按句柄(Handle)]",
                "Select/Handle", "Select");
            var targetId = ObjectId.Null;
            // The reset means a cancelled or failed pick leaves no stale id for ApplyRebarRule.
            _lastComponentId = ObjectId.Null;
            if (mode == "Handle")
            {
                // The default answer is empty, which fails the hex parse and throws. A typed "2DA"
                // parses to 730.
                var hex = PStr(ed, "构件句柄（十六进制，如 2DA）", "");
                if (!long.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var raw))
                {
                    throw new InvalidOperationException("句柄格式不对：应为十六进制，如 2DA");
                }
                // A handle that resolves to a null id is reported as not found.
                doc.Database.TryGetObjectId(new Handle(raw), out targetId);
                if (targetId.IsNull)
                {
                    throw new InvalidOperationException($"找不到句柄为 {hex} 的图元");
                }
            }
            // The pickfirst set is only checked when no handle was given, so a resolved handle
            // takes priority.
            var implied = targetId.IsNull ? ed.SelectImplied() : null;
            if (implied is not null && implied.Status == PromptStatus.OK && implied.Value is { Count: > 0 })
            {
                // The first non-erased entity that carries civil XData is used and the rest are
                // ignored. Each check runs in its own transaction, which is aborted.
                foreach (var id in implied.Value.GetObjectIds())
                {
                    if (id.IsErased) { continue; }
                    using var tr = doc.Database.TransactionManager.StartTransaction();
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity entity && CivilXData.IsCivil(entity))
                    {
                        targetId = id;
                        tr.Abort(); // 只读，不消脏
                        break;
                    }
                    tr.Abort();
                }
                // The pickfirst set is cleared so a later command does not pick up the same
                // entities again.
                ed.SetImpliedSelection(new ObjectId[0]); // 清掉，免得下次误命中
            }
            if (targetId.IsNull)
            {
                // With nothing usable preselected, the user is asked to select. A cancelled
                // selection throws CancelException, which Run reports as a cancel.
                var options = new PromptSelectionOptions
                {
                    MessageForAdding = $"\n[土建] {message}（也可先选中构件再点菜单）",
                    AllowDuplicates = false,
                };
                var result = ed.GetSelection(options);
                if (result.Status != PromptStatus.OK) { throw new CancelException(); }
                // As with the pickfirst set, the first civil entity in the selection wins.
                foreach (var id in result.Value.GetObjectIds())
                {
                    if (id.IsErased) { continue; }
                    using var tr = doc.Database.TransactionManager.StartTransaction();
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity entity && CivilXData.IsCivil(entity))
                    {
                        targetId = id;
                        tr.Abort(); // 只读，不消脏
                        break;
                    }
                    tr.Abort();
                }
                if (targetId.IsNull)
                {
                    throw new InvalidOperationException("选中的对象里没有土建构件（没有 CADQTO_CIVIL 数据）");
                }
            }
            // The id is stored before the XData is read. Handle mode never ran the IsCivil check,
            // so a non-civil handle is rejected by the read below.
            _lastComponentId = targetId;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                if (tr.GetObject(targetId, OpenMode.ForRead) is not Entity entity
                    || !CivilXData.TryRead(entity, out var record))
                {
                    throw new InvalidOperationException("选中的不是土建构件（没有 CADQTO_CIVIL 数据）");
                }
                var component = CivilComponentJson.FromJson(record.Payload)
                                ?? throw new InvalidOperationException("构件数据解析失败");
                // The kind check applies only when allowed is non-empty and the stored kind
                // parses. A kind name that does not parse is let through.
                if (allowed.Length > 0
                    && CivilComponentJson.TryParseKind(component.Kind, out var actual)
                    && !allowed.Contains(actual))
                {
                    throw new InvalidOperationException($"该命令不适用于 {component.Kind}");
                }
                tr.Abort(); // 只读，不消脏
                return component;
            }
        }

        /// <summary>轮廓来源：矩形直接输入两角点；多段线则交互选一条闭合的。</summary>
        internal static List<double[]> POutline(Editor ed, Document doc, string what, bool forcePolyline = false)
        {
            // Rectangle mode asks for two opposite corners; polyline mode uses the vertices of a
            // closed lightweight polyline.
            var mode = forcePolyline ? "Polyline" : PKey(ed, what + "轮廓方式 [矩形(Rect)/多段线(Polyline)]", "Rect/Polyline", "Rect");
            if (mode == "Polyline")
            {
                return PickPolylineOutline(ed, doc);
            }

            // The second corner prompt uses the first corner as its base point, so the user sees a
            // rubber-band line.
            var first = PPoint(ed, what + "第一角点");
            var second = PPoint(ed, what + "对角点", first);
            return RectanglePoints(first, second);
        }

        private static List<double[]> PickPolylineOutline(Editor ed, Document doc)
        {
            // AddAllowedClass with exact match true accepts only lightweight Polyline entities,
            // not subclasses or other polyline types.
            var options = new PromptEntityOptions("\n选择闭合多段线（作为轮廓）");
            options.SetRejectMessage("\n请选择一条闭合的轻量多段线");
            options.AddAllowedClass(typeof(Polyline), true);
            var result = ed.GetEntity(options);
            if (result.Status != PromptStatus.OK) { throw new CancelException(); }
            using var tr = doc.Database.TransactionManager.StartTransaction();
            if (tr.GetObject(result.ObjectId, OpenMode.ForRead) is not Polyline polyline)
            {
                throw new InvalidOperationException("不是轻量多段线");
            }
            // An open polyline is rejected, because the outline is taken as a closed boundary.
            if (!polyline.Closed)
            {
                throw new InvalidOperationException("多段线未闭合（请先 PEDIT → Close）");
            }
            var outline = new List<double[]>();
            // Only the 2D vertices are taken, so an arc segment adds only its end vertices and its
            // bulge is dropped.
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                var p = polyline.GetPoint2dAt(i);
                outline.Add(new[] { p.X, p.Y });
            }
            tr.Abort(); // 只读，不消脏
            // The check runs after the transaction is aborted; fewer than three vertices cannot
            // enclose an area.
            if (outline.Count < 3)
            {
                throw new InvalidOperationException("轮廓点少于 3 个");
            }
            return outline;
        }

        private static List<double[]> RectanglePoints(Point3d a, Point3d b)
        {
            // The corners go around in order and Z is dropped. For example, a = (0,0) and b =
            // (3000,2000) give (0,0), (3000,0), (3000,2000), (0,2000). The direction follows which
            // corners were picked.
            return new List<double[]>
            {
                new[] { a.X, a.Y },
                new[] { b.X, a.Y },
                new[] { b.X, b.Y },
                new[] { a.X, b.Y },
            };
        }

        private static double PNum(Editor ed, string message, double defaultValue)
        {
            var options = new PromptDoubleOptions("\n[土建] " + message.Replace("{0}", defaultValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))
            {
                DefaultValue = defaultValue,
                UseDefaultValue = true,
                AllowNone = false,
            };
            var result = ed.GetDouble(options);
            if (result.Status != PromptStatus.OK) { throw new CancelException(); }
            return result.Value;
        }

        private static string PStr(Editor ed, string message, string defaultValue)
        {
            // The given default is used as the prompt's default value.
            var options = new PromptStringOptions("\n[土建] " + message)
            {
                DefaultValue = defaultValue,
                UseDefaultValue = true,
            };
            var result = ed.GetString(options);
            if (result.Status != PromptStatus.OK) { throw new CancelException(); }
            // An empty or whitespace answer returns the default; any other answer is trimmed. A
            // cancel throws CancelException.
            return string.IsNullOrWhiteSpace(result.StringResult)
                ? defaultValue
                : result.StringResult.Trim();
        }

        /// <summary>关键字菜单（如 Rect / Polyline）。</summary>
        private static string PKey(Editor ed, string message, string keywords, string defaultKeyword)
        {
            // AllowNone is false, so the user must pick one of the listed keywords or accept the
            // default.
            var options = new PromptKeywordOptions("\n[土建] " + message)
            {
                AllowNone = false,
            };
            // Keywords come from a slash-separated list. For example, "Select/Handle" adds two
            // keywords, and the chosen one is returned as written here.
            foreach (var keyword in keywords.Split('/'))
            {
                options.Keywords.Add(keyword);
            }
            options.Keywords.Default = defaultKeyword;
            var result = ed.GetKeywords(options);
            if (result.Status != PromptStatus.OK) { throw new CancelException(); }
            return result.StringResult;
        }

        internal static Point3d PPoint(Editor ed, string message, Point3d? basePoint = null)
        {
            // With a base point, AutoCAD draws a rubber-band line from it while the point is being
            // picked.
            var options = new PromptPointOptions("\n[土建] " + message);
            if (basePoint.HasValue)
            {
                options.UseBasePoint = true;
                options.BasePoint = basePoint.Value;
            }
            var result = ed.GetPoint(options);
            // Any status other than OK, such as Esc, becomes CancelException, which Run reports as
            // a cancel.
            if (result.Status != PromptStatus.OK) { throw new CancelException(); }
            return result.Value;
        }

        internal static (Point3d Start, Point3d End) PTwoPoints(Editor ed, string startMessage, string endMessage)
        {
            // The end point is prompted relative to the start, and both points are returned with
            // full X, Y, Z.
            var start = PPoint(ed, startMessage);
            var end = PPoint(ed, endMessage, start);
            return (start, end);
        }

        private static double[] ToArray(Point3d point)
        {
            return new[] { point.X, point.Y, point.Z };
        }

        /// <summary>
        /// Last-used rebar values are shared by the column, beam, slab and wall panels for the rest
        /// of the session. These are their starting values.
        /// </summary>
        private static double _cover = 25;
        private static int _verticalDiameter = 20;
        private static int _stirrupDiameter = 8;
        private static double _rebarSpacing = 200;

        /// <summary>
        /// The prompt helpers throw this when the user cancels. Run catches it separately, so a
        /// cancel is reported as "已取消" rather than as a failure.
        /// </summary>
        private sealed class CancelException : Exception
        {
        }

        /// <summary>把通用参数面板包成配方取值接口。</summary>
        private sealed class RecipeInput : Modeling3D.IRecipeInput
        {
            /// <summary>
            /// The wrapped panel is owned and disposed by RunRecipe; this class only reads from it.
            /// </summary>
            private readonly Modeling3D.ParamInput _input;

            public RecipeInput(Modeling3D.ParamInput input)
            {
                _input = input;
            }

            /// <summary>
            /// Every call is passed straight to the panel, so recipes get the same fallbacks and
            /// parsing as direct panel reads.
            /// </summary>
            public double Number(string name, double fallback) => _input.Number(name, fallback);
            public int Integer(string name, int fallback) => _input.Integer(name, fallback);
            public string Text(string name, string fallback) => _input.Text(name, fallback);
            public string Choice(string names, string choices, string fallback) => _input.Choice(names, choices, fallback);
        }
    }
}
