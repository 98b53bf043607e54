/*
 * Turns structural concrete components into takeoff quantities. RebarSchedule folds bars into one
 * row per steel grade and diameter, with rounded length and weight totals. CivilRebarRule holds
 * reinforcement settings, and CivilRebarJson round-trips them through JSON. CivilRelations.Measure
 * keeps only valid items and runs Evaluate against the shared CivilRelationRules table. For each
 * item it then trims a cloned component through Apply, recomputes quantities, and subtracts volume
 * and formwork cuts scaled by Scale and Quantity; wall openings are added back into the gross
 * figures. The rule classes at the end map kinds, layers and blocks to bill items.
 */
using CadQuantityTakeoffToolbox.Modeling3D;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Civil;

public static class RebarSchedule
{
	public static List<RebarScheduleRow> Build(IEnumerable<CivilRebarBar>? bars)
	{
		// Keys are the grade and diameter joined by "|". Grades are already upper-cased, so the
		// case-insensitive comparer only guards against mixed-case keys reaching the dictionary.
		Dictionary<string, RebarScheduleRow> acc = new Dictionary<string, RebarScheduleRow>(StringComparer.OrdinalIgnoreCase);
		foreach (CivilRebarBar? bar in bars ?? Enumerable.Empty<CivilRebarBar>())
		{
			// Null bars and bars with a zero or negative diameter are skipped without any trace in
			// the schedule.
			if (bar != null && bar.Diameter > 0)
			{
				// A blank grade falls back to HRB400, so unlabelled bars merge into the same row
				// as explicit HRB400 bars of that diameter.
				string grade = (string.IsNullOrWhiteSpace(bar.SteelGrade) ? "HRB400" : bar.SteelGrade.Trim().ToUpperInvariant());
				string key = grade + "|" + bar.Diameter;
				RebarScheduleRow row;
				if (!acc.TryGetValue(key, out row))
				{
					row = new RebarScheduleRow
					{
						Grade = grade,
						Diameter = bar.Diameter,
						UnitWeightKgPerM = CivilRebarMath.UnitWeightKgPerM(bar.Diameter)
					};
					acc[key] = row;
				}
				// A BarCount of zero or less counts as one bar. Cut length in millimetres becomes
				// metres times count: 6000 mm with 4 bars adds 24 m. Weight is taken from WeightKg
				// per bar record and is not multiplied by count here.
				int count = Math.Max(1, bar.BarCount);
				row.Count += count;
				row.TotalLengthMeter += CivilRebarMath.CutLengthMm(bar) / 1000.0 * count;
				row.TotalWeightKg += CivilRebarMath.WeightKg(bar);
			}
		}
		// Rows are sorted by grade ordinally, then by diameter. Rounding to three decimals happens
		// only after all bars are accumulated, so rounding error does not build up; Select mutates
		// the rows in place.
		return acc.Values
			.OrderBy(r => r.Grade, StringComparer.Ordinal)
			.ThenBy(r => r.Diameter)
			.Select(r =>
			{
				r.TotalLengthMeter = Math.Round(r.TotalLengthMeter, 3);
				r.TotalWeightKg = Math.Round(r.TotalWeightKg, 3);
				return r;
			})
			.ToList();
	}
}

/// <summary>	配筋参数。</summary>
public sealed class CivilRebarRule
{
	[JsonPropertyName("vertical_diameter")]
	public int VerticalDiameter { get; set; }

	[JsonPropertyName("vertical_count")]
	public int VerticalCount { get; set; }

	[JsonPropertyName("vertical_spacing")]
	public double VerticalSpacing { get; set; }

	[JsonPropertyName("top_count")]
	public int TopCount { get; set; }

	[JsonPropertyName("top_diameter")]
	public int TopDiameter { get; set; }

	[JsonPropertyName("bottom_count")]
	public int BottomCount { get; set; }

	[JsonPropertyName("bottom_diameter")]
	public int BottomDiameter { get; set; }

	[JsonPropertyName("slab_bottom_diameter")]
	public int SlabBottomDiameter { get; set; }

	[JsonPropertyName("slab_bottom_spacing")]
	public double SlabBottomSpacing { get; set; }

	[JsonPropertyName("slab_with_top")]
	public bool SlabWithTop { get; set; }

	[JsonPropertyName("slab_top_diameter")]
	public int SlabTopDiameter { get; set; }

