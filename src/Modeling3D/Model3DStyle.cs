/*
 * Maps a component kind to a fixed colour and transparency rule, then applies that rule to drawing
 * objects. The static constructor fills the table once. For resolves a kind to a rule and falls
 * back to a light grey default. ApplyToLayer puts the rule's true colour on the layer, and
 * ApplyToEntity sets the entity to ByLayer so it shows that colour, adding transparency per
 * entity. ShouldRecolor gates layer recolouring so that only layers still at colour index 7 are
 * changed.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>回代可识别样式规则（RGB+透明度）。</summary>
public sealed class Model3DStyleRule
{
    /// <summary>
    /// Lookup key into the style table; Fallback is the only rule with an empty Kind.
    /// </summary>
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    /// <summary>
    /// Percent as written in the table; 0 means opaque, and ApplyToEntity then leaves entity
    /// transparency untouched and clamps values above 90.
    /// </summary>
    public int Transparency { get; set; }

    /// <summary>
    /// The transparency suffix appears only for positive values, so the window rule prints "透明 75%"
    /// and the wall rule prints none.
    /// </summary>
    public override string ToString()
        => $"{this.Kind}({this.Title}) RGB={this.R},{this.G},{this.B}"
           + (this.Transparency > 0 ? $" 透明 {this.Transparency}%" : "");
}

/// <summary>
/// 回代样式表（代码内写死、可回代识别的规则）。
/// </summary>
public static class Model3DStyle
{
    /// <summary>回退样式（未知 Kind）：浅灰，不发明词汇。</summary>
    public static readonly Model3DStyleRule Fallback = new()
    {
        Kind = string.Empty,
        Title = "构件",
        R = 200, G = 200, B = 200,
    };

    /// <summary>
    /// Keys compare case-insensitively, so "Wall" and "wall" find the same rule; Fallback is not
    /// stored here, so All never yields it.
    /// </summary>
    private static readonly Dictionary<string, Model3DStyleRule> Table = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once before the class is first used, so For and All always see the full table.
    /// </summary>
    static Model3DStyle()
    {
        // Kind, 中文, R, G, B, 透明度
        Add("column", "柱", 227, 207, 87);
        Add("tie_column", "构造柱", 240, 222, 150);
        Add("wall", "墙", 235, 225, 200);
        Add("shear_wall", "剪力墙", 205, 195, 175);
        Add("parapet", "女儿墙", 225, 215, 190);
        Add("beam", "梁", 200, 160, 110);
        Add("ring_beam", "圈梁", 210, 175, 125);
        Add("lintel", "过梁", 215, 185, 135);
        Add("slab", "板", 170, 200, 225);
        Add("raft", "筏板", 160, 190, 215);
        Add("stair", "楼梯", 218, 238, 243);
        Add("step", "台阶", 210, 230, 235);
        Add("apron", "散水", 200, 215, 205);
        Add("canopy", "雨篷", 195, 215, 230);
        Add("foundation", "基础", 150, 150, 150);
        Add("strip_foundation", "条形基础", 160, 160, 160);
        Add("pile_cap", "桩承台", 145, 145, 145);
        Add("pile", "桩", 130, 130, 135);
        Add("cushion", "垫层", 190, 180, 160);
        Add("earthwork", "土方", 180, 150, 110);
        Add("sump_pit", "集水坑", 120, 140, 160);
        Add("post_cast_strip", "后浇带", 200, 140, 140);
        Add("door", "门", 255, 171, 0);
        // Glazing and openings are the only entries with transparency; opening and slab_opening
        // share one colour, so colour alone cannot tell them apart.
        Add("window", "窗", 2, 106, 82, transparent: 75);
        Add("curtain_wall", "幕墙", 49, 130, 172, transparent: 60);
        Add("opening", "洞口", 230, 120, 120, transparent: 50);
        Add("slab_opening", "板洞", 230, 120, 120, transparent: 50);
        Add("rebar", "钢筋", 120, 120, 130);
        Add("pipe", "管道", 0, 160, 220);
        Add("duct", "风管", 0, 190, 120);
        Add("cable_tray", "桥架", 200, 80, 160);
        Add("equipment", "设备", 150, 150, 170);
    }

    /// <summary>
    /// Indexer assignment means a repeated kind replaces the earlier entry instead of throwing.
    /// </summary>
    private static void Add(string kind, string title, byte r, byte g, byte b, int transparent = 0)
        => Table[kind] = new Model3DStyleRule
        {
            Kind = kind, Title = title, R = r, G = g, B = b, Transparency = transparent,
        };

    /// <summary>
    /// A null, blank or unknown kind gives Fallback; the kind is trimmed first, so " Beam "
    /// resolves to the beam rule.
    /// </summary>
    public static Model3DStyleRule For(string kind)
        => !string.IsNullOrWhiteSpace(kind) && Table.TryGetValue(kind.Trim(), out var rule)
            ? rule : Fallback;

    public static IEnumerable<Model3DStyleRule> All => Table.Values;

    /// <summary>落层时把图层颜色设为规则色（真彩）。</summary>
    public static void ApplyToLayer(LayerTableRecord? record, Model3DStyleRule? rule)
    {
        if (record is null || rule is null)
        {
            return;
        }
        // Only RGB goes on the layer; the rule's transparency is applied per entity in
        // ApplyToEntity.
        record.Color = Color.FromRgb(rule.R, rule.G, rule.B);
    }

    /// <summary>
    /// 实体颜色写 ColorIndex=256（ByLayer）继承层色；规则带透明度时逐实体写 Transparency。
    /// </summary>
    public static void ApplyToEntity(Entity? entity, Model3DStyleRule? rule)
    {
        if (entity is null)
        {
            return;
        }
        // Set before the transparency check, so even rules without transparency leave the entity
        // inheriting the layer colour.
        entity.ColorIndex = 256; // ByLayer
        if (rule is null || rule.Transparency <= 0)
        {
            return;
        }
        try
        {
            // alpha 越大越实；规则的 transparency% 换算 alpha=255*(1-t/100)，透明度上限 90%
            int percent = System.Math.Min(90, rule.Transparency);
            // Integer arithmetic truncates: window 75% gives 255*25/100 = 63, curtain wall 60%
            // gives 102, opening 50% gives 127, and anything at or above 90% gives 25.
            entity.Transparency = new Transparency((byte)(255 * (100 - percent) / 100));
        }
        catch
        {
            // 旧 DWG 不支持透明度时容忍
        }
    }

    /// <summary>图层已是我们管理的图层（非默认白）时不洪泛改色，尊重用户手调。
    /// 判据：图层当前色为白(ColorIndex==7)即「未定制」，才允许落规则色。</summary>
    public static bool ShouldRecolor(LayerTableRecord? record)
    {
        if (record is null)
        {
            return false;
        }
        try
        {
            // A missing colour or any read failure counts as customised, so the layer is left
            // alone.
            return record.Color != null && record.Color.ColorIndex == 7;
        }
        catch
        {
            return false;
        }
    }
}
