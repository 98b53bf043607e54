/*
 * Defines the MEP kind catalog: eight Model3DKindSpec entries, each giving a kind's geometry
 * family, area basis, bill unit, layer, accepted fields and formula text. It also supplies default
 * bill rules and a machine-readable description. Find and Describe delegate to Model3DTakeoff.Find
 * and Model3DSchema.Describe with this catalog, and DefaultItems provides rules in the shape
 * MatchRule chooses among. AppId and Marker are passed to the schema as the XData application name
 * and marker.
 */
using System.Collections.Generic;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>
    /// 机电（MEP）3D ——「组件目录」思路。
    /// 这里只定义**族目录**：每个 kind 怎么生成几何、怎么算工程量、清单归哪一项。
    /// 存储与取回在 CAD 里就是纯图元（XData）本身，没有别的目录。
    /// </summary>
    public static class MepModelKinds
    {
        /// <summary>载荷 XData 应用程序名</summary>
        public const string AppId = "CADQTO_MEP";

        /// <summary>标记值</summary>
        public const string Marker = "Q1";

        /// <summary>族目录</summary>
        public static readonly IReadOnlyList<Model3DKindSpec> Specs = new List<Model3DKindSpec>
        {
            new Model3DKindSpec
            {
                // Kind values are already lower-case with underscores, which is the form Find
                // produces from its input, so a spelling like cable-tray still resolves. Only
                // valve sets DeductsHostLength, so in Build only valves shorten a host pipe's
                // metres, falling back to diameter when their length is 0. SupportsPath is set on
                // the four axis kinds and on none of the count kinds. A spec's Unit is used only
                // when the matched rule leaves its own Unit blank.
                Kind = "pipe", Title = "管道", Family = Model3DFamily.AxisRing, AreaBasis = Model3DAreaBasis.Surface,
                Unit = "m", Layer = "安装-管道", SupportsPath = true,
                Fields = "start_point,end_point,path_points,diameter,wall_thickness,specification,quantity",
                VolumeFormula = "π/4×(外径²−内径²)×管长（管壁体积；wall_thickness=0 时按实心）",
                AreaFormula = "外表面 π×外径×管长",
                Note = "z 是**管中心标高**；清单按 m 计，规格（DN）决定挂哪一条清单项",
            },
            new Model3DKindSpec
            {
                Kind = "duct", Title = "风管", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Developed,
                Unit = "m2", Layer = "安装-风管", SupportsPath = true,
                Fields = "start_point,end_point,width,height,specification",
                VolumeFormula = "宽×高×管长",
                AreaFormula = "展开面积 2×(宽+高)×管长（GB 50854 风管按 m²）",
                Note = "截面居中于中心线；宽/高是**内净尺寸**（不含法兰）",
            },
            new Model3DKindSpec
            {
                Kind = "cable_tray", Title = "桥架", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face,
                Unit = "m", Layer = "安装-桥架", SupportsPath = true,
                Fields = "start_point,end_point,width,height,specification",
                VolumeFormula = "宽×高×长",
                AreaFormula = "单面 长×高",
                Note = "清单按 m；规格可写 200×100",
            },
            new Model3DKindSpec
            {
                Kind = "cable", Title = "线缆", Family = Model3DFamily.AxisRing, AreaBasis = Model3DAreaBasis.Surface,
                Unit = "m", Layer = "安装-线缆", SupportsPath = true,
                Fields = "start_point,end_point,diameter,quantity,specification",
                VolumeFormula = "π/4×直径²×长度×根数（实心示意；线缆本身不按体积计量）",
                AreaFormula = "外表面 π×直径×长度",
                Note = "**quantity = 同路径根数**（3 根同走向的电缆填 3，长度自动 ×3）；三维只画一根代表",
            },
            new Model3DKindSpec
            {
                Kind = "equipment", Title = "设备", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline,
                Unit = "台", Layer = "安装-设备",
                Fields = "origin_x,origin_y,base_elevation,width,length,height,quantity,specification",
                VolumeFormula = "外包盒 宽×长×高（只为看得见，不参与清单）",
                AreaFormula = "底面积 宽×长",
                Note = "清单按台；这里是**占位体**，不是设备真模型",
            },
            new Model3DKindSpec
            {
                Kind = "valve", Title = "阀门", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline,
                Unit = "个", Layer = "安装-阀门", DeductsHostLength = true,
                Fields = "origin_x,origin_y,base_elevation,width,length,height,diameter,quantity,specification",
                VolumeFormula = "外包盒（占位）",
                AreaFormula = "底面积",
                Note = "清单按个；规格写 DN100",
            },
            new Model3DKindSpec
            {
                Kind = "sanitary_fixture", Title = "卫生器具", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline,
                Unit = "组", Layer = "安装-洁具",
                Fields = "origin_x,origin_y,base_elevation,width,length,height,quantity,specification",
                VolumeFormula = "外包盒（占位）",
                AreaFormula = "底面积",
                Note = "清单按组/套；规格写 洗脸盆 / 大便器",
            },
            new Model3DKindSpec
            {
                Kind = "support", Title = "支吊架", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline,
                Unit = "个", Layer = "安装-支架",
                Fields = "origin_x,origin_y,base_elevation,width,length,height,quantity,specification",
                VolumeFormula = "外包盒（占位）",
                AreaFormula = "底面积",
                Note = "清单按个；按 kg 计价的地区请在 rules.json 里改单位并自行换算",
            },
        };

        /// <summary>按种类查目录</summary>
        public static Model3DKindSpec Find(string kind) => Model3DTakeoff.Find(Specs, kind);

        /// <summary>
        /// 种类 → 清单项的**缺省映射**（规格优先）。
        /// <para>
        /// 可以由调用方在 rules.json 的 model 段（kind + specificationContains）覆盖。
        /// 按规格挂清单项是为了让「DN100 管的量进 DN100 那一项」而不是混在一起。
        /// </para>
        /// </summary>
        public static List<Model3DItemRule> DefaultItems()
        {
            // Returns a new list on each call, so callers may edit it. Each rule's unit equals its
            // kind's spec unit. Under MatchRule, a pipe with spec DN100 gets the DN100 item (score
            // 5), DN50 gets the DN50 item (score 4), and an empty spec gets the unfiltered
            // 031001009 fallback. Every other kind has a single unfiltered rule, so its
            // specification never changes the item it gets.
            return new List<Model3DItemRule>
            {
                new Model3DItemRule { Kind = "pipe", SpecificationContains = "DN100|100", ItemCode = "031001002", ItemName = "镀锌钢管 DN100", Unit = "m" },
                new Model3DItemRule { Kind = "pipe", SpecificationContains = "DN50|50", ItemCode = "031001001", ItemName = "镀锌钢管 DN50", Unit = "m" },
                new Model3DItemRule { Kind = "pipe", ItemCode = "031001009", ItemName = "镀锌钢管（未分规格）", Unit = "m" },

                new Model3DItemRule { Kind = "duct", ItemCode = "030702001", ItemName = "碳钢通风管道", Unit = "m2" },

                new Model3DItemRule { Kind = "cable_tray", ItemCode = "030411004", ItemName = "桥架", Unit = "m" },

                new Model3DItemRule { Kind = "cable", ItemCode = "030408001", ItemName = "电力电缆", Unit = "m" },

                new Model3DItemRule { Kind = "equipment", ItemCode = "030701003", ItemName = "通风空调设备", Unit = "台" },

                new Model3DItemRule { Kind = "valve", ItemCode = "031003001", ItemName = "螺纹阀门", Unit = "个" },

                new Model3DItemRule { Kind = "sanitary_fixture", ItemCode = "031004008", ItemName = "其他成品卫生器具", Unit = "组" },

                new Model3DItemRule { Kind = "support", ItemCode = "031002001", ItemName = "管道支架", Unit = "个" },
            };
        }

        /// <summary>机器可读的目录（工作簿与 --schema 共用）</summary>
        public static object Describe() => Model3DSchema.Describe(
            schemaName: "qto.mep.model/1",
            appId: AppId,
            marker: Marker,
            specs: Specs,
            items: DefaultItems(),
            notes: new[]
            {
                "管道按 m 计，规格（DN100/DN50）决定挂哪条清单项；规则里用 specificationContains 区分",
                "风管清单单位是 m²（展开面积），不是长度 —— 别把风管当管道算",
                "线缆的 quantity 是同路径根数，长度会自动乘上去；三维只画一根代表",
            });
    }
}