	[JsonPropertyName("slab_top_spacing")]
	public double SlabTopSpacing { get; set; }

	[JsonPropertyName("stirrup_diameter")]
	public int StirrupDiameter { get; set; }

	[JsonPropertyName("stirrup_spacing")]
	public double StirrupSpacing { get; set; }

	[JsonPropertyName("stirrup_spacing_dense")]
	public double StirrupSpacingDense { get; set; }

	[JsonPropertyName("horizontal_spacing")]
	public double HorizontalSpacing { get; set; }

	/// <summary>
	/// True only when no main-bar or stirrup diameter and no vertical count is set. Spacings, top
	/// and bottom counts, and slab top settings are ignored.
	/// </summary>
	[JsonIgnore]
	public bool IsEmpty
	{
		get
		{
			if (VerticalDiameter <= 0 && VerticalCount <= 0 && TopDiameter <= 0 && BottomDiameter <= 0 && SlabBottomDiameter <= 0)
			{
				return StirrupDiameter <= 0;
			}
			return false;
		}
	}

	/// <summary>
	/// Falls back to 25 when ConcreteCover is zero, negative or NaN; the negated comparison is what
	/// catches NaN.
	/// </summary>
	[JsonIgnore]
	public double EffectiveCover
	{
		get
		{
			if (!(ConcreteCover > 0.0))
			{
				return 25.0;
			}
			return ConcreteCover;
		}
	}

	[JsonPropertyName("rule_version")]
	public string RuleVersion { get; set; } = "22G101-1";

	[JsonPropertyName("seismic_level")]
	public string SeismicLevel { get; set; } = "二级";

	[JsonPropertyName("concrete_cover")]
	public double ConcreteCover { get; set; } = 25.0;

	[JsonPropertyName("steel_grade")]
	public string SteelGrade { get; set; } = "HRB400";

	/// <summary>
	/// Deep copy made by a JSON round trip through the same options. The JsonIgnore members are
	/// computed, so nothing stored is lost.
	/// </summary>
	public CivilRebarRule Clone()
	{
		return CivilRebarJson.FromJson(CivilRebarJson.ToJson(this));
	}

	public override string ToString()
	{
		return $"配筋({RuleVersion}/抗震{SeismicLevel}) 纵筋{VerticalCount}φ{VerticalDiameter} 箍φ{StirrupDiameter}@{StirrupSpacing}";
	}
}

/// <summary>	配筋参数的 JSON 序列化；无效返回 null。  </summary>

public static class CivilRebarJson
{
	/// <summary>
	/// Explicit JsonPropertyName attributes override the camel-case policy, so rule fields keep
	/// their snake_case names. Reading is case-insensitive, and relaxed escaping writes Chinese
	/// text such as the seismic level unescaped.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	public static string? ToJson(CivilRebarRule? rule)
	{
		if (rule == null)
		{
			return null;
		}
		return JsonSerializer.Serialize(rule, Options);
	}

	public static CivilRebarRule? FromJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return null;
		}
		// Malformed JSON yields null instead of throwing, but exceptions other than JsonException
		// still propagate. The JSON literal null also deserializes to null.
		try
		{
			return JsonSerializer.Deserialize<CivilRebarRule>(json, Options);
		}
		catch (JsonException)
		{
			return null;
		}
	}
}

/// <summary>	构件间关系的默认规则。  </summary>

public static class CivilRelationRules
{
	private const string BeamToColumn = "梁长算至柱侧面（GB 50854 现浇混凝土梁）";

	private const string WallToBeam = "墙高算至梁底（GB 50854 现浇混凝土墙）";

	/// <summary>
	/// Built once when the type is first used and shared by every Evaluate call.
	/// </summary>
	public static readonly Model3DRelationRules Default = Build();

