/*
 * Holds one bill-of-quantity record: code, name, quantity, unit, measure mode, thickness and
 * confirmation flags, stored under its own XData app id next to the component tag. Mode turns the
 * raw stored measure into the enum, and Describe builds the one-line text for panels from name,
 * code, measure name, unit and quantity.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>单条量记录，挂在图元 XData 上，AppID「CADQTO_QTY」，随图走。
///
/// <para>与 <see cref="Model3DTag"/> 的关系：3D 工具箱是「构件模型」（建什么、合不合格），
/// 这里是「量记录」（这条需要填报多少量）。同一个图元上两套标记并存，互不干扰。</para>
/// </summary>
public sealed class QtyTag
{
    /// <summary>XData AppID —— 量记录独立成 AppID，不挂 3D 构件的 CADQTO 上。</summary>
    public const string AppId = "CADQTO_QTY";

    /// <summary>XData 版本。</summary>
    public const int CurrentVersion = 1;

    /// <summary>清单名写入 XData 前的截断上限（字节）。</summary>
    public const int MaxNameBytes = 200;

    /// <summary>版本号。</summary>
    public int Version
    {
        // New tags start at CurrentVersion unless the reader sets another value.
        get;
        set;
    } = CurrentVersion;

    /// <summary>清单编码。</summary>
    public string Code
    {
        get;
        set;
    } = string.Empty;

    /// <summary>清单名。存这一份而不是只存编码：
    /// 清单库查不到时 UI 和标注仍有东西可显示。</summary>
    public string Name
    {
        get;
        set;
    } = string.Empty;

    /// <summary>量。</summary>
    public double Quantity
    {
        get;
        // The default quantity is 1.0, not zero.
        set;
    } = 1.0;

    /// <summary>单位，只作展示用的原标记（「×1.00」前的那个单位）。</summary>
    public string Unit
    {
        get;
        set;
    } = string.Empty;

    /// <summary>取值方式的存储值 0~4，对应 <see cref="QtyMeasure"/>。</summary>
    public int Measure
    {
        get;
        // The range 0 to 4 is not enforced when the value is set; it is only clamped when Mode
        // reads it.
        set;
    }

    /// <summary>厚度。</summary>
    public double Thickness
    {
        get;
        set;
    }

    /// <summary>确认标志位。<see cref="QtyFlags"/> 的成员按位相或。</summary>
    public int Flags
    {
        get;
        set;
    }

    /// <summary>按 <see cref="Measure"/> 读出强类型的取值方式。
    /// 越界的存储值夹到 0~4 之间，绝不因为标记写得不标准就算不出量。</summary>
    public QtyMeasure Mode => (QtyMeasure)Math.Max(0, Math.Min(4, Measure));

    /// <summary>已核实。</summary>
    public bool Verified => (Flags & (int)QtyFlags.Verified) != 0;

    /// <summary>不计入。</summary>
    public bool Excluded => (Flags & (int)QtyFlags.Excluded) != 0;

    /// <summary>复制一份（字段均为值或字符串，逐字段拷贝即独立）。</summary>
    public QtyTag Clone() => (QtyTag)MemberwiseClone();

    /// <summary>一行描述，面板／列表显示用。</summary>
    public string Describe()
    {
        // The invariant culture and the "0.###" format always use a dot and drop trailing zeros,
        // so 2.50 gives "2.5" and 1.23456 gives "1.235".
        var q = Quantity.ToString("0.###", CultureInfo.InvariantCulture);
        var who = string.Join(" · ", new[] { Name, Code }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var what = string.Join(" · ",
            new[] { QtyTagNames.MeasureName(Mode), Unit, "×" + q }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return who.Length == 0 ? what : who + "　" + what;
    }
}
