/*
 * Lists the volume and area member kinds: superstructure members, foundations and piles,
 * earthwork, openings and site items such as apron and step. Values are implicit from 0 in
 * declaration order, so inserting a member in the middle renumbers all later ones.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 体积/面积构件的种类。
/// </summary>
public enum CivilKind
{
    Column,        // 独立柱
    TieColumn,     // 构造柱
    Beam,        // 梁
    RingBeam,    // 圈梁
    Lintel,      // 过梁
    Slab,        // 板
    Raft,        // 筏板
    Wall,        // 墙
    Parapet,     // 女儿墙
    Stair,       // 楼梯
    Canopy,      // 雨棚
    PostCastStrip, // 后浇带
    Foundation,  // 独立基础
    StripFoundation, // 条形基础
    PileCap,     // 桩承台
    Pile,        // 桩
    Cushion,     // 基础垫层
    Earthwork,   // 土方
    SumpPit,     // 集水坑
    SlabOpening, // 楼板开洞
    Apron,       // 散水
    Step,        // 台阶
    KzColumn,    // 框架柱（KZ，柱钢筋命令按柱接受）
}
