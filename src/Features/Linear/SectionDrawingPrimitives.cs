/*
 * Holds the intermediate drawing form for section sheets. DrawPrimitive is a kind-tagged record of
 * points in drawing millimetres, with layer, note and text fields, built through the Make
 * factories. DrawingTransform maps model offsets and elevations to those millimetres with separate
 * horizontal and vertical scales, so elevations can be exaggerated. The transform cannot change
 * after its constructor validates the scales and minimum corner, and its conversions refuse
 * non-finite input rather than producing NaN geometry.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>
/// 域内图中间表示的一条图元：线、多段线、文字或三角形填充。
/// 坐标为图毫米（<see cref="Pt2"/>），按 <see cref="Layer"/> 归层，按 <see cref="Note"/> 标注用途。
/// </summary>
public sealed class DrawPrimitive
{
    /// <summary>
    /// Kind decides how Points is read: two points for a line, any number for a polyline, three for
    /// a solid, and one insertion point for text.
    /// </summary>
    public PrimitiveKind Kind;
    public List<Pt2> Points = new List<Pt2>();

    /// <summary>文字内容；非文字图元不使用。</summary>
    public string Text;

    /// <summary>文字高度（图毫米）；非文字图元忽略。</summary>
    public double Height;

    /// <summary>文字旋转角（度）；非文字图元忽略。</summary>
    public double Rotation;

    public string Layer;
    public string Note;

    /// <summary>
    /// 多段线是否闭合（仅对 <see cref="PrimitiveKind.Polyline"/> 有意义）。
    /// </summary>
    public bool Closed;

    public static DrawPrimitive MakeLine(Pt2 start, Pt2 end, string layer, string tag)
    {
        return new DrawPrimitive
        {
            Kind = PrimitiveKind.Line,
            Points = new List<Pt2> { start, end },
            Layer = layer,
            Note = tag,
        };
    }

    /// <summary>
    /// A null point sequence yields an empty polyline rather than throwing.
    /// </summary>
    public static DrawPrimitive MakePolyline(IEnumerable<Pt2> points, bool closed, string layer, string tag)
    {
        return new DrawPrimitive
        {
            Kind = PrimitiveKind.Polyline,
            Points = new List<Pt2>(points ?? Array.Empty<Pt2>()),
            Closed = closed,
            Layer = layer,
            Note = tag,
        };
    }

    public static DrawPrimitive MakeTriangle(Pt2 first, Pt2 second, Pt2 third, string layer, string note)
    {
        return new DrawPrimitive
        {
            Kind = PrimitiveKind.Solid,
            Points = new List<Pt2> { first, second, third },
            Layer = layer,
            Note = note,
        };
    }

    /// <param name="rotation">旋转角（度）；0 = 水平正字。</param>
    public static DrawPrimitive MakeText(Pt2 position, string text, double height, double rotation, string layer, string note)
    {
        // Null text is stored as an empty string, so text primitives built here never carry a null
        // Text.
        return new DrawPrimitive
        {
            Kind = PrimitiveKind.Text,
            Points = new List<Pt2> { position },
            Text = text ?? string.Empty,
            Height = height,
            Rotation = rotation,
            Layer = layer,
            Note = note,
        };
    }

    /// <summary>三角形填充（<see cref="PrimitiveKind.Solid"/>）的面积；其他图元返回 0。</summary>
    public double Area
    {
        get
        {
            if (Kind != PrimitiveKind.Solid || Points.Count < 3)
            {
                return 0;
            }
            Pt2 p = Points[0], q = Points[1], r = Points[2];
            // This is half the absolute cross product of the two edges from the first point, e.g.
            // (0,0), (4,0), (0,3) gives 6; vertex order does not affect the result.
            return Math.Abs((q.X - p.X) * (r.Y - p.Y) - (r.X - p.X) * (q.Y - p.Y)) / 2.0;
        }
    }

    public override string ToString()
    {
        // Text output reads Points[0], which MakeText always supplies.
        return Kind != PrimitiveKind.Text ? $"{Kind}[{Note}] {Points.Count} 点" : $"Text[{Note}] \"{Text}\" @{Points[0]}";
    }
}

/// <summary>
/// 模型坐标 → 图毫米坐标的纯换算（横竖比例可分别控制）。
/// 屏幕 X 只随横向距离走，屏幕 Y 只随竖向高程走；<see cref="MinHorizontal"/> / <see cref="MinVertical"/> 映射到
/// (<see cref="OriginX"/>, <see cref="OriginY"/>)。
/// </summary>
public sealed class DrawingTransform
{
    /// <summary>
    /// Scales must be finite and above 1e-9, and the minimum corner must be finite; the origin
    /// values are taken as given.
    /// </summary>
    public DrawingTransform(
        double horizontalScale,
        double verticalScale,
        double minHorizontal,
        double minVertical,
        double originX,
        double originY)
    {
        if (!IsValidScale(horizontalScale))
        {
            throw new ArgumentOutOfRangeException(nameof(horizontalScale),
                "横比例必须是大于 0 的有限数（1:200 传 200），实际 " + horizontalScale);
        }
        if (!IsValidScale(verticalScale))
        {
            throw new ArgumentOutOfRangeException(nameof(verticalScale),
                "竖比例必须是大于 0 的有限数（1:200 传 200），实际 " + verticalScale);
        }
        if (double.IsNaN(minHorizontal) || double.IsInfinity(minHorizontal)
            || double.IsNaN(minVertical) || double.IsInfinity(minVertical))
        {
            // Either bad minimum is reported under the horizontal parameter name.
            throw new ArgumentOutOfRangeException(nameof(minHorizontal), "模型起点坐标必须是有限数");
        }
        HorizontalScale = horizontalScale;
        VerticalScale = verticalScale;
        MinHorizontal = minHorizontal;
        MinVertical = minVertical;
        OriginX = originX;
        OriginY = originY;
    }

    /// <summary>横向比例分母（1:200 传 200）。</summary>
    public double HorizontalScale { get; }

    /// <summary>竖向比例分母（1:200 传 200）。</summary>
    public double VerticalScale { get; }

    /// <summary>模型坐标横向最小值；它映射到 <see cref="OriginX"/>。</summary>
    public double MinHorizontal { get; }

    /// <summary>模型坐标竖向最小值；它映射到 <see cref="OriginY"/>。</summary>
    public double MinVertical { get; }

    /// <summary>设计区最小角横坐标在图上的位置（mm）。</summary>
    public double OriginX { get; }

    /// <summary>设计区最小角纵坐标在图上的位置（mm）。</summary>
    public double OriginY { get; }

    /// <summary>横比例下 1 m 画多少 mm。</summary>
    public double MillimetresPerHorizontalMetre => 1000.0 / HorizontalScale;

    /// <summary>竖比例下 1 m 画多少 mm。</summary>
    public double MillimetresPerVerticalMetre => 1000.0 / VerticalScale;

    /// <summary>两个轴是否等比。</summary>
    public bool IsUniformScale => Math.Abs(HorizontalScale - VerticalScale) < 1e-12;

    /// <summary>竖向夸大倍数（横 / 竖；1.0 = 等比）。</summary>
    public double VerticalExaggeration => HorizontalScale / VerticalScale;

    /// <summary>模型坐标 → 图毫米（屏幕坐标）。任一坐标非有限值返回 false，不把坏数据写进几何。</summary>
    public bool TryToScreen(double horizontal, double vertical, out Pt2 screen)
    {
        screen = default;
        if (!IsFinite(horizontal) || !IsFinite(vertical))
        {
            return false;
        }
        // Example: scale 200 gives 5 mm per metre, so horizontal 12 with MinHorizontal 2 and
        // OriginX 10 lands at 10 + 10 × 5 = 60 mm.
        screen = new Pt2(
            OriginX + (horizontal - MinHorizontal) * MillimetresPerHorizontalMetre,
            OriginY + (vertical - MinVertical) * MillimetresPerVerticalMetre);
        return true;
    }

    /// <summary>图毫米 → 模型坐标的逆映射。坏输入返回 false。</summary>
    public bool TryToModel(Pt2 screen, out double horizontal, out double vertical)
    {
        horizontal = 0;
        vertical = 0;
        if (!IsFinite(screen.X) || !IsFinite(screen.Y))
        {
            return false;
        }
        // This is the exact inverse of TryToScreen; the constructor's scale check keeps the
        // divisor positive and finite.
        horizontal = MinHorizontal + (screen.X - OriginX) / MillimetresPerHorizontalMetre;
        vertical = MinVertical + (screen.Y - OriginY) / MillimetresPerVerticalMetre;
        return true;
    }

    /// <summary>模型坐标 → 图毫米。坏输入抛异常。</summary>
    public Pt2 ToScreen(double horizontal, double vertical)
    {
        // Same mapping as TryToScreen, but it throws ArgumentException instead of returning false.
        if (!TryToScreen(horizontal, vertical, out Pt2 screen))
        {
            throw new ArgumentException("坐标不是有限数，无法换算："
                + horizontal + " / " + vertical);
        }
        return screen;
    }

    private static bool IsValidScale(double scale)
    {
        // The 1e-9 floor rejects zero and negatives, which keeps 1000 / scale finite.
        return IsFinite(scale) && scale > 1e-9;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
