// 清单/构件参数列定义：保存在 CadQuantityTakeoffToolbox.Params 字典的 0_settings 条目里（见 ProjectParameterManager）。
namespace CadQuantityTakeoffToolbox.Features.General;

public class ColumnDef
{
    /// <summary>显示名称。</summary>
    public string Name;
    /// <summary>字段标识（系统列为固定英文名，用户列默认等于名称）。</summary>
    public string Field;
    public bool IsSystem;
    public bool Visible = true;
    public bool Deleted;
    public string Guid;
    /// <summary>Text / Number。</summary>
    public string DataType = "Text";
    /// <summary>0 = 系统类型参数，1 = 类型参数（清单节点/构件），2 = 实例参数（图元 XData）。</summary>
    public int Nature;
    public string Group;
    public string Description;
    /// <summary>数值列的公式（非空即为公式列，显示时计算）。</summary>
    public string Formula;
    public int Width = 100;
}
