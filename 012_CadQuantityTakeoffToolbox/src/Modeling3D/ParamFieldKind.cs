namespace CadQuantityTakeoffToolbox.Modeling3D;


/// <summary>
/// 参数表单的字段种类。
/// </summary>
public enum ParamFieldKind
{
    /// <summary>
    /// The Number kind is for numeric fields, as opposed to Integer below.
    /// </summary>
    Number,    // 数值
    Integer,   // 整数
    Text,      // 单行文本
    Choice,    // 下拉选择
    Bool,      // 复选框
    Multiline, // 多行文本
    ReadOnly,  // 只读标签
}
