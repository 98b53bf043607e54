/*
 * Describes a laid-out section sheet. DrawingSheet owns one flat primitive list, and each
 * DrawingFrame records its row, column, outer rectangle and the slice of that list from
 * PrimitiveStart for PrimitiveCount entries. Lookups by note or kind scan the whole list in order.
 * SectionDrawingOptions carries the scales, frame size, margin, grid, text and gap settings, and
 * Validate checks them together, throwing on the first bad value.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 图纸上的一个图框单元（带行/列位置），记录外层框位置尺寸及其图元在图元流中的范围。
/// </summary>
public sealed class DrawingFrame
{
    public string Name;

    /// <summary>框所在的行（0 基）。</summary>
    public int Row;

    /// <summary>框所在的列（0 基）。</summary>
    public int Column;

    /// <summary>外层图框左下角 X（图毫米）。</summary>
    public double Left;

    /// <summary>外层图框左下角 Y（图毫米）。</summary>
    public double Bottom;

    /// <summary>外层图框宽（图毫米）。</summary>
    public double Width;

    /// <summary>外层图框高（图毫米）。</summary>
    public double Height;

    /// <summary>本框第一个图元在图元流中的下标。</summary>
    public int PrimitiveStart;

    /// <summary>本框占的图元个数。</summary>
    public int PrimitiveCount;

    /// <summary>本框内容是否超出图框。</summary>
    public bool Overflow;

    /// <summary>超出说明。</summary>
    public string OverflowNote;
}

/// <summary>
/// 一整张图纸/断面图：若干图框 + 图元流 + 警告合集。
/// </summary>
public sealed class DrawingSheet
{
    public string Name = string.Empty;
    /// <summary>
    /// Every frame indexes into this one list, so inserting or removing entries shifts the slices
    /// of all later frames.
    /// </summary>
    public List<DrawPrimitive> Primitives = new List<DrawPrimitive>();
    public List<DrawingFrame> Frames = new List<DrawingFrame>();
    public List<string> Warnings = new List<string>();

    /// <summary>图纸宽（图毫米）。</summary>
    public double Width;

    /// <summary>图纸高（图毫米）。</summary>
    public double Height;

    /// <summary>是否有内容超出可用区。</summary>
    public bool Overflow;

    /// <summary>按 <see cref="DrawPrimitive.Note"/> 精确匹配收集图元；空标注返回空列表。</summary>
    public List<DrawPrimitive> ByNote(string? note)
    {
        var matched = new List<DrawPrimitive>();
        // Null and empty notes match nothing, even primitives whose own Note is null or empty.
        if (string.IsNullOrEmpty(note))
        {
            return matched;
        }
        foreach (DrawPrimitive p in Primitives)
        {
            // Ordinal comparison is an exact, case-sensitive and culture-independent match.
            if (string.Equals(p.Note, note, StringComparison.Ordinal))
            {
                matched.Add(p);
            }
        }
        return matched;
    }

    /// <summary>等价于 <c>ByNote(note).Count</c>。</summary>
    public int CountOf(string note)
    {
        // The full match list is built only to be counted.
        return ByNote(note).Count;
    }

    /// <summary>按标注匹配的首个文字图元的内容；没有则返回空字符串。</summary>
    public string FirstText(string note)
    {
        foreach (DrawPrimitive p in Primitives)
        {
            // Only text primitives qualify, so a line with the same note is skipped, and the first
            // match in list order wins.
            if (p.Kind == PrimitiveKind.Text && string.Equals(p.Note, note, StringComparison.Ordinal))
            {
                return p.Text;
            }
        }
        return string.Empty;
    }

    public int CountOfKind(PrimitiveKind kind)
    {
        int n = 0;
        foreach (DrawPrimitive p in Primitives)
        {
            if (p.Kind == kind)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>摘要：各类图元数 / 图纸尺寸（mm）。</summary>
    public string Describe()
    {
        // Each kind count is a separate pass over the list, and sheet sizes are shown to one
        // decimal.
        return $"图元 {Primitives.Count} 个（线 {CountOfKind(PrimitiveKind.Line)} / 多段线 {CountOfKind(PrimitiveKind.Polyline)} / 文字 {CountOfKind(PrimitiveKind.Text)} / 填充 {CountOfKind(PrimitiveKind.Solid)}）"
             + $"　图幅 {Width:0.#}×{Height:0.#} mm";
    }
}

/// <summary>
/// 断面图的版式参数。所有尺寸单位是图毫米（与 <see cref="DrawingTransform"/> 的产物一致）。
/// </summary>
public sealed class SectionDrawingOptions
{
    /// <summary>校验各参数，不合法时抛 <see cref="ArgumentOutOfRangeException"/>。</summary>
    public void Validate()
    {
        // The negated comparison also rejects NaN, which fails every comparison; infinity is
        // checked separately.
        if (!(HorizontalScale > 1e-9) || double.IsInfinity(HorizontalScale))
        {
            throw new ArgumentOutOfRangeException(nameof(HorizontalScale), "横比例必须是正数（1:200 传 200）");
        }
        if (!(VerticalScale > 1e-9) || double.IsInfinity(VerticalScale))
        {
            throw new ArgumentOutOfRangeException(nameof(VerticalScale), "竖比例必须是正数（1:200 传 200）");
        }
        // The same NaN-rejecting form applies to the frame size.
        if (!(FrameWidth > 1) || !(FrameHeight > 1))
        {
            throw new ArgumentOutOfRangeException(nameof(FrameWidth), "图框宽高必须大于 1 mm");
        }
        // The margins must leave a positive drawable area on the shorter side, e.g. a 70 mm high
        // frame needs a margin below 35.
        if (Margin < 0 || Margin * 2 >= Math.Min(FrameWidth, FrameHeight))
        {
            throw new ArgumentOutOfRangeException(nameof(Margin), "内边距不能为负，也不能占满图框");
        }
        // Negating the test makes a NaN spacing fail as well.
        if (!(GridSpacing > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(GridSpacing), "网格间距必须大于 0 m");
        }
        if (Columns < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(Columns), "每行断面数至少为 1");
        }
        // Both gaps are reported under the ColumnGap name.
        if (ColumnGap < 0 || RowGap < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ColumnGap), "列间距/行间距不能为负");
        }
    }

    /// <summary>横向比例分母（1:200 传 200）。</summary>
    public double HorizontalScale = 200;

    /// <summary>竖向比例分母（1:200 传 200）。</summary>
    public double VerticalScale = 200;

    /// <summary>外层图框宽/高（图毫米）。默认 120 × 70 mm。</summary>
    public double FrameWidth = 120;
    public double FrameHeight = 70;

    /// <summary>有效区 = 外层框四边各缩进这个距离。</summary>
    public double Margin = 4;

    /// <summary>网格间距（m）。</summary>
    public double GridSpacing = 2;

    /// <summary>断面文字高度（图毫米）。</summary>
    public double TextHeight = 2;

    /// <summary>每行断面个数。</summary>
    public int Columns = 2;

    /// <summary>列间距/行间距（图毫米）。</summary>
    public double ColumnGap = 10;
    public double RowGap = 12;

    /// <summary>是否绘制填充。</summary>
    public bool DrawHatch = true;

    // 中心线虚线样式：划长与间隔（图毫米）。
    public double CenterDashLength = 3;
    public double CenterDashGap = 2;
}
