/*
 * Maps an entity to a Chinese display name, returning the runtime class name for types it does not
 * list.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

/// <summary>AutoCAD 实体类型 → 中文名称（共用于底部工具条 & CAD 指令窗口）</summary>
public static class EntityTypeNames
{
    public static string Get(Entity e)
    {
        // Null yields a question mark rather than throwing.
        if (e is null) return "?";
        var runtimeType = e.GetType().Name;
        // These use is checks, so subclasses also match; the switch below compares the exact class
        // name, so an unlisted subclass of a listed class falls through to its own name.
        if (e is Solid3d) return "三维实体";
        if (e is PolyFaceMesh) return "多面网格";
        if (e is SubDMesh) return "细分网格";
        if (e is BlockReference) return "块参照";
        if (e is MLeader) return "多重引线";
        return runtimeType switch
        {
            "Polyline" or "Polyline2d" or "Polyline3d" => "多段线",
            "Line"                          => "直线",
            "Arc"                           => "圆弧",
            "Circle"                        => "圆",
            "Ellipse"                       => "椭圆",
            "Spline"                        => "样条曲线",
            "Helix"                         => "螺旋线",
            "Hatch"                         => "填充图案",
            "Region"                        => "面域",
            "Surface"                       => "曲面",
            "DBText"                        => "单行文字",
            "MText"                         => "多行文字",
            _                               => runtimeType                            // 保底：原始类名
        };
    }
}
