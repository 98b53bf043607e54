/*
 * Lists tagged 3D components in model space. For each entity it tries the XData application name
 * of each discipline in turn. The first name that reads successfully supplies the row, so an
 * entity appears at most once. A row holds the discipline label, kind, display title, code, a
 * specification string picked out of the JSON payload, the layer and the handle. Scan opens and
 * commits its own transaction. It returns the rows sorted by discipline, then kind title, then
 * code.
 */
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

public sealed class ModelTreeRow
{
    public string Discipline { get; set; }

    public string Kind { get; set; }

    public string KindTitle { get; set; }

    public string Code { get; set; }

    public string Specification { get; set; }

    public string Layer { get; set; }

    public string Handle { get; set; }

    public AcDb.ObjectId Id { get; set; }

    public string Display
    {
        get
        {
            // A blank code shows a placeholder. Example: code "KZ1", specification "400x400" and
            // handle "2A3" give "KZ1  400x400  @2A3", and with no specification the result is "KZ1
            // @2A3".
            string code = string.IsNullOrWhiteSpace(Code) ? "(未编号)" : Code;
            return string.IsNullOrWhiteSpace(Specification)
                ? code + "  @" + Handle
                : code + "  " + Specification + "  @" + Handle;
        }
    }
}

public static class ModelTreeCatalog
{
    /// <summary>
    /// Each pair is a discipline label and an XData application name. List order decides which
    /// label wins when an entity carries several groups.
    /// </summary>
    public static readonly IReadOnlyList<Tuple<string, string>> Sources = new List<Tuple<string, string>>
    {
        Tuple.Create("土建", "CADQTO_CIVIL"),
        Tuple.Create("安装", "CADQTO_MEP"),
        Tuple.Create("市政", "CADQTO_MUNICIPAL"),
        Tuple.Create("装饰装修", "CADQTO_FITOUT"),
        Tuple.Create("通用", "CADQTO_MODEL3D"),
        Tuple.Create("钢结构", "CADQTO_STEEL"),
    };

