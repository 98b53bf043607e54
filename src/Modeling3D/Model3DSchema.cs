/*
 * Describes the component XData format as a nested tree of dictionaries, lists and strings.
 * Describe copies each kind spec and item rule into plain dictionaries. It wraps them with fixed
 * text sections on the XData record layout, units, field meanings, positioning per family and
 * common mistakes. Only the schema name, app id, marker, specs, items and notes vary between
 * calls. Everything else is the same constant text on every call.
 */
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 读懂构件 XData 的方法（交付给使用者）。
    /// 设计取向：XData 是**纯图元**——任何软件能打开、`entity_get` 能直接看见、SSGET 能按
    /// 1001 过滤；代价是单块 255 字节，载荷靠按 200 字节分块解决。
    /// </summary>
    public static class Model3DSchema
    {
        /// <summary>
        /// Specs and items come out in the order they are given. Derived entries keep their list
        /// order inside each kind.
        /// </summary>
        public static Dictionary<string, object?> Describe(
            string schemaName, string appId, string marker,
            IReadOnlyList<Model3DKindSpec> specs, IEnumerable<Model3DItemRule> items,
            IEnumerable<string>? notes = null)
        {
            // Each kind becomes one dictionary. A spec with one derived entry yields one kind
            // entry whose "derived" list has one element.
            var kinds = new List<object?>();
            foreach (var spec in specs)
            {
                kinds.Add(new Dictionary<string, object?>
                {
                    ["kind"] = spec.Kind,
                    ["title"] = spec.Title,
                    ["family"] = spec.Family.ToString(),
                    ["unit"] = spec.Unit,
                    ["fields"] = spec.Fields,
                    ["volume"] = spec.VolumeFormula,
                    ["area"] = spec.AreaFormula,
                    ["note"] = spec.Note,
                    ["supportsPath"] = spec.SupportsPath,
                    ["supportsOpenings"] = spec.SupportsOpenings,
                    ["derived"] = (spec.Derived ?? new System.Collections.Generic.List<Model3DDerivedSpec>()).Select(d => (object?)new Dictionary<string, object?>
                    {
                        ["key"] = d.Key, ["title"] = d.Title, ["unit"] = d.Unit, ["formula"] = d.Formula,
                        ["itemCode"] = d.ItemCode, ["requiresInsulation"] = d.RequiresInsulation
                    }).ToList()
                });
            }

            var itemList = new List<object?>();
            // A null item sequence gives an empty "items" list.
            foreach (var item in items ?? Enumerable.Empty<Model3DItemRule>())
            {
                itemList.Add(new Dictionary<string, object?>
                {
                    ["kind"] = item.Kind, ["itemCode"] = item.ItemCode,
                    ["itemName"] = item.ItemName, ["unit"] = item.Unit
                });
            }

            // Except for schema, appid and marker, all text below is constant and does not depend
            // on the specs passed in.
            var result = new Dictionary<string, object?>
            {
                ["schema"] = schemaName,
                ["xdata"] = new Dictionary<string, object?>
                {
                    ["appid"] = appId,
                    ["marker"] = marker,
                    ["layout"] = "1001=APPID, 1000=Q1(标记), 1000=kind, 1000=code, 1000…=载荷JSON（按≤200字节分块，顺序拼接）",
                    ["why"] = "XData 是纯图元：任何软件能打开、entity_get 直接可见、SSGET 可按 1001 过滤；代价是单块 255 字节 → 按 UTF-8 字节分块"
                },
                ["units"] = new Dictionary<string, object?>
                {
                    ["geometry"] = "由 unit 决定：millimeter（默认，CAD 图形单位）/ meter / centimeter",
                    ["quantities"] = "返回的量恒为 SI：体积 m³、面积 m²、长度 m",
                    ["quantityPick"] = "清单单位决定口径：m→长度、m2→面积、m3→体积、台/座/株/樘→件数"
                },
                ["field_dictionary"] = new Dictionary<string, object?>
                {
                    ["origin_x / origin_y"] = "平面定位基点（Section=截面中心；Plate=轮廓原点；Count=底面中心）",
                    ["base_elevation"] = "**底标高**（不是高度）",
                    ["top_elevation"] = "**顶标高**（不是高度）",
                    ["width"] = "X 向尺寸：截面宽 / 风管宽 / 桥架宽 / 外包盒宽",
                    ["length"] = "Y 向尺寸；轴线长度请用 start_point/end_point",
                    ["height"] = "竖向尺寸",
                    ["thickness"] = "竖向**厚度**（板/路面/天棚/地面/隔断）",
                    ["diameter"] = "外径（管道/井筒/圆柱/乔木胸径）",
                    ["wall_thickness"] = "壁厚；>0 时管道是空心（体积 π(R²−r²)L），0=实心",
                    ["crown_diameter"] = "树冠直径（乔木/灌木）",
                    ["outline_points"] = "轮廓点列 [[x,y],…]，**相对 origin_x/origin_y**",
                    ["start_point / end_point"] = "轴线端点 [x,y,z]；**z 是中心标高**（管线居中）",
                    ["path_points"] = "折线路径 [[x,y,z],…]（≥2 点）；给了它就沿折线扫掠，start/end 被忽略，长度按各段之和",
                    ["openings"] = "洞口列 [{width,height,sill_elevation,offset,count}]；墙/隔断的墙面与体积会扣掉",
                    ["host_code"] = "依附宿主编号（阀门 → 管道）；算量把本构件长度从宿主扣掉",
                    ["top_scale / random_seed"] = "放样族（假山）的顶面收缩比与确定性随机种子",
                    ["specification"] = "规格文本（DN100 / 200×100 / C30 / 胸径100），算量与报表按它分组",
                    ["system"] = "所属专业系统（给水/排水/消防/喷淋/采暖/通风/空调/动力/照明/弱电/燃气）；安装系统图按它分图",
                    ["section_shape"] = "rectangle（默认）/ circle / polygon",
                    ["quantity"] = "同规格数量（多根电缆、多台设备），默认 1",
                    ["rotation_angle"] = "绕 Z 轴旋转（度）"
                },
                ["positioning"] = new Dictionary<string, object?>
                {
                    ["section"] = "origin 为截面中心；从 base_elevation 往上 height/thickness",
                    ["axis_rect / axis_ring"] = "start→end 为中心线，点上的 z 也是中心标高；截面居中",
                    ["plate"] = "outline 相对 origin；从 top_elevation−thickness 往上",
                    ["sphere"] = "origin 为投影圆心；从 base_elevation 往上直径",
                    ["tree"] = "origin 为树心；base_elevation 为地面",
                    ["count"] = "origin 为底面中心；从 base_elevation 往上 height"
                },
                ["kinds"] = kinds,
                ["items"] = itemList,
                ["pitfall"] = new[]
                {
                    "轴线族（管道/风管/桥架/线缆/路缘石）的 z = **中心标高**，不是顶标高（土建梁是顶标高，别混）",
                    "outline_points 是相对 origin 的坐标；想用绝对坐标就把 origin 留 0",
                    "top_elevation / base_elevation 是**标高**，height / thickness 是**尺寸**",
                    "单位缺省 millimeter：写 length=3 是 3mm，不是 3m",
                    "清单单位决定取哪个量：管道填 m、风管填 m2、道路填 m2、乔木填 株",
                    "折线构件（path_points）长度按各段之和算，仍然只算**一个**构件；几何分段不影响量",
                    "墙/隔断的洞口必须同时进 openings（几何开洞可能失败，但量一定要扣）"
                }
            };
            // The "notes" key appears only when notes is non-null. An empty sequence still adds an
            // empty list. The sequence is enumerated once and copied, so later changes to a
            // caller's list do not reach the result.
            if (notes != null)
            {
                result["notes"] = new List<string>(notes);
            }

            return result;
        }
    }
}