	private static Model3DRelationRules Build()
	{
		// Judging by the citations, each pair names the member that cuts first and the member that
		// is adjusted second, so columns shorten beams and beams lower walls. The 0.3 argument is
		// the area below which a column is not deducted from a slab or raft. ReportOnly pairs only
		// flag overlaps.
		return new Model3DRelationRules().Add("column", "beam", Model3DRelationEffect.TrimLength, BeamToColumn).Add("column", "ring_beam", Model3DRelationEffect.TrimLength, BeamToColumn).Add("column", "lintel", Model3DRelationEffect.TrimLength, BeamToColumn)
			.Add("tie_column", "beam", Model3DRelationEffect.TrimLength, BeamToColumn)
			.Add("tie_column", "ring_beam", Model3DRelationEffect.TrimLength, BeamToColumn)
			.Add("tie_column", "lintel", Model3DRelationEffect.TrimLength, BeamToColumn)
			.Add("beam", "wall", Model3DRelationEffect.TrimHeight, WallToBeam)
			.Add("ring_beam", "wall", Model3DRelationEffect.TrimHeight, WallToBeam)
			.Add("tie_column", "wall", Model3DRelationEffect.SubtractVolume, "墙扣构造柱（GB 50854 现浇混凝土墙）")
			.Add("column", "slab", Model3DRelationEffect.SubtractVolume, "板不扣除单个面积≤0.3m²的柱、垛（GB 50854 现浇混凝土板）", 0.3)
			.Add("column", "raft", Model3DRelationEffect.SubtractVolume, "筏板不扣除单个面积≤0.3m²的柱、垛（GB 50854 现浇混凝土板）", 0.3)
			.Add("wall", "wall", Model3DRelationEffect.ReportOnly, "外墙按中心线、内墙按净长 —— 必须按接头形式区分，本版不自动扣减")
			.Add("slab", "slab", Model3DRelationEffect.ReportOnly, "板与板重叠通常为重复建模")
			.Add("column", "column", Model3DRelationEffect.ReportOnly, "柱与柱重叠通常为重复建模")
			.Add("beam", "beam", Model3DRelationEffect.ReportOnly, "主次梁需显式标记（props.beam_role=main/secondary），未标记时不扣减")
			.Add("tie_column", "tie_column", Model3DRelationEffect.ReportOnly, "构造柱重叠通常为重复建模");
	}
}

/// <summary>	一层的计量：构件 + 种类 + 毛/净工程量 + 关系调整 + 归因。  </summary>
public sealed class CivilMeasure
{
	/// <summary>
	/// Holds the relation entries for this item plus the wall opening deduction, if one applies.
	/// </summary>
	public List<Model3DDeduction> Deductions { get; init; } = new List<Model3DDeduction>();

	public CivilModelItem Item { get; init; }

	public CivilKind Kind { get; init; }

	public CivilComponent Component { get; init; }

	public CivilQuantities Gross { get; init; }

	public CivilQuantities Net { get; init; }

	public Model3DRelationAdjustment? Adjustment { get; init; }
}

/// <summary>	一批构件的计量结果，含图纸级关系求解与每项归因。</summary>
public sealed class CivilMeasureSet
{
	public List<CivilMeasure> Items { get; } = new List<CivilMeasure>();

	public Model3DRelationResult Relations { get; init; }
}