    /// <summary>
    /// Keys match case-insensitively, and TitleOf returns the raw kind for any key not listed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> KindTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["column"] = "柱", ["tie_column"] = "构造柱", ["wall"] = "墙", ["parapet"] = "女儿墙",
        ["beam"] = "梁", ["ring_beam"] = "圈梁", ["lintel"] = "过梁", ["slab"] = "板",
        ["raft"] = "筏板", ["stair"] = "楼梯", ["canopy"] = "雨篷", ["post_cast_strip"] = "后浇带",
        ["foundation"] = "独立基础", ["strip_foundation"] = "条形基础", ["pile_cap"] = "桩承台", ["pile"] = "桩",
        ["cushion"] = "垫层", ["earthwork"] = "土方", ["sump_pit"] = "集水坑", ["slab_opening"] = "板洞",
        ["apron"] = "散水", ["step"] = "台阶", ["rebar"] = "钢筋",
        ["steel_column"] = "钢柱", ["steel_beam"] = "钢梁", ["steel_brace"] = "钢支撑", ["steel_purlin"] = "檩条",
        ["pipe"] = "管道", ["duct"] = "风管", ["cable_tray"] = "桥架", ["cable"] = "线缆",
        ["equipment"] = "设备", ["valve"] = "阀门", ["sanitary_fixture"] = "洁具", ["radiator"] = "散热器", ["terminal"] = "末端",
        ["road_layer"] = "道路结构层", ["manhole"] = "检查井", ["catch_basin"] = "雨水口", ["curb"] = "路缘石",
        ["gutter"] = "排水沟", ["sidewalk"] = "人行道", ["pipe_culvert"] = "管涵", ["box_culvert"] = "箱涵", ["tunnel"] = "隧道",
        ["bridge_deck"] = "桥面铺装", ["bridge_pile"] = "桥梁桩基", ["pier"] = "桥墩", ["pier_cap"] = "盖梁",
        ["girder"] = "梁体", ["bearing"] = "支座", ["expansion_joint"] = "伸缩缝", ["bridge_parapet"] = "桥梁护栏",
        ["tunnel_portal"] = "洞门", ["tunnel_lining"] = "二衬", ["tunnel_invert"] = "仰拱", ["tunnel_support"] = "初支",
        ["arch_culvert"] = "拱涵", ["culvert_headwall"] = "涵洞洞口",
        ["tree"] = "乔木", ["shrub"] = "灌木", ["lawn"] = "草坪", ["paving"] = "园路铺装",
        ["fence"] = "围栏", ["landscape_wall"] = "景墙", ["rockery"] = "假山",
        ["pool_wall"] = "水池池壁", ["pool_floor"] = "水池池底",
        ["floor_finish"] = "楼地面", ["wall_finish"] = "墙面", ["ceiling"] = "天棚",
        ["door"] = "门", ["window"] = "窗", ["curtain_wall"] = "幕墙",
        ["partition"] = "隔断", ["skirting"] = "踢脚",
    };

    public static List<ModelTreeRow> Scan(AcDb.Database database)
    {
        var rows = new List<ModelTreeRow>();
        // A null database yields an empty list, not an exception.
        if (database == null) return rows;
        using (AcDb.Transaction tr = database.TransactionManager.StartTransaction())
        {
            // Only model space is scanned, whatever space is current.
            var space = (AcDb.BlockTableRecord)tr.GetObject(
                ((AcDb.SymbolTable)tr.GetObject(database.BlockTableId, AcDb.OpenMode.ForRead))[AcDb.BlockTableRecord.ModelSpace],
                AcDb.OpenMode.ForRead);
            foreach (AcDb.ObjectId id in space)
            {
                // Anything that is not an Entity, so it cannot carry XData, is skipped.
                if (tr.GetObject(id, AcDb.OpenMode.ForRead) is not AcDb.Entity entity) continue;
                foreach (Tuple<string, string> source in Sources)
                {
                    if (!Model3DXData.TryRead(entity, source.Item2, out Model3DXDataRecord record)) continue;
                    rows.Add(new ModelTreeRow
                    {
                        Discipline = source.Item1,
                        Kind = string.IsNullOrWhiteSpace(record.Kind) ? "unknown" : record.Kind,
                        KindTitle = TitleOf(record.Kind),
                        Code = record.Code ?? string.Empty,
                        Specification = Extract(record.Payload, "specification"),
                        Layer = entity.Layer,
                        Handle = entity.Handle.ToString(),
                        Id = id,
                    });
                    // The first matching source ends the search for this entity.
                    break;
                }
            }

            tr.Commit();
            return rows.OrderBy(r => r.Discipline).ThenBy(r => r.KindTitle).ThenBy(r => r.Code).ToList();
        }
    }

    public static string TitleOf(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return "(未知构件)";
        return KindTitles.TryGetValue(kind, out string? title) ? title : kind;
    }

    /// <summary>
    /// Plain text search, not JSON parsing. It takes the first quoted field name
    /// (case-insensitive), the first colon after it, and the text between the next two double
    /// quotes. Example: {"specification":"C30"} gives C30. A missing key, colon or quote gives an
    /// empty string.
    /// </summary>
    private static string Extract(string payload, string field)
    {
        if (string.IsNullOrEmpty(payload)) return string.Empty;
        string key = "\"" + field + "\"";
        int index = payload.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (index < 0) return string.Empty;
        int colon = payload.IndexOf(':', index + key.Length);
        if (colon < 0) return string.Empty;
        int start = payload.IndexOf('"', colon + 1);
        if (start < 0) return string.Empty;
        int end = payload.IndexOf('"', start + 1);
        return end < 0 ? string.Empty : payload.Substring(start + 1, end - start - 1);
    }
}
