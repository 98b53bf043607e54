/*
 * Plain data types carry one pairwise solid-contact solve. ContactSolveOptions holds the caller's
 * settings, ContactEntry caches per-solid facts for the solver, and the outcome returns as a
 * ContactBatchResult holding counters, timings and a list of ContactPairHit records. The only
 * logic is the derived totals and the summary strings, so the counters agree with each other and
 * with Pairs only if the code that fills them keeps them in step.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// One reported pair; which of the Area, Overlap and PenetrationDepth fields matter depends on
/// Kind, as ToString shows.
/// </summary>
public sealed class ContactPairHit
{
    public ObjectId A { get; set; }
    public ObjectId B { get; set; }
    public ContactKind Kind { get; set; }

    /// <summary>贴触面积 ㎡。</summary>
    public double Area { get; set; }
    /// <summary>
    /// These three values appear in ToString only for interpenetrating pairs, each rounded to one
    /// decimal.
    /// </summary>
    public double OverlapX { get; set; }
    public double OverlapY { get; set; }
    public double OverlapZ { get; set; }
    public double PenetrationDepth { get; set; }

    /// <summary>Verification verdict for this pair.</summary>
    public bool Verified { get; set; }

    /// <summary>贴触证据（<see cref="ContactAreaResult.Method"/>）。</summary>
    public ContactAreaResult? Detail { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, so it can be printed or concatenated without a
    /// null check.
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// A Touching pair prints Area with four decimals whether or not Verified is set, so an Area of
    /// 1.5 shows "贴面 1.5000". An Interpenetrating pair prints its depth and overlaps with one
    /// decimal, so a depth of 12.34 shows 12.3. Every other Kind, including the enum's default,
    /// prints "分离".
    /// </summary>
    public override string ToString() => Kind switch
    {
        // Non-verified touching still writes Area — show the value, not a hidden "—".
        ContactKind.Touching => $"贴面 {Area:F4}",
        ContactKind.Interpenetrating => $"穿体 深度 {PenetrationDepth:F1}（重叠 {OverlapX:F1}×{OverlapY:F1}×{OverlapZ:F1}）",
        _ => "分离",
    };
}

/// <summary>Result of a whole-model pairwise contact solve (pure ModelSpace, no UI types).</summary>
public sealed class ContactBatchResult
{
    public int Solids { get; set; }
    /// <summary>
    /// Denominator of CandidateRatio, which returns 0 rather than dividing when this is zero.
    /// </summary>
    public int NaivePairs { get; set; }
    public int TestedPairs { get; set; }
    public int Touching { get; set; }
    public int Interpenetrating { get; set; }

    /// <summary>Pairs the fast path resolved, pairs suppressed, and pairs for which no contact
    /// area could be determined (<see cref="AreaUndetermined"/>).</summary>
    public int FastPathPairs { get; set; }
    public int Suppressed { get; set; }
    public int AreaUndetermined { get; set; }

    /// <summary>Faces and solids the BREP walk could not read.</summary>
    public int SkippedFaces { get; set; }
    public int SkippedSolids { get; set; }

    /// <summary>BREP reads issued for this batch.</summary>
    public int BrepsParsed { get; set; }

    /// <summary>Declared-box telemetry (see <see cref="DeclaredBoxPolicy"/>).
    /// BoxesDeclared = caller-supplied boxes for this batch.</summary>
    public int BoxesDeclared { get; set; }
    public int BoxExtentsRead { get; set; }

    /// <summary>Spot-check telemetry for declared boxes: sample points used and mismatches found.</summary>
    public int BoxVerifySamples { get; set; }
    public int BoxVerifyMismatches { get; set; }
    /// <summary>True when a declared box hint was rejected.</summary>
    public bool BoxHintsRejected { get; set; }

    public long IndexMs { get; set; }
    public long SolveMs { get; set; }
    /// <summary>
    /// Sums only the two counters, so it can differ from Pairs.Count when hits are filtered or
    /// added separately.
    /// </summary>
    public int TotalPairs => Touching + Interpenetrating;

    /// <summary>0..1 — candidate count relative to the naive baseline (<see cref="NaivePairs"/>).</summary>
    public double CandidateRatio => NaivePairs == 0 ? 0d : (double)TestedPairs / NaivePairs;

    /// <summary>
    /// Get-only and created once per result, so hits are appended to this list and the list itself
    /// is never swapped.
    /// </summary>
    public List<ContactPairHit> Pairs { get; } = new();
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Summary line that reads KernelCalls, declared further down. IndexMs is left out, and only
    /// SolveMs carries the "ms" suffix, so a 42 ms solve ends with "42ms".
    /// </summary>
    public override string ToString() =>
        $"{Solids} 实体 → 贴面 {Touching} / 穿体 {Interpenetrating}；" +
        $"精判 {TestedPairs}/{NaivePairs} 对，算术 {FastPathPairs} 对，" +
        $"BREP {BrepsParsed} 次 / 内核 {KernelCalls} 次，{SolveMs}ms";

    /// <summary>Kernel dispatches this batch actually issued.</summary>
    public int KernelCalls { get; set; }

    /// <summary>Pairs whose Touching area was kernel-measured.</summary>
    public int VerifiedPairs { get; set; }

    /// <summary>Touching candidates the kernel refuted.</summary>
    public int Refuted { get; set; }
}

/// <summary>
/// Options for the pairwise contact solve: tolerances and thresholds, per-solid shape hints and
/// declared boxes, the declared-box spot-check, and the switches for the arithmetic fast paths.
/// </summary>
public sealed class ContactSolveOptions
{
    /// <summary>
    /// Defaults to 1.0, while the depth and area thresholds below default to zero.
    /// </summary>
    public double Tolerance { get; set; } = 1.0;

    /// <summary>Penetration DEPTH above which two overlapping solids count as interpenetrating.</summary>
    public double MinPenetration { get; set; } = 0d;

    /// <summary>Drop contacts with area/penetration below this. Default 0.</summary>
    public double MinArea { get; set; } = 0d;

    /// <summary>Include touching pairs that carry no measurable contact area in the returned batch.</summary>
    public bool IncludeEmptyTouching { get; set; }

    /// <summary>Optional authoring identity per solid.</summary>
    public Dictionary<ObjectId, ShapeHint>? ShapeHints { get; set; }

    /// <summary>Declared contact envelopes, per solid, supplied by the caller.</summary>
    public Dictionary<ObjectId, Extents3d>? DeclaredBoxes { get; set; }

    /// <summary>How a declared box is honoured. See <see cref="DeclaredBoxPolicy"/>.</summary>
    public DeclaredBoxPolicy BoxPolicy { get; set; }

    /// <summary>Relative tolerance for the declared-box spot-check. Default 1%.</summary>
    public double BoxVerifyFraction { get; set; } = 0.01;

    /// <summary>Minimum number of sample points used to verify a declared box.</summary>
    public int BoxVerifyMinSamples { get; set; } = 8;

    /// <summary>Maximum sample count for the declared-box spot-check. Default 256.</summary>
    public int BoxVerifyMaxSamples { get; set; } = 256;

    /// <summary>When <c>true</c>, the arithmetic fast paths are switched off.</summary>
    public bool DisableFastPath { get; set; }

    /// <summary>
    /// A bool with no initializer, so it stays off unless the caller sets it.
    /// </summary>
    public bool VerifyInterpenetration { get; set; }

    /// <summary>Opt-in: treat the solids as axis-aligned boxes. Off by default.</summary>
    public bool AssumeAxisAlignedBoxes { get; set; }
}

/// <summary>Solver-internal entry: one Solid3d plus the facts the contact test needs without
/// re-reading the model.</summary>
internal sealed class ContactEntry
{
    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning, so this must be assigned
    /// before the entry is read.
    /// </summary>
    public Solid3d Solid = null!;
    /// <summary>
    /// Extents3d is a struct, so until it is assigned this holds the default value rather than
    /// null.
    /// </summary>
    public Extents3d Box;
    /// <summary>Face profiles keyed for the polygon overlap measure.</summary>
    public List<ContactFacePoly> Faces = null!;
    public ContactAreaResult FaceStats = null!;
    /// <summary>
    /// Both flags start false, so a false IsBoxShape cannot tell an unchecked solid from a non-box
    /// one unless BoxShapeKnown is read too.
    /// </summary>
    public bool BoxShapeKnown;
    public bool IsBoxShape;
}
