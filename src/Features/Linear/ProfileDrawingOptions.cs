/*
 * Holds the settings for drawing a longitudinal profile sheet: two scale factors, sheet size, grid
 * and station tick spacing, sampling intervals, table rows and band heights. Validate throws
 * ArgumentOutOfRangeException on the first field out of range.
 */
#nullable enable
namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>专业纵断面图绘制参数：双比例、标准图幅与表格格式。</summary>
public sealed class ProfileDrawingOptions
{
    /// <summary>横比例因数：1:2000 传 2000。</summary>
    public double HorizontalScale = 2000;
    /// <summary>竖比例因数：1:200 传 200。</summary>
    public double VerticalScale = 200;
    /// <summary>常规图图幅宽（mm）。API 支持超长图，但工程图建议 A3/A4 横向。</summary>
    public double Width = 420;
    /// <summary>常规图图幅高（mm）。</summary>
    public double Height = 200;
    public double Margin = 8;
    /// <summary>坐标网格：横向里程间距（m）。</summary>
    public double GridStation = 100;
    /// <summary>坐标网格：竖向高程间距（m）。</summary>
    public double GridElevation = 2;
    /// <summary>标尺里程小刻度间距（m）。</summary>
    public double StationTick = 20;
    /// <summary>标尺里程数字间距（m）。</summary>
    public double StationLabel = 100;
    public double TextHeight = 2.2;
    /// <summary>规划线按里程离散；关键桩仍强制采样。</summary>
    public double DesignInterval = 5;
    /// <summary>地面线尺寸比例采样；缓和/曲线拐点另行强制采样。</summary>
    public double SuperSample = 5;
    /// <summary>表头下方的样板行数；0 表示不画表格与样板带。</summary>
    public int TableRows = 3;
    public double TableRowHeight = 5.5;
    /// <summary>标尺带高（mm）。</summary>
    public double RulerHeight = 12;
    /// <summary>平曲线要素带高（mm）。</summary>
    public double SuperBandHeight = 5;
    /// <summary>表头区高（mm）。</summary>
    public double HeaderHeight = 10;

    /// <summary>
    /// Tests are written as !(x &gt; limit), so NaN fails as well. Infinity is rejected explicitly
    /// only for the two scales.
    /// </summary>
    public void Validate()
    {
        if (!(HorizontalScale > 1e-9) || double.IsInfinity(HorizontalScale))
            throw new ArgumentOutOfRangeException(nameof(HorizontalScale), "横比例必须是正数（1:2000 传 2000）");
        if (!(VerticalScale > 1e-9) || double.IsInfinity(VerticalScale))
            throw new ArgumentOutOfRangeException(nameof(VerticalScale), "竖比例必须是正数（1:200 传 200）");
        // Both width and height failures report Width as the parameter name.
        if (!(Width > 40) || !(Height > 40))
            throw new ArgumentOutOfRangeException(nameof(Width), "图幅宽高必须大于 40 mm");
        if (!(StationTick > 0) || !(StationLabel > 0))
            throw new ArgumentOutOfRangeException(nameof(StationTick), "里程间距必须大于 0 m");
        if (!(GridStation > 0) || !(GridElevation > 0))
            throw new ArgumentOutOfRangeException(nameof(GridStation), "网格间距必须大于 0 m");
        // Zero is allowed and means no table or sample band is drawn.
        if (TableRows < 0)
            throw new ArgumentOutOfRangeException(nameof(TableRows), "表格行数不能为负");
    }
}