/// <summary>	关系求解与调整应用：把通用构件之间的自动计量关系落到工程量上。  </summary>
public static class CivilRelations
{
	/// <summary>	测量一批通用构件 —— 含构件间关系求解与主体调整，并返回归因。  </summary>
	public static CivilMeasureSet Measure(IEnumerable<CivilModelItem>? items)
	{
		// Uses the same validity checks as Evaluate, so items that fail kind parsing or validation
		// are missing from both the relations and the result.
		List<CivilModelItem> valid = new List<CivilModelItem>();
		foreach (CivilModelItem? candidate in items ?? Array.Empty<CivilModelItem>())
		{
			if (candidate?.Component == null || !CivilComponentJson.TryParseKind(candidate.Component.Kind, out var _) || CivilComponentMath.Validate(candidate.Component, out var _) != null)
			{
				continue;
			}
			valid.Add(candidate);
		}
		Model3DRelationResult relations = Evaluate(valid);
		CivilMeasureSet result = new CivilMeasureSet
		{
			Relations = relations
		};
		foreach (CivilModelItem item in valid)
		{
			CivilKind kind;
			// The parse result can be ignored because every item in valid already passed this
			// check.
			CivilComponentJson.TryParseKind(item.Component.Kind, out kind);
			CivilQuantities gross = CivilComponentMath.Compute(item.Component);
			CivilComponent net = Apply(item.Component, relations, item.Handle);
			// Apply returns the very same instance when it has nothing to trim, and this reference
			// check uses that to skip a second Compute.
			CivilQuantities quantities = (net == item.Component) ? gross : CivilComponentMath.Compute(net);
			Model3DRelationAdjustment adjustment = null;
			if (!string.IsNullOrWhiteSpace(item.Handle) && relations.Adjustments.TryGetValue(item.Handle, out adjustment))
			{
				// Cuts are in model units, so area is scaled by Scale squared and volume by Scale
				// cubed, times Quantity (at least 1). For example, Scale 0.001 with VolumeCut
				// 200,000,000 gives 0.2 per copy, or 0.6 for three copies; results never drop
				// below zero.
				double scale = item.Component.Scale;
				double areaScale = scale * scale;
				double volumeScale = areaScale * scale;
				int quantity = Math.Max(1, item.Component.Quantity);
				if (adjustment.VolumeCut > 0.0)
				{
					quantities.Volume = Math.Max(0.0, quantities.Volume - adjustment.VolumeCut * volumeScale * quantity);
				}
				if (adjustment.FormworkCut > 0.0)
				{
					quantities.Formwork = Math.Max(0.0, quantities.Formwork - adjustment.FormworkCut * areaScale * quantity);
				}
			}
			List<Model3DDeduction> deductions = new List<Model3DDeduction>();
			if (adjustment != null)
			{
				deductions.AddRange(adjustment.Entries);
			}
			// The opening deduction is recorded and its volume and formwork are added to gross,
			// scaled the same way as the relation cuts, so gross minus net also covers the
			// openings.
			Model3DDeduction opening = OpeningDeduction(item.Component, kind);
			if (opening != null)
			{
				deductions.Add(opening);
				double scale = item.Component.Scale;
				int quantity = Math.Max(1, item.Component.Quantity);
				gross.Volume += opening.Volume * scale * scale * scale * quantity;
				gross.Formwork += opening.Formwork * scale * scale * quantity;
			}
			result.Items.Add(new CivilMeasure
			{
				Item = item,
				Kind = kind,
				Component = net,
				Gross = gross,
				Net = quantities,
				Adjustment = adjustment,
				Deductions = deductions
			});
		}
		return result;
	}

	/// <summary>	墙上门窗洞口扣减：体积按洞口面积×厚度，模板按洞口面积的两倍计列。  </summary>
	private static Model3DDeduction? OpeningDeduction(CivilComponent c, CivilKind kind)
	{
		if (c?.Openings == null || c.Openings.Count == 0)
		{
			return null;
		}
		// Only kinds whose spec supports openings get a deduction. Slabs or beams carrying
		// openings return null here.
		Model3DKindSpec spec = CivilModelKinds.Find(CivilComponentJson.KindName(kind));
		if (spec == null || !spec.SupportsOpenings)
		{
			return null;
		}
		double area = c.OpeningArea;
		if (area <= 0.0)
		{
			return null;
		}
		// Thickness falls back to Width when unset. For example, 2.4 of opening area on a 0.2 wall
		// gives volume 0.48 and formwork 4.8, counting both faces.
		double thickness = ((c.Thickness > 0.0) ? c.Thickness : c.Width);
		List<string> names = new List<string>();
		foreach (Model3DOpening opening in c.Openings)
		{
			if (opening != null)
			{
				// Codes are joined into one label such as "M1×2+C1"; a blank code shows as "?" and
				// a count below 1 is treated as 1.
				string name = (string.IsNullOrWhiteSpace(opening.Code) ? "?" : opening.Code);
				int count = Math.Max(1, opening.Count);
				names.Add((count > 1) ? $"{name}×{count}" : name);
			}
		}
		return new Model3DDeduction
		{
			Effect = "Opening",
			HostKind = "door/window",
			HostCode = string.Join("+", names),
			Citation = "墙扣门窗洞口（GB 50854 现浇混凝土墙）",
			Volume = area * thickness,
			Formwork = 2.0 * area
		};
	}

	/// <summary>	在一批通用构件之间求解自动工程量关系。  </summary>
	public static Model3DRelationResult Evaluate(IEnumerable<CivilModelItem>? items)
	{
		// Items whose kind has no spec in CivilModelKinds are left out, and a missing handle
		// becomes an empty string.
		List<Model3DRelationSubject> subjects = new List<Model3DRelationSubject>();
		foreach (CivilModelItem? civilModelItem in items ?? Array.Empty<CivilModelItem>())
		{
			CivilComponent c = civilModelItem?.Component;
			if (c == null || !CivilComponentJson.TryParseKind(c.Kind, out var kind) || CivilComponentMath.Validate(c, out var _) != null)
			{
				continue;
			}
			Model3DKindSpec spec = CivilModelKinds.Find(CivilComponentJson.KindName(kind));
			if (spec != null)
			{
				subjects.Add(new Model3DRelationSubject
				{
					Component = CivilComponentJson.ToModel3D(c, kind),
					Spec = spec,
					Handle = civilModelItem.Handle ?? string.Empty
				});
			}
		}
		return Model3DRelationEngine.Deduct(subjects, CivilRelationRules.Default);
	}

