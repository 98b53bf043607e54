/*
 * Holds the plain data for drawing components and the arithmetic that turns one component into
 * quantities. Model3DKindSpec describes a kind, Model3DComponent carries the raw sizes in its own
 * input unit, and Model3DMath works from both. Validate checks the fields that the kind's Family
 * needs. Compute then scales every size by the component's Scale, applies the family's volume,
 * area and length formulas, and multiplies the totals by Quantity. QuantityFor and DecimalsFor
 * read one figure out of the result by unit text. Model3DHexSection builds H-section outlines and
 * measures them with the same shoelace arithmetic.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 一种构件的"说明书"——定义它在界面上叫啥、属于哪一族、默认识别哪些专业图层。
/// </summary>
public sealed class Model3DKindSpec
{
    /// <summary>英文代码串（kind 字段值），例如 "wall" / "tube" / "tree"。</summary>
    public string Kind { get; set; }

    /// <summary>中文名（界面显示）。</summary>
    public string Title { get; set; }

    /// <summary>这种构件的几何族，决定它怎么出体量、能不能开洞。</summary>
    public Model3DFamily Family { get; set; }

    /// <summary>面积口径，决定 Area 按哪种方式计算。</summary>
    public Model3DAreaBasis AreaBasis { get; set; }

    /// <summary>
    /// 识别用的专业图层名关键词，分号隔开。
    /// </summary>
    public string Layer { get; set; }

    /// <summary>几何基准。</summary>
    public Model3DAxisAnchor AxisAnchor { get; set; }
    /// <summary>
    /// 几何族（同 <see cref="Family"/>）。
    /// </summary>
    public Model3DFamily FamilyOf => Family;
    /// <summary>计量单位，默认 m3。</summary>
    public string Unit { get; set; } = "m3";

    /// <summary>这种构件"应该写哪些属性字段"，命令写属性时用。</summary>
    public string Fields { get; set; }

    /// <summary>是不是能当路径体量（沿路径放样），是否需要路径点。</summary>
    public bool SupportsPath { get; set; }

    /// <summary>
    /// 一段主构件是否要扣主构件上的孔洞开口。
    /// </summary>
    public bool SupportsOpenings { get; set; }

    /// <summary>
    /// 该构件长度是否要扣"所在主构件截面"。
    /// </summary>
    public bool DeductsHostLength { get; set; }

    /// <summary>
    /// 体积公式注解——**不**参与几何，给用户提示。
    /// </summary>
    public string VolumeFormula { get; set; }

    /// <summary>面积公式注解。</summary>
    public string AreaFormula { get; set; }

    /// <summary>注释或常见边角。</summary>
    public string Note { get; set; }
}
/// <summary>
/// 一个构件的数据——不含任何 CAD 图元。所有需要的东西都放这个 POCO 里。
/// </summary>
public sealed class Model3DComponent
{
	/// <summary>
	/// 构件类型（kind），英文小写串。
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("kind")]
	public string Kind { get; set; } = string.Empty;

	/// <summary>构件编码。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("code")]
	public string Code { get; set; } = string.Empty;

	/// <summary>楼层 / 标高标签。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("level")]
	public string Level { get; set; } = string.Empty;

	/// <summary>材料。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("material")]
	public string Material { get; set; } = string.Empty;

	/// <summary>系统。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("system")]
	public string System { get; set; } = string.Empty;

	/// <summary>规格。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("specification")]
	public string Specification { get; set; } = string.Empty;

	/// <summary>输入单位：millimeter / meter / centimeter。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("unit")]
	public string Unit { get; set; } = "millimeter";

	/// <summary>截面形状，例如 rectangle / circle / arch。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("section_shape")]
	public string SectionShape { get; set; } = "rectangle";

	/// <summary>相同构件的份数。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("quantity")]
	public int Quantity { get; set; } = 1;

	/// <summary>独立随机生成对象的种子。同一个种子必须还原同一几何。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("random_seed")]
	public int RandomSeed { get; set; } = 20261115;

	/// <summary>所属主构件的编码。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("host_code")]
	public string HostCode { get; set; } = string.Empty;

	/// <summary>
	/// 原点 X 偏移。
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("origin_x")]
	public double OriginX { get; set; }

	/// <summary>原点 Y 偏移。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("origin_y")]
	public double OriginY { get; set; }

	/// <summary>底标高。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("base_elevation")]
	public double? BaseElevation { get; set; }

	/// <summary>顶标高。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("top_elevation")]
	public double? TopElevation { get; set; }

	/// <summary>绕 Z 旋转的角度。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("rotation_angle")]
	public double RotationAngle { get; set; }

	/// <summary>宽（局部 X）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("width")]
	public double Width { get; set; }

	/// <summary>长（局部 Y）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("length")]
	public double Length { get; set; }

	/// <summary>高（局部 Z）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("height")]
	public double Height { get; set; }

	/// <summary>板厚（局部 Z）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("thickness")]
	public double Thickness { get; set; }

	/// <summary>外径 / 直径。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("diameter")]
	public double Diameter { get; set; }

	/// <summary>壁厚。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("wall_thickness")]
	public double WallThickness { get; set; }

	/// <summary>
	/// 乔木冠幅。
	/// </summary>
	[System.Text.Json.Serialization.JsonPropertyName("crown_diameter")]
	public double CrownDiameter { get; set; }

	/// <summary>放样体顶面缩放比例。0 表示未设（按 0.55 兜底）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("top_scale")]
	public double TopScale { get; set; }

	/// <summary>型钢截面高。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("section_height")]
	public double SectionHeight { get; set; }

	/// <summary>翼缘宽。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("flange_width")]
	public double FlangeWidth { get; set; }

	/// <summary>腹板厚。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("web_thickness")]
	public double WebThickness { get; set; }

	/// <summary>翼缘厚。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("flange_thickness")]
	public double FlangeThickness { get; set; }

	/// <summary>长度（毫米）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("length_mm")]
	public double LengthMillimeter { get; set; }

	/// <summary>底面轮廓点列（按 unit）。不足 3 点时按 width×length 矩形计算。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("outline_points")]
	public List<double[]>? OutlinePoints { get; set; }

	/// <summary>轴线起点。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("start_point")]
	public double[]? StartPoint { get; set; }

	/// <summary>轴线终点。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("end_point")]
	public double[]? EndPoint { get; set; }

	/// <summary>折线路径（沿路径放样的体量用）。空或不足 2 点都退化。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("path_points")]
	public List<double[]>? PathPoints { get; set; }

	/// <summary>主构件上的开洞（窗 / 门 / 大孔洞）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("openings")]
	public List<Model3DOpening>? Openings { get; set; }

	/// <summary>后端不认识的"装饰性"属性原样放这里（透传）。</summary>
	[System.Text.Json.Serialization.JsonPropertyName("props")]
	public Dictionary<string, string>? Props { get; set; }

	/// <summary>按 unit 得出输入单位到米的换算比例。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public double Scale
	{
		get
		{
			// A null unit counts as millimeter. Matching ignores surrounding spaces and letter
			// case. Any text it does not recognise, including an empty string, falls to 0.001, so
			// a misspelt unit is read as millimetres. For example, "cm" with width 300 becomes 3 m
			// once scaled.
			return (Unit ?? "millimeter").Trim().ToLowerInvariant() switch
			{
				"meter" or "metre" or "m" or "米" => 1.0,
				"centimeter" or "cm" or "厘米" => 0.01,
				_ => 0.001, // millimeter 兜底
			};
		}
	}

	/// <summary>有没有可用的多边形轮廓（≥ 3 点）。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public bool HasOutline => OutlinePoints is { Count: >= 3 };

	/// <summary>有没有折线路径（≥ 2 点）。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public bool HasPath => PathPoints is { Count: >= 2 };

	/// <summary>PathPoints 空 / 不足 2 点时返回 0。单位按 unit 而非纯数值。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public double PathLength
	{
		get
		{
			// With fewer than two points the length is 0, and AxisLength then falls back to
			// start/end points or Length.
			if (!HasPath) return 0;
			double total = 0;
			for (int i = 1; i < PathPoints!.Count; i++)
			{
				var a = PathPoints[i - 1]; var b = PathPoints[i];
				// A segment that touches a null or one-coordinate point adds nothing, so the gap
				// around such a point is not measured.
				if (a is null || b is null || a.Length < 2 || b.Length < 2) continue;
				// Z counts only when both ends carry it: (0,0,0) to (3,4,12) adds 13, but (0,0) to
				// (3,4,12) adds 5.
				var dz = a.Length > 2 && b.Length > 2 ? b[2] - a[2] : 0;
				total += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0])
					+ (b[1] - a[1]) * (b[1] - a[1]) + dz * dz);
			}
			return total;
		}
	}

	/// <summary>所有窗门开洞总面积（输入单位²）。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public double OpeningArea
	{
		get
		{
			if (Openings is null) return 0;
			double sum = 0;
			foreach (var o in Openings)
				if (o is { Width: > 0, Height: > 0 })
					sum += o.Width * o.Height * Math.Max(1, o.Count);
			return sum;
		}
	}

	/// <summary>沿路径长度，没有路径就返回 Length（兼容单段实体）。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public double AxisLength
	{
		get
		{
			// A path of two or more points takes precedence over start/end points and over Length.
			if (HasPath) return PathLength;

			double directLength = Length;
			if (StartPoint is { Length: >= 2 } && EndPoint is { Length: >= 2 })
			{
				var dx = EndPoint[0] - StartPoint[0];
				var dy = EndPoint[1] - StartPoint[1];
				var dz = EndPoint.Length > 2 && StartPoint.Length > 2
					? EndPoint[2] - StartPoint[2] : 0;
				var xy = Math.Sqrt(dx * dx + dy * dy);
				// Start and end points that coincide on every axis fall back to Length instead of
				// giving 0.
				if (xy < 1e-9 && Math.Abs(dz) < 1e-9) return directLength;
				return Math.Sqrt(dx * dx + dy * dy + dz * dz);
			}

			return directLength;
		}
	}

	/// <summary>实体的垂直尺寸（板厚 / 杆高），按"最贴近垂直"的字段找。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public double VerticalSize
	{
		get
		{
			// Height wins over Thickness, and the elevations are used only when both are zero or
			// negative. Top 3.0 and base 0.0 give 3.0, and a top below the base gives a negative
			// value as is.
			if (Height > 0) return Height;
			if (Thickness > 0) return Thickness;
			// 用底顶标高差当垂直尺寸
			if (TopElevation.HasValue && BaseElevation.HasValue)
			{
				return TopElevation.Value - BaseElevation.Value;
			}
			return 0;
		}
	}

	/// <summary>外径减去两倍壁厚。Clamp 到 0——双倍壁厚 ≥ 外径时截面消失。</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public double InnerDiameter
	{
		get
		{
			// No wall thickness means a solid section with inner diameter 0. D=100 with t=10 gives
			// 80, and t=60 clamps to 0.
			if (WallThickness <= 0) return 0;
			var result = Diameter - 2 * WallThickness;
			return result > 0 ? result : 0;
		}
	}

	/// <summary>深拷贝（经 JSON 往返）。</summary>
	public Model3DComponent Clone()
		=> Model3DJson.FromJson(Model3DJson.ToJson(this))!;

	/// <summary>这条记录的"显示用文本"。</summary>
	public override string ToString()
		=> Kind + "/" + Code;
}
/// <summary>一个构件就绪之后算出来的量——单份的体积 / 面积 / 长 + Quantity。</summary>
public sealed class Model3DQuantities
{
	/// <summary>
	/// Compute multiplies Volume, Area and Length by Count, but Perimeter and SectionArea stay per
	/// piece. All values are already scaled by the component's Scale.
	/// </summary>
	public double Volume { get; set; }
	public double Area { get; set; }
	public double Length { get; set; }
	public double Perimeter { get; set; }
	public double SectionArea { get; set; }
	public int Count { get; set; }
}
/// <summary>
/// H 形型钢截面。本类只输出局部点。
/// </summary>
public static class Model3DHexSection
{
	/// <summary>生成截面顶点（局部 XY 平面）。输入无效时返回空列表。</summary>
	public static List<double[]> Points(double sectionHeight, double flangeWidth,
		double webThickness, double flangeThickness)
	{
		var pts = new List<double[]>();
		// Without a positive height and flange width no outline can be built.
		if (sectionHeight <= 0 || flangeWidth <= 0) return pts;

		// A non-positive flange thickness defaults to half the height, and a non-positive web
		// thickness to the full flange width. Both defaults fail the next check, so both
		// thicknesses must be positive for any points to come out.
		var fh = flangeThickness > 0 ? flangeThickness : sectionHeight / 2;
		var wt = webThickness > 0 ? webThickness : flangeWidth;

		// Flanges that meet or overlap, or a web as wide as the flange, leave no H shape, so the
		// list stays empty.
		if (fh * 2 >= sectionHeight || wt >= flangeWidth) return pts;

		var halfHeight = sectionHeight / 2;
		var halfFlange = flangeWidth / 2;
		var halfWeb = wt / 2;

		// 逆时针写出十二个顶点
		pts.Add(new[] { -halfFlange, -halfHeight });
		// The outline goes round the bottom flange, up the web and round the top flange. For
		// h=200, b=100, tw=6, tf=8, Area gives 2×100×8 + 6×184 = 2704.
		pts.Add(new[] {  halfFlange, -halfHeight });
		pts.Add(new[] {  halfFlange, -halfHeight + fh });
		pts.Add(new[] {  halfWeb,    -halfHeight + fh });
		pts.Add(new[] {  halfWeb,     halfHeight - fh });
		pts.Add(new[] {  halfFlange,  halfHeight - fh });
		pts.Add(new[] {  halfFlange,  halfHeight });
		pts.Add(new[] { -halfFlange,  halfHeight });
		pts.Add(new[] { -halfFlange,  halfHeight - fh });
		pts.Add(new[] { -halfWeb,     halfHeight - fh });
		pts.Add(new[] { -halfWeb,    -halfHeight + fh });
		pts.Add(new[] { -halfFlange, -halfHeight + fh });

		return pts;
	}

	/// <summary>截面积。Shoelace。</summary>
	public static double Area(IReadOnlyList<double[]> points)
	{
		// The absolute value makes the winding direction irrelevant. Each point must have at least
		// two coordinates, because nothing here skips null or short points.
		if (points is null || points.Count < 3) return 0;
		double s = 0;
		for (int i = 0; i < points.Count; i++)
		{
			var a = points[i];
			var b = points[(i + 1) % points.Count];
			s += a[0] * b[1] - b[0] * a[1];
		}
		return Math.Abs(s) / 2;
	}

	/// <summary>截面周长。</summary>
	public static double Perimeter(IReadOnlyList<double[]> points)
	{
		// The modulo index adds the closing edge from the last point back to the first.
		if (points is null || points.Count < 2) return 0;
		double total = 0;
		for (int i = 0; i < points.Count; i++)
		{
			var a = points[i];
			var b = points[(i + 1) % points.Count];
			var dx = b[0] - a[0];
			var dy = b[1] - a[1];
			total += Math.Sqrt(dx * dx + dy * dy);
		}
		return total;
	}
}
/// <summary>
/// Pure-logic. Computes a component's quantities (volume / area / length /
/// perimeter / section area) and validates its size fields.
///
/// All quantities use the input component unit as the base and are then rescaled onto the
/// output unit. Never mix the two scales.
/// </summary>
public static class Model3DMath
{
	/// <summary>按 kind 几何族校验尺寸。返回 null = OK。</summary>
	public static string? Validate(Model3DComponent c, Model3DKindSpec? spec)
	{
		if (c is null) return "构件为空";
		if (spec is null) return "未知构件类型「" + c?.Kind + "」";
		if (c!.Scale <= 0) return "unit 不认识：" + c.Unit + "（可选 millimeter / meter / centimeter）";

		// Validate rejects zero or negative quantities, while Compute separately clamps them up to
		// 1.
		if (c.Quantity <= 0) return "quantity 必须 > 0";

		// The vertical size resolves Height, then Thickness, then the elevation difference, so a
		// Section can pass on thickness or elevations alone.
		double vertical = c.VerticalSize;
		switch (spec.Family)
		{
			case Model3DFamily.Section:
				// A positive diameter alone selects the circle branch even when section_shape is
				// rectangle, which changes which fields are required.
				if (IsCircle(c))
				{
					if (c.Diameter <= 0 || vertical <= 0) return "圆形截面需要 diameter>0 且 height>0";
				}
				else if (c.HasOutline)
				{
					// With an outline of three or more points, only the vertical size is checked.
					if (vertical <= 0) return "多边形截面需要 outline_points（≥3 点）且 height>0";
				}
				else
				{
					if (c.Width <= 0 || c.Length <= 0 || vertical <= 0)
						return "矩形截面需要 width>0、length>0、height>0";
				}
				return null;
			case Model3DFamily.AxisRect:
				if (c.AxisLength <= 0) return "需要 start_point/end_point（轴线）";
				if (c.Width <= 0 || c.Height <= 0) return "需要 width>0、height>0";
				return null;
			case Model3DFamily.AxisRing:
				if (c.AxisLength <= 0) return "需要 start_point/end_point（轴线）";
				if (c.Diameter <= 0) return "需要 diameter（外径）>0";
				if (c.WallThickness < 0) return "wall_thickness 不能为负";
				// Twice the wall thickness must stay below the diameter: D=100 with t=50 is
				// rejected, and t=49 passes with an inner diameter of 2.
				if (c.WallThickness * 2 >= c.Diameter) return "wall_thickness 必须小于外径的一半";
				return null;
			case Model3DFamily.Plate:
				// A Plate accepts either an outline or a width×length rectangle. Compute takes its
				// thickness through VerticalSize, so a positive Height would be used instead of
				// Thickness.
				if (!c.HasOutline && (c.Width <= 0 || c.Length <= 0))
					return "需要 outline_points 轮廓（≥3 点），或 width×length 矩形";
				if (c.Thickness <= 0) return "需要 thickness（厚度）>0";
				return null;
			case Model3DFamily.Sphere:
				if (c.Diameter <= 0) return "需要 diameter>0";
				return null;
			case Model3DFamily.Tree:
				if (c.Height <= 0) return "乔木需要 height（树高）>0";
				if (c.Diameter <= 0) return "乔木需要 diameter（胸径）>0";
				if (c.CrownDiameter <= 0) return "乔木需要 crown_diameter（冠幅）>0";
				return null;
			case Model3DFamily.Count:
				if (c.Width <= 0 || c.Length <= 0 || c.Height <= 0)
					return "需要 width>0、length>0、height>0（外包盒）";
				return null;
			case Model3DFamily.Loft:
				if (!c.HasOutline && (c.Width <= 0 || c.Length <= 0))
					return "放样体需要 outline_points 底面轮廓，或 width×length";
				if (c.Height <= 0) return "放样体需要 height（体高）>0";
				return null;
		}
		// Only a Family value not listed above reaches this message.
		return "未处理的几何族";
	}

	/// <summary>
	/// 按 kind 的几何族算出一份构件的体量，然后乘以 quantity。
	/// 各尺寸先换算到输出单位再相乘——绝不把两套单位当混合量。
	/// </summary>
	public static Model3DQuantities Compute(Model3DComponent c, Model3DKindSpec? spec)
	{
		var q = new Model3DQuantities();
		// A null component or spec yields all zeros, including Count.
		if (c is null || spec is null) return q;

		// k converts input units to metres and k2 converts areas. Every size is multiplied by k
		// before sizes are combined, so input and output units never mix.
		double k = c.Scale;
		double k2 = k * k;
		int qty = Math.Max(1, c.Quantity);
		double vertical = c.VerticalSize * k;

		switch (spec.Family)
		{
			case Model3DFamily.Section:
			{
				// Example: a circle with D=400 mm and height 3000 has k=0.001, an area of about
				// 0.1257 m², a volume of about 0.377 m³ per piece and a Length of 3 m.
				double arN2 = SectionArea(c) * k2;              // 截面积（输出单位²）
				double perN = SectionPerimeter(c) * k;          // 截面周长（输出单位）
				q.SectionArea = arN2;
				q.Perimeter   = perN;
				q.Volume      = arN2 * vertical * qty;
				q.Length      = vertical * qty;
				// For a vertical section, width and length are the section sides and vertical is
				// the unit length, so the basis gives perimeter × height style
				// figures.
				q.Area        = AreaByBasis(spec.AreaBasis, c.Width * k, c.Length * k, vertical, perN, arN2) * qty;
				break;
			}
			case Model3DFamily.AxisRect:
			{
				// The axis length comes from the path, from the start/end points or from Length,
				// in that order.
				double lenN = c.AxisLength * k;
				double wideN = c.Width * k;
				double hiN   = c.Height * k;
				q.Length = lenN * qty;
				q.Perimeter = AxisSectionPerimeter(c) * k;
				q.SectionArea = AxisSectionArea(c) * k2;
				double openN = c.OpeningArea * k2;
				// Each opening is removed as its area times the width, as if it ran through the
				// full width. Width 200, height 3000 and length 5000 with one 1000×2000 opening
				// give 0.6×5 − 2×0.2 = 2.6 m³. The Max keeps the result from going negative.
				q.Volume = Math.Max(0, q.SectionArea * lenN - openN * wideN) * qty;
				// The basis receives width, height and length here, so Face gives length×height:
				// 5×3 = 15 m², minus 2 m² of openings, leaves 13 m².
				q.Area   = Math.Max(0, AreaByBasis(spec.AreaBasis, wideN, hiN, lenN, q.Perimeter, q.SectionArea) - openN) * qty;
				break;
			}
			case Model3DFamily.AxisRing:
			{
				double lenN = c.AxisLength * k;
				double outerN = c.Diameter * k;
				double innerN = c.InnerDiameter * k;
				q.Length = lenN * qty;
				// Perimeter and the area basis use the outer diameter only, and the inner diameter
				// only reduces the section.
				q.Perimeter = Math.PI * outerN;
				// D=100 mm with t=10 mm gives π(0.01 − 0.0064)/4 ≈ 0.00283 m².
				q.SectionArea = Math.PI * (outerN * outerN - innerN * innerN) / 4.0;
				q.Volume = q.SectionArea * lenN * qty;
				q.Area = AreaByBasis(spec.AreaBasis, outerN, outerN, lenN, q.Perimeter, q.SectionArea) * qty;
				break;
			}
			case Model3DFamily.Plate:
			{
				double areaN2 = OutlineArea(c) * k2;
				double perN   = OutlinePerimeter(c) * k;
				q.Area      = areaN2 * qty;
				q.Perimeter = perN;
				// Area is the outline area per piece times the count, and volume multiplies that
				// area by VerticalSize.
				q.Volume    = areaN2 * vertical * qty;
				break;
			}
			case Model3DFamily.Sphere:
			{
				// A positive crown diameter wins over Diameter. The area is the full sphere
				// surface πd² and the volume is πd³/6.
				double d = (c.CrownDiameter > 0 ? c.CrownDiameter : c.Diameter) * k;
				q.Area   = Math.PI * d * d * qty;
				q.Volume = Math.PI * d * d * d / 6.0 * qty;
				q.Perimeter = Math.PI * d;
				q.SectionArea = Math.PI * d * d / 4.0;
				break;
			}
			case Model3DFamily.Tree:
			{
				double dN   = c.Diameter * k;
				double crN  = c.CrownDiameter * k;
				// The trunk is a cylinder of the given diameter over 0.65 of the height, and the
				// crown is a sphere of crown diameter scaled by 0.6. Area reports only the crown's
				// circular footprint.
				double lintel = c.Height * k * 0.65;
				double cylinder = Math.PI * dN * dN / 4.0 * lintel;
				double crownHemi = Math.PI * crN * crN * crN / 6.0 * 0.6;
				q.Volume = (cylinder + crownHemi) * qty;
				q.Area   = Math.PI * crN * crN / 4.0 * qty;     // 树冠投影
				q.SectionArea = Math.PI * dN * dN / 4.0;
				q.Perimeter = Math.PI * crN;
				break;
			}
			case Model3DFamily.Count:
			{
				double wN = c.Width * k, lN = c.Length * k, hN = c.Height * k;
				q.Volume = wN * lN * hN * qty;
				q.Area   = wN * lN * qty;
				q.SectionArea = wN * lN;
				q.Perimeter = 2 * (wN + lN);
				break;
			}
			case Model3DFamily.Loft:
			{
				double b0 = OutlineArea(c) * k2;              // 底面积
				// An unset or non-positive TopScale uses 0.55. The top is the base outline scaled
				// linearly by ts, so the top area is b0·ts² and the mid-height area is
				// b0·((1+ts)/2)². topN holds the mid-height area and topN2 holds the top area.
				double ts = c.TopScale <= 0 ? 0.55 : c.TopScale;
				// 辛普森公式：h/6·(底 + 4·中截面 + 顶)
				double trapFactor = (1 + ts) / 2;
				double topN2 = b0 * ts * ts;
				double topN  = b0 * trapFactor * trapFactor;
				double h = c.Height * k;
				q.SectionArea = b0;
				q.Perimeter = OutlinePerimeter(c) * k;
				// With ts=0.5 the mid area is 0.5625·b0 and the top is 0.25·b0, so the volume is
				// h/6·(1 + 2.25 + 0.25)·b0 ≈ 0.583·h·b0. Simpson's rule is exact here because the
				// area varies quadratically with height.
				q.Volume = h / 6.0 * (b0 + 4 * topN + topN2) * qty;
				q.Area = b0 * qty;
				q.Length = h * qty;
				break;
			}
		}
		// Count is set even when no family case matched and every other field stayed 0.
		q.Count = qty;
		return q;
	}

	static double AreaByBasis(Model3DAreaBasis basis, double width, double height,
		double unitLength, double perimeter, double sectionArea)
	{
		// Lateral and Surface use the same formula, and any basis not listed returns the section
		// area.
		switch (basis)
		{
			case Model3DAreaBasis.Developed:
				// Developed uses the rectangle perimeter of the passed width and height, not the
				// perimeter argument that Lateral uses.
				return 2 * (width + height) * unitLength;
			case Model3DAreaBasis.Face:
				return unitLength * height;
			case Model3DAreaBasis.Lateral:
				return perimeter * unitLength;
			case Model3DAreaBasis.Surface:
				return perimeter * unitLength;
			case Model3DAreaBasis.Projected:
				return unitLength * width;
			default:
				return sectionArea;
		}
	}

	/// <summary>
	/// 轴向实体的横截面积（输入单位²）：圆形、拱形、空心矩形或实心矩形。
	/// 口径：width 是局部 X，height 是局部 Y（高）。
	/// </summary>
	public static double AxisSectionArea(Model3DComponent? c)
	{
		if (c is null) return 0;
		if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4.0;
		if (string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase))
		{
			// height = 两肩高 + 半径，所以半径要借 height 和 width/2 来反算
			double r = c.Width / 2.0;
			// Example: width 2000 and height 2500 give r=1000 and shoulder 1500, so the area is
			// 2000×1500 + π·1,000,000/2 ≈ 4,570,796. A height below r clamps the shoulder to 0.
			double shoulder = Math.Max(0, c.Height - r);
			return c.Width * shoulder + Math.PI * r * r / 2.0;
		}
		if (c.WallThickness > 0)
		{
			// W=200, H=300, t=10 give 60,000 − 180×280 = 9,600. A wall of half the width or more
			// clamps the inner side to 0, which leaves the full rectangle.
			double innerW = Math.Max(0, c.Width - 2 * c.WallThickness);
			double innerH = Math.Max(0, c.Height - 2 * c.WallThickness);
			return c.Width * c.Height - innerW * innerH;
		}
		return c.Width * c.Height;
	}

	/// <summary>横截面周长（输入单位）。</summary>
	public static double AxisSectionPerimeter(Model3DComponent? c)
	{
		if (c is null) return 0;
		if (IsCircle(c)) return Math.PI * c.Diameter;
		if (string.Equals(c.SectionShape, "arch", StringComparison.OrdinalIgnoreCase))
		{
			double r = c.Width / 2.0;
			double shoulder = Math.Max(0, c.Height - r);
			// The arch perimeter is two shoulders plus a semicircle with no bottom edge. The
			// rectangle perimeter ignores wall thickness.
			return 2 * shoulder + Math.PI * r;
		}
		return 2 * (c.Width + c.Height);
	}

	/// <summary>判断 shape=circle 或 diameter>0 是否走圆形分支。</summary>
	public static bool IsCircle(Model3DComponent? c)
		=> c is not null && (string.Equals(c.SectionShape, "circle", StringComparison.OrdinalIgnoreCase)
			|| c.Diameter > 0);

	/// <summary>截面积——矩形用 width×length；圆形用 π·r²；多边形用鞋带公式。全是输入单位²。</summary>
	public static double SectionArea(Model3DComponent? c)
	{
		if (c is null) return 0;
		// The circle test comes first, so a positive diameter beats an outline, and an outline
		// beats width×length.
		if (IsCircle(c)) return Math.PI * c.Diameter * c.Diameter / 4.0;
		if (c.HasOutline) return PolygonArea(c.OutlinePoints!);
		return c.Width * c.Length;
	}

	/// <summary>截面周长。</summary>
	public static double SectionPerimeter(Model3DComponent? c)
	{
		if (c is null) return 0;
		if (IsCircle(c)) return Math.PI * c.Diameter;
		if (c.HasOutline) return PolygonPerimeter(c.OutlinePoints!);
		return 2 * (c.Width + c.Length);
	}

	public static double OutlineArea(Model3DComponent? c)
	{
		if (c is null) return 0;
		// Unlike SectionArea, this ignores diameter and shape, so plates and lofts always use the
		// outline or the rectangle.
		if (c.HasOutline) return PolygonArea(c.OutlinePoints!);
		return c.Width * c.Length;
	}

	public static double OutlinePerimeter(Model3DComponent? c)
	{
		if (c is null) return 0;
		if (c.HasOutline) return PolygonPerimeter(c.OutlinePoints!);
		return 2 * (c.Width + c.Length);
	}

	/// <summary>平面多边形鞋带面积。</summary>
	public static double PolygonArea(List<double[]> points)
	{
		if (points is null || points.Count < 3) return 0;
		double s = 0;
		for (int i = 0; i < points.Count; i++)
		{
			var a = points[i]; var b = points[(i + 1) % points.Count];
			// Skipping a bad point drops both edges that touch it instead of joining its
			// neighbours.
			if (a is null || b is null || a.Length < 2 || b.Length < 2) continue;
			s += a[0] * b[1] - b[0] * a[1];
		}
		return Math.Abs(s) / 2;
	}

	/// <summary>平面多边形周长。</summary>
	public static double PolygonPerimeter(List<double[]> points)
	{
		if (points is null || points.Count < 2) return 0;
		double total = 0;
		for (int i = 0; i < points.Count; i++)
		{
			var a = points[i]; var b = points[(i + 1) % points.Count];
			if (a is null || b is null || a.Length < 2 || b.Length < 2) continue;
			total += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
		}
		return total;
	}

	/// <summary>查询命令用 —— 按计量单位从一份构件的 Quantities 里取对应的量。</summary>
	public static double QuantityFor(Model3DQuantities q, string? unit)
	{
		// Superscripts and the Chinese square/cubic metre words are normalised first, so "m³" and
		// "立方米" both become "m3". Any other text, including an empty string, returns Count as a
		// number.
		var u = (unit ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2").Replace("³", "3")
			.Replace("平方米", "m2").Replace("立方米", "m3");
		return u switch
		{
			"延长米" or "延米" or "m" or "米" => q.Length,
			"m2" or "平米" => q.Area,
			"m3" or "方" => q.Volume,
			_ => q.Count,
		};
	}
	/// <summary>按单位决定保留小数位数</summary>
	public static int DecimalsFor(string? unit)
	{
		var u = (unit ?? string.Empty).Trim().ToLowerInvariant().Replace("²", "2").Replace("³", "3");
		// Only "m", "m2" and "m3" get three decimals; Chinese forms such as "米" are not translated
		// here, so they get 0.
		return u is "m" or "m2" or "m3" ? 3 : 0;
	}}
/// <summary>
/// A component plus the layer and handle of the drawing entity that holds it.
/// </summary>
public sealed class Model3DItem
{
	/// <summary>
	/// null! means the component must be assigned after construction, because nothing here creates
	/// one.
	/// </summary>
	public Model3DComponent Component { get; set; } = null!;
	public string Layer { get; set; } = string.Empty;
	public string Handle { get; set; } = string.Empty;
}
