/*
 * The inputs and results of the pipe-trench earthwork (TrenchEarthwork): a pipe given as a
 * centreline in metres with its outer diameter, bedding and manholes; the trench rule (working
 * space, slope, deductions); the layered backfill bands; and the results per section, per stretch
 * between manholes, per backfill layer and in total. All lengths are metres and volumes m³.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>一条管道：中心线（管中心标高，m）+ 外径 + 垫层/基础 + 沿线检查井 + 分层回填。</summary>
public sealed class TrenchPipe
{
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Must be positive; otherwise Run returns a result holding only a note.
    /// </summary>
    public double OuterDiameter { get; set; }
    /// <summary>砂垫层厚（0 = 无）。</summary>
    public double SandThickness { get; set; }
    /// <summary>砂垫层宽（0 = 管径 + 两侧放宽）。</summary>
    public double SandWidth { get; set; }
    /// <summary>基础厚（0 = 无），在垫层之下。</summary>
    public double FoundationThickness { get; set; }
    /// <summary>显式沟底宽（0 = 按垫层 / 工作面推）。</summary>
    public double BottomWidth { get; set; }
    /// <summary>
    /// Centreline points in metres, with Z at the pipe centre; at least two are needed, and only X
    /// and Y set the stations.
    /// </summary>
    public List<(double X, double Y, double Z)> Path { get; set; } = new();
    /// <summary>
    /// Manholes need not lie on the path, since Run projects each one to its nearest station.
    /// </summary>
    public List<TrenchManhole> Manholes { get; set; } = new();
    /// <summary>
    /// Section LayerAreas follow this list by index, and ParseLayers builds it from text.
    /// </summary>
    public List<TrenchLayer> Layers { get; set; } = new();
}

/// <summary>管线上的检查井：平面位置、顺管/横管尺寸、井底标高（空 = 取该处槽底）。</summary>
public sealed class TrenchManhole
{
    /// <summary>
    /// Code labels the segment ends in TrenchSegment.From and To.
    /// </summary>
    public string Code { get; set; } = "J";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// AlongSize and ManholeWorkingSpace set the cut-out length, while AcrossSize only widens the
    /// pit; negative sizes count as zero.
    /// </summary>
    public double AlongSize { get; set; }
    public double AcrossSize { get; set; }
    /// <summary>
    /// When null, the pit bottom is the trench bottom at the manhole station.
    /// </summary>
    public double? BottomZ { get; set; }
}

/// <summary>分层回填的一层：自管顶往上按层厚叠加，最后一层到地面；包管层从管底起算并扣管。</summary>
public sealed class TrenchLayer
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Zero thickness makes the layer run to the ground, as the last layer always does.
    /// </summary>
    public double Thickness { get; set; }
    public string? ItemCode { get; set; }
    /// <summary>
    /// Starts the band at the pipe invert and deducts the enclosed part of the pipe; only the first
    /// such layer in a pipe does this.
    /// </summary>
    public bool SurroundsPipe { get; set; }
    public string? Basis { get; set; }
}

/// <summary>沟槽口径。</summary>
public sealed class TrenchRule
{
    /// <summary>无垫层时单侧工作面（m）。</summary>
    public double WorkingSpace { get; set; } = 0.3;
    /// <summary>有垫层时垫层每边比管子宽出（m）。</summary>
    public double SandWidthExtra { get; set; } = 0.2;
    /// <summary>放坡系数 m（0 = 直槽）。</summary>
    public double SlopeRatio { get; set; } = 0.33;
    /// <summary>槽深超过它才放坡（m）。</summary>
    public double SlopeStartDepth { get; set; } = 1.5;
    /// <summary>管径不小于它，回填才扣管道所占体积（m）。</summary>
    public double DeductPipeDiameter { get; set; } = 0.2;
    /// <summary>同槽系数（多管同槽时乘到挖方上）。</summary>
    public double CoexistFactor { get; set; } = 1.0;
    /// <summary>井位单侧工作面（m），同时决定井段从沟槽里剔除的长度。</summary>
    public double ManholeWorkingSpace { get; set; } = 0.3;

    /// <summary>
    /// Invariant culture keeps a decimal point regardless of the user's locale.
    /// </summary>
    public string Describe() => string.Format(CultureInfo.InvariantCulture,
        "放坡 1:{0:0.###}（槽深 > {1:0.##} m 起坡）｜工作面 {2:0.##} m｜垫层每边放宽 {3:0.##} m｜管径 ≥ {4:0.##} m 回填扣管｜同槽系数 {5:0.##}｜井位工作面 {6:0.##} m",
        SlopeRatio, SlopeStartDepth, WorkingSpace, SandWidthExtra, DeductPipeDiameter, CoexistFactor, ManholeWorkingSpace);
}

/// <summary>计算选项。</summary>
public sealed class TrenchOptions
{
    /// <summary>断面间距（m）。</summary>
    public double SampleStep { get; set; } = 2.0;
}

/// <summary>一个沟槽断面（里程处）。</summary>
public sealed class TrenchSection
{
    public double Station { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double GroundZ { get; set; }
    public double BottomZ { get; set; }
    /// <summary>
    /// Never negative; 0 means the bottom is at or above ground.
    /// </summary>
    public double Depth { get; set; }
    public double BottomWidth { get; set; }
    /// <summary>
    /// Bottom width plus 2 × k × depth, where k is zero unless the depth exceeds the slope start
    /// depth.
    /// </summary>
    public double TopWidth { get; set; }
    /// <summary>挖方断面积（已乘同槽系数）。</summary>
    public double CutArea { get; set; }
    public double SandArea { get; set; }
    public double FoundationArea { get; set; }
    public double PipeArea { get; set; }
    /// <summary>
    /// Cut minus sand and foundation, minus the pipe when it is deducted, clamped at 0.
    /// </summary>
    public double BackfillArea { get; set; }
    /// <summary>各回填层的断面积（与 TrenchPipe.Layers 同序）。</summary>
    public List<double> LayerAreas { get; } = new();
    /// <summary>连续沟槽段的序号：井段或地面缺失处断开，序号加一。</summary>
    public int Stretch { get; set; }
    /// <summary>断面左右两腰的槽底、槽口点（m），供三维沟槽面用。</summary>
    public (double X, double Y, double Z) LeftTop, LeftBottom, RightBottom, RightTop;
}

/// <summary>两井（或起终点）之间的一段沟槽。</summary>
public sealed class TrenchSegment
{
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public double Length { get; set; }
    public double Cut { get; set; }
    public double Backfill { get; set; }
    /// <summary>
    /// Starts at MaxValue so the first section sets it; Describe prints 0 when no section was
    /// recorded.
    /// </summary>
    public double MinDepth { get; set; } = double.MaxValue;
    public double MaxDepth { get; set; }

    public string Describe() => string.Format(CultureInfo.InvariantCulture,
        "{0} → {1}：长 {2:F2} m｜挖 {3:F2} m³｜回填 {4:F2} m³｜槽深 {5:F2}~{6:F2} m",
        From, To, Length, Cut, Backfill, MinDepth > MaxDepth ? 0 : MinDepth, MaxDepth);
}

/// <summary>一层回填的合计。</summary>
public sealed class TrenchLayerTotal
{
    public string Name { get; set; } = string.Empty;
    public string? ItemCode { get; set; }
    public string? Basis { get; set; }
    public double Volume { get; set; }
}

/// <summary>一条（或多条合计的）管道沟槽土方结果。</summary>
public sealed class TrenchResult
{
    /// <summary>
    /// Sections are in station order, and no section is made inside a cut-out or where ground is
    /// missing.
    /// </summary>
    public List<TrenchSection> Sections { get; } = new();
    public List<TrenchSegment> Segments { get; } = new();
    public List<TrenchLayerTotal> Layers { get; } = new();
    public List<string> Notes { get; } = new();
    /// <summary>沟槽长度（扣除井段）。</summary>
    public double TotalLength { get; set; }
    /// <summary>挖方（含井身）。</summary>
    public double Cut { get; set; }
    public double Sand { get; set; }
    public double Foundation { get; set; }
    /// <summary>管道所占体积。</summary>
    public double Pipe { get; set; }
    public double Backfill { get; set; }
    /// <summary>
    /// Cut, including the pits, minus Backfill; a negative value means more fill than cut.
    /// </summary>
    public double Surplus { get; set; }
    /// <summary>井身基坑挖方（已含在 Cut 里）。</summary>
    public double ManholeCut { get; set; }
    public double MaxDepth { get; set; }

    /// <summary>
    /// Invariant-culture format, so totals print with a decimal point in any locale.
    /// </summary>
    public string Describe() => string.Format(CultureInfo.InvariantCulture,
        "长 {0:F2} m｜挖方 {1:F2} m³（井身 {2:F2}）｜砂垫层 {3:F2}｜基础 {4:F2}｜管道占 {5:F2}｜回填 {6:F2}｜余土 {7:F2} m³｜最大槽深 {8:F2} m",
        TotalLength, Cut, ManholeCut, Sand, Foundation, Pipe, Backfill, Surplus, MaxDepth);
}