	/// <summary>	把关系调整落到构件上得到“有效构件”：长度缩短时平移轴线保持走向，高度缩短时扣减标高。原构件不变。  </summary>
	public static CivilComponent Apply(CivilComponent? component, Model3DRelationResult result, string? handle)
	{
		// Returns the caller's own instance whenever nothing changes, which Measure relies on for
		// its reference comparison.
		if (component == null || result == null || string.IsNullOrWhiteSpace(handle))
		{
			return component;
		}
		if (!result.Adjustments.TryGetValue(handle, out Model3DRelationAdjustment adjustment) || adjustment == null || adjustment.IsEmpty)
		{
			return component;
		}
		CivilComponent clone;
		try
		{
			// Trims work on a JSON-cloned copy so the input component is never mutated. Any
			// failure in cloning returns the untrimmed original.
			clone = CivilComponentJson.FromJson(CivilComponentJson.ToJson(component));
		}
		catch
		{
			return component;
		}
		if (clone == null)
		{
			return component;
		}
		if (adjustment.StartTrim > 0.0 || adjustment.EndTrim > 0.0)
		{
			TrimAxis(clone, adjustment);
		}
		if (adjustment.HeightTrim > 0.0)
		{
			// Height is clamped at zero when the trim exceeds it.
			clone.Height = Math.Max(0.0, clone.Height - adjustment.HeightTrim);
		}
		return clone;
	}

	private static bool TrimAxis(CivilComponent c, Model3DRelationAdjustment adjustment)
	{
		double[] start = c.StartPoint;
		double[] end = c.EndPoint;
		if (start == null || end == null || start.Length < 2 || end.Length < 2)
		{
			return false;
		}
		// Only the plan (X, Y) length is trimmed, and each end keeps its own Z. For example, (0,0)
		// to (6000,0) with StartTrim 250 and EndTrim 300 gives kept 5450, start (250,0) and end
		// (5700,0). Over-trimming collapses both points to start plus StartTrim.
		double dx = end[0] - start[0];
		double dy = end[1] - start[1];
		double run = Math.Sqrt(dx * dx + dy * dy);
		// Zero-length or degenerate axes are left as they are, and Apply ignores the false result.
		if (run <= 1E-09)
		{
			return false;
		}
		double ux = dx / run;
		double uy = dy / run;
		double kept = Math.Max(0.0, run - adjustment.StartTrim - adjustment.EndTrim);
		c.StartPoint = new double[3]
		{
			start[0] + ux * adjustment.StartTrim,
			start[1] + uy * adjustment.StartTrim,
			(start.Length > 2) ? start[2] : 0.0
		};
		c.EndPoint = new double[3]
		{
			start[0] + ux * (adjustment.StartTrim + kept),
			start[1] + uy * (adjustment.StartTrim + kept),
			(end.Length > 2) ? end[2] : 0.0
		};
		return true;
	}
}

/// <summary>	构件类别 → 清单编码/名称/单位。  </summary>
public sealed class CivilItemRule
{
	/// <summary>
	/// ItemCode, ItemName and Unit are declared non-null but stay null until they are assigned.
	/// </summary>
	public CivilKind Kind { get; set; }

	public string ItemCode { get; set; } = null!;

	public string ItemName { get; set; } = null!;

	public string Unit { get; set; } = null!;
}

/// <summary>	图层名包含关键词 → 构件类别与厚度（当前图纸单位的小数）。  </summary>
public sealed class CivilLayerRule
{
	public string Layer { get; set; } = null!;

	public CivilKind Kind { get; set; }

	public double Thickness { get; set; }
}

/// <summary>	图块名/图层名包含关键词 → 清单编码/名称/单位。  </summary>
public sealed class CivilBlockRule
{
	public string BlockContains { get; set; }

	public string LayerContains { get; set; }

	public string ItemCode { get; set; }

	public string ItemName { get; set; }

	public string Unit { get; set; }
}
