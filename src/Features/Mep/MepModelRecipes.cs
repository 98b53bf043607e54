/*
 * Defines the installation-trade drawing recipes as static Model3DRecipe instances and exposes
 * them, together with the model-takeoff command, through All. Each drawing recipe pairs a
 * FieldsFactory with a Compose callback. FieldsFactory builds the parameter panel and seeds it
 * from private static fields. Compose reads the panel back through g.Input, writes the dimensions
 * into those same fields and returns one Model3DComponent. Path recipes take their geometry from
 * g.Start, g.End and g.Path; point recipes take X, Y and Z from g.Point. The fields are static, so
 * remembered values last for the life of the loaded class and are shared by every document.
 */
using System;
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>
    /// Model3D recipe 版安装模型建模 —— 管道/风管/桥架/线缆/设备/阀门/器具/支吊架，
    /// 由配方声明参数面板与构件组装；算量复用 Model3DCommandHelpers。
    /// 历史字段记忆沿用静态默认值；阀门所属系统选"跟随"时留空。
    /// </summary>
    public static class MepModelRecipes
    {
        private const string Prefix = "[安装] ";

        /// <summary>
        /// All is built on first read rather than by a field initializer. Static readonly fields
        /// initialize in textual order, so an array built here at type initialization would capture
        /// the recipes declared below as null. Takeoff is listed last, alongside the drawing
        /// recipes.
        /// </summary>
        private static Model3DRecipe[] _all;
        public static System.Collections.Generic.IReadOnlyList<Model3DRecipe> All
        {
            get { return _all ?? (_all = new[] { Pipe, Duct, CableTray, Cable, Equipment, Valve, SanitaryFixture, Support, Takeoff }); }
        }

        /// <summary>
        /// Builds the "Name(Code)" labels for system pick lists from the MEP catalog, in the
        /// catalog's Sorted order. The catalog is reloaded on every call, so each new panel
        /// reflects catalog edits.
        /// </summary>
        private static string[] SystemOptions()
        {
            // The load error text is not inspected; an empty result is covered by the fallback
            // below.
            string err;
            var catalog = MepFeature.LoadCatalog(out err);
            // A blank code falls back to the name. A system named 给水 with code J gives "给水(J)";
            // the same system with a blank code gives "给水(给水)".
            var names = catalog.Sorted().Select(s => s.Name + "(" + (string.IsNullOrWhiteSpace(s.Code) ? s.Name : s.Code) + ")").ToArray();
            // The result is never empty, which DefaultOf relies on when it falls back to
            // options[0].
            return names.Length > 0 ? names : new[] { "给水(J)" };
        }

        private static string DefaultOf(string[] options, string code)
        {
            // Matches on the "(code)" suffix, ignoring case, so code "j" still selects "给水(J)". If
            // no label ends with that code, for example code P against the single fallback option,
            // the first option is returned.
            return options.FirstOrDefault(o => o.EndsWith("(" + code + ")", StringComparison.OrdinalIgnoreCase)) ?? options[0];
        }

        private static string[] SystemOptionsWithFollow()
        {
            // "跟随" is placed first, ahead of the catalog labels, so it always appears in the
            // valve's list even when the catalog is empty.
            var list = new System.Collections.Generic.List<string> { "跟随" };
            list.AddRange(SystemOptions());
            return list.ToArray();
        }

        /// <summary>
        /// These hold the last values entered. FieldsFactory reads them as panel defaults and
        /// Compose overwrites them, so the next pipe panel opens with the previous pipe's size.
        /// </summary>
        private static double _pipeOuterDiameter = 114, _pipeWallThickness = 4;
        private static string _pipeSpec = "DN100";
        public static readonly Model3DRecipe Pipe = new Model3DRecipe
        {
            Industry = "安装", Kind = "pipe", Title = "管道", Command = "AZ_M_PIPE",
            PanelTitle = "管道参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Path,
            PathPrompt = "管道",
            FieldsFactory = () =>
            {
                // The system default is the label whose code is J, or the first catalog label if
                // none has that code.
                var opts = SystemOptions();
                return new[] { RecipeField.Str("specification", "规格（DN）", _pipeSpec),
                    RecipeField.Pick("system", "所属系统", DefaultOf(opts, "J"), opts),
                    RecipeField.Num("diameter", "外径", _pipeOuterDiameter),
                    RecipeField.Num("wall_thickness", "壁厚（0=实心）", _pipeWallThickness),
                    RecipeField.Str("code", "构件编号", "G1") };
            },
            Compose = g =>
            {
                // Each remembered field is updated before the component is built, so the component
                // and the next panel see the same value.
                _pipeSpec = g.Input.Text("specification", _pipeSpec);
                // Choice is given a slash-separated list and a default of its own; the panel
                // default chosen above does not feed into this call.
                var system = g.Input.Choice("system", "给水/排水/雨水/消火栓/喷淋/采暖", "给水");
                _pipeOuterDiameter = g.Input.Number("diameter", _pipeOuterDiameter);
                _pipeWallThickness = g.Input.Number("wall_thickness", _pipeWallThickness);
                // The component code is not remembered; it reverts to "G1" for every new panel.
                return new Model3DComponent { Kind = "pipe", Code = g.Input.Text("code", "G1"),
                    Specification = _pipeSpec, System = system, StartPoint = g.Start, EndPoint = g.End,
                    PathPoints = g.Path, Diameter = _pipeOuterDiameter, WallThickness = _pipeWallThickness };
            }
        };

        private static double _ductWidth = 800, _ductHeight = 320;
        public static readonly Model3DRecipe Duct = new Model3DRecipe
        {
            Industry = "安装", Kind = "duct", Title = "风管", Command = "AZ_M_DUCT",
            PanelTitle = "风管参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Path,
            PathPrompt = "风管",
            FieldsFactory = () =>
            {
                var opts = SystemOptions();
                return new[] { RecipeField.Num("width", "风管宽", _ductWidth), RecipeField.Num("height", "风管高", _ductHeight),
                    RecipeField.Pick("system", "所属系统", DefaultOf(opts, "P"), opts), RecipeField.Str("code", "构件编号", "F1") };
            },
            Compose = g =>
            {
                _ductWidth = g.Input.Number("width", _ductWidth);
                _ductHeight = g.Input.Number("height", _ductHeight);
                var system = g.Input.Choice("system", "通风/空调/防排烟", "通风");
                // The specification is derived from the size rather than typed in. For the
                // defaults it joins Model3DJson.N(800) and Model3DJson.N(320) with "x".
                return new Model3DComponent { Kind = "duct", Code = g.Input.Text("code", "F1"), System = system,
                    Specification = Model3DJson.N(_ductWidth) + "x" + Model3DJson.N(_ductHeight),
                    StartPoint = g.Start, EndPoint = g.End, PathPoints = g.Path, Width = _ductWidth, Height = _ductHeight };
            }
        };

        private static double _trayWidth = 200, _trayHeight = 100;
        public static readonly Model3DRecipe CableTray = new Model3DRecipe
        {
            Industry = "安装", Kind = "cable_tray", Title = "桥架", Command = "AZ_M_TRAY",
            PanelTitle = "桥架参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Path,
            PathPrompt = "桥架",
            FieldsFactory = () =>
            {
                var opts = SystemOptions();
                // The specification field starts empty even though width and height are
                // remembered.
                return new[] { RecipeField.Num("width", "桥架宽", _trayWidth), RecipeField.Num("height", "桥架高", _trayHeight),
                    RecipeField.Str("specification", "规格", string.Empty),
                    RecipeField.Pick("system", "所属系统", DefaultOf(opts, "DL"), opts), RecipeField.Str("code", "构件编号", "QJ1") };
            },
            Compose = g =>
            {
                _trayWidth = g.Input.Number("width", _trayWidth);
                _trayHeight = g.Input.Number("height", _trayHeight);
                // The width-by-height string is built from the just-updated size and passed as
                // Text's fallback. A 200 by 100 tray therefore falls back to the N-formatted "200"
                // and "100" joined by "x".
                var spec = g.Input.Text("specification", Model3DJson.N(_trayWidth) + "x" + Model3DJson.N(_trayHeight));
                var system = g.Input.Choice("system", "动力/照明/弱电", "动力");
                return new Model3DComponent { Kind = "cable_tray", Code = g.Input.Text("code", "QJ1"),
                    Specification = spec, System = system, StartPoint = g.Start, EndPoint = g.End,
                    PathPoints = g.Path, Width = _trayWidth, Height = _trayHeight };
            }
        };

        private static double _cableDiameter = 20;
        private static int _cableCount = 1;
        public static readonly Model3DRecipe Cable = new Model3DRecipe
        {
            Industry = "安装", Kind = "cable", Title = "线缆", Command = "AZ_M_CABLE",
            PanelTitle = "线缆参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Path,
            PathPrompt = "线缆",
            FieldsFactory = () =>
            {
                var opts = SystemOptions();
                return new[] { RecipeField.Num("diameter", "线缆外径", _cableDiameter),
                    RecipeField.Int("quantity", "同路径根数", _cableCount, "根"),
                    RecipeField.Str("specification", "规格（如 YJV-4×25）", string.Empty),
                    RecipeField.Pick("system", "所属系统", DefaultOf(opts, "ZM"), opts), RecipeField.Str("code", "构件编号", "L1") };
            },
            Compose = g =>
            {
                _cableDiameter = g.Input.Number("diameter", _cableDiameter);
                // The count is clamped to at least 1 before it is stored. An entry of 0 or -3 is
                // saved and used as 1, so the next panel also opens at 1.
                _cableCount = Math.Max(1, g.Input.Integer("quantity", _cableCount));
                var system = g.Input.Choice("system", "动力/照明/弱电", "照明");
                return new Model3DComponent { Kind = "cable", Code = g.Input.Text("code", "L1"),
                    Specification = g.Input.Text("specification", string.Empty), System = system,
                    StartPoint = g.Start, EndPoint = g.End, PathPoints = g.Path, Diameter = _cableDiameter, Quantity = _cableCount };
            }
        };

        private static double _equipmentWidth = 1200, _equipmentLength = 800, _equipmentHeight = 1500;
        public static readonly Model3DRecipe Equipment = new Model3DRecipe
        {
            Industry = "安装", Kind = "equipment", Title = "设备", Command = "AZ_M_EQUIP",
            PanelTitle = "设备参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Point,
            PointPrompt = "设备中心点",
            FieldsFactory = () => new[] { RecipeField.Str("specification", "设备名称", "空调机组"), RecipeField.Num("width", "长（X）", _equipmentWidth),
                RecipeField.Num("length", "宽（Y）", _equipmentLength), RecipeField.Num("height", "高", _equipmentHeight),
                RecipeField.Int("quantity", "数量", 1, "台"),
                RecipeField.Str("system", "所属系统（可填自定义：中水/压缩空气…）", "通风"), RecipeField.Str("code", "构件编号", "SB1") },
            Compose = g =>
            {
                _equipmentWidth = g.Input.Number("width", _equipmentWidth);
                _equipmentLength = g.Input.Number("length", _equipmentLength);
                _equipmentHeight = g.Input.Number("height", _equipmentHeight);
                // Point recipes map g.Point[0], [1] and [2] to OriginX, OriginY and BaseElevation,
                // so the equipment box sits on the picked point's height. The quantity, like the
                // name and system, is not remembered and reverts to 1.
                return new Model3DComponent { Kind = "equipment", Code = g.Input.Text("code", "SB1"),
                    Specification = g.Input.Text("specification", "空调机组"), System = g.Input.Text("system", "通风"),
                    OriginX = g.Point[0], OriginY = g.Point[1], BaseElevation = g.Point[2],
                    Width = _equipmentWidth, Length = _equipmentLength, Height = _equipmentHeight,
                    Quantity = Math.Max(1, g.Input.Integer("quantity", 1)) };
            }
        };

        private static double _valveSize = 240;
        public static readonly Model3DRecipe Valve = new Model3DRecipe
        {
            Industry = "安装", Kind = "valve", Title = "阀门", Command = "AZ_M_VALVE",
            PanelTitle = "阀门参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Point,
            PointPrompt = "阀门位置",
            FieldsFactory = () =>
            {
                var sys = SystemOptionsWithFollow();
                return new[] { RecipeField.Str("specification", "规格（DN）", "DN100"),
                    RecipeField.Num("length", "占管长度", _valveSize),
                    RecipeField.Str("host_code", "所属管道编号（可空）", string.Empty),
                    RecipeField.Pick("system", "所属系统（跟随管道=不填）", "跟随", sys),
                    RecipeField.Int("quantity", "数量", 1, "个"), RecipeField.Str("code", "构件编号", "FM1") };
            },
            Compose = g =>
            {
                // One remembered size drives width, length, height and diameter alike, so the
                // valve is modelled as a cube of that edge.
                _valveSize = g.Input.Number("length", _valveSize);
                var system = g.Input.Choice("system", "跟随/给水/排水/雨水/消火栓/喷淋/采暖", "跟随");
                return new Model3DComponent { Kind = "valve", Code = g.Input.Text("code", "FM1"),
                    Specification = g.Input.Text("specification", "DN100"),
                    OriginX = g.Point[0], OriginY = g.Point[1], BaseElevation = g.Point[2] - _valveSize / 2,
                    Width = _valveSize, Length = _valveSize, Height = _valveSize, Diameter = _valveSize,
                    Quantity = Math.Max(1, g.Input.Integer("quantity", 1)), HostCode = g.Input.Text("host_code", string.Empty),
                    System = system == "跟随" ? string.Empty : system };
            }
        };

        private static double _fixtureWidth = 600, _fixtureLength = 450, _fixtureHeight = 800;
        public static readonly Model3DRecipe SanitaryFixture = new Model3DRecipe
        {
            Industry = "安装", Kind = "sanitary_fixture", Title = "卫生器具", Command = "AZ_M_FIXTURE",
            PanelTitle = "卫生器具参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Point,
            PointPrompt = "器具位置",
            FieldsFactory = () => new[] { RecipeField.Str("specification", "器具类型", "洗脸盆"), RecipeField.Num("width", "长（X）", _fixtureWidth),
                RecipeField.Num("length", "宽（Y）", _fixtureLength), RecipeField.Num("height", "高", _fixtureHeight),
                RecipeField.Str("system", "所属系统（可填自定义：中水/直饮水…）", "给水"), RecipeField.Str("code", "构件编号", "JJ1") },
            Compose = g =>
            {
                _fixtureWidth = g.Input.Number("width", _fixtureWidth);
                _fixtureLength = g.Input.Number("length", _fixtureLength);
                _fixtureHeight = g.Input.Number("height", _fixtureHeight);
                // Unlike equipment and supports, fixtures set no Quantity, and their system is
                // free text rather than a catalog pick.
                return new Model3DComponent { Kind = "sanitary_fixture", Code = g.Input.Text("code", "JJ1"),
                    Specification = g.Input.Text("specification", "洗脸盆"), System = g.Input.Text("system", "给水"),
                    OriginX = g.Point[0], OriginY = g.Point[1], BaseElevation = g.Point[2],
                    Width = _fixtureWidth, Length = _fixtureLength, Height = _fixtureHeight };
            }
        };

        private static double _supportWidth = 100, _supportLength = 100, _supportHeight = 600;
        public static readonly Model3DRecipe Support = new Model3DRecipe
        {
            Industry = "安装", Kind = "support", Title = "支吊架", Command = "AZ_M_SUPPORT",
            PanelTitle = "支吊架参数", Prefix = Prefix, AppId = "CADQTO_MEP",
            Specs = MepModelKinds.Specs, Input = ModelInputKind.Point,
            PointPrompt = "支架位置",
            FieldsFactory = () => new[] { RecipeField.Num("width", "长（X）", _supportWidth), RecipeField.Num("length", "宽（Y）", _supportLength),
                RecipeField.Num("height", "高", _supportHeight),
                RecipeField.Int("quantity", "数量", 1, "个"), RecipeField.Str("code", "构件编号", "ZJ1") },
            Compose = g =>
            {
                _supportWidth = g.Input.Number("width", _supportWidth);
                _supportLength = g.Input.Number("length", _supportLength);
                _supportHeight = g.Input.Number("height", _supportHeight);
                // Supports set neither System nor Specification; only the code, box size, position
                // and clamped quantity are filled.
                return new Model3DComponent { Kind = "support", Code = g.Input.Text("code", "ZJ1"),
                    OriginX = g.Point[0], OriginY = g.Point[1], BaseElevation = g.Point[2],
                    Width = _supportWidth, Length = _supportLength, Height = _supportHeight, Quantity = Math.Max(1, g.Input.Integer("quantity", 1)) };
            }
        };

        /// <summary>
        /// Takeoff uses Action in place of FieldsFactory and Compose, and its Kind is set to the
        /// command name.
        /// </summary>
        public static readonly Model3DRecipe Takeoff = new Model3DRecipe
        {
            Industry = "安装", Kind = "AZ_M_SL", Title = "模型算量", Command = "AZ_M_SL",
            Prefix = Prefix, Input = ModelInputKind.Custom,
            Action = context =>
            {
                Model3DCommandHelpers.Run(context, Prefix, "模型算量", (doc, ed) =>
                {
                    // The data directory is created first because both rules.json and the CSV
                    // output path point into it. CreateDirectory does nothing when the directory
                    // already exists.
                    Directory.CreateDirectory(MepFeature.DataDir());
                    var cfgPath = Path.Combine(MepFeature.DataDir(), "rules.json");
                    // Rules are reloaded on every run, so edits to rules.json take effect without
                    // reloading the plug-in.
                    var rules = MepRuleSet.LoadOrCreate(cfgPath, null);
                    // rules.ModelItemFor is passed as a method group; the helper calls it to map
                    // each model component to a takeoff item. The CSV is written under the same
                    // data directory as the rules.
                    Model3DCommandHelpers.Takeoff(doc, ed, Prefix, "安装", MepModelKinds.Specs,
                        rules.ModelItemFor, "CADQTO_MEP", Path.Combine(MepFeature.DataDir(), "模型算量.csv"));
                });
            }
        };
    }
}
