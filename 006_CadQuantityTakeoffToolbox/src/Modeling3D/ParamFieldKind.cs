namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>参数编辑器里一个字段长什么样。</summary>
public enum ParamFieldKind
{
    /// <summary>数值（长宽高号公差都算）</summary>
    Number,

    /// <summary>整数（根数、沉头根数）</summary>
    Integer,

    /// <summary>文本</summary>
    Text,

    /// <summary>枚举选择（槽型、标准来件）</summary>
    Choice,

    /// <summary>布尔开关（开口槽等）</summary>
    Bool,

    /// <summary>多行文本（管道走向 JSON、备注）</summary>
    Multiline,

    /// <summary>只读（依赖算出来的，如全长 = L + 两头公差）</summary>
    ReadOnly,
}
