/*
 * Holds the data for self-test cases and a tally of their results. ProbeCase carries the delegates
 * that build a solid and run the check on it. ProbeOutcome records one result through three
 * factories. TestReport keeps every case with its outcome and counts passes, failures and boundary
 * results.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    // ProbeKind: the copy built is Modeling3DEnums.cs's (Normal/Replace, which GeometryEngineTests uses).

    /// <summary>
    /// 一个自测用例：Build 构造待测实体，Run 对它执行并给出结果。
    /// </summary>
    public sealed class ProbeCase
    {
        public string Group = "";
        public ProbeKind Kind;
        public string Name = "";
        /// <summary>字面预期，固定写在用例里，不由实现动态产出。</summary>
        public string Expect = "";
        public Func<Solid3d> Build;
        public bool SkipAppend;
        public Func<Solid3d, ProbeOutcome> Run;
        public Func<Solid3d> BuildReplacement;
    }

    /// <summary>一个用例的执行结果。</summary>
    public sealed class ProbeOutcome
    {
        public string Actual = "";
        public bool Pass;
        /// <summary>非空表示测到的是可观察性 / 精度边界而非功能错误，并说明原因。</summary>
        public string Boundary;
        public static ProbeOutcome Ok(string actual) => new ProbeOutcome { Pass = true, Actual = actual };
        public static ProbeOutcome Bad(string actual) => new ProbeOutcome { Pass = false, Actual = actual };
        /// <summary>
        /// A boundary outcome has Pass set to false, but because its reason is non-empty,
        /// TestReport counts it under Boundaries rather than Failed.
        /// </summary>
        public static ProbeOutcome Edge(string actual, string why) => new ProbeOutcome { Pass = false, Actual = actual, Boundary = why };
    }

    /// <summary>
    /// 区分三种结果：通过、真失败、测到的是边界而非功能错误（Boundary 非空）。
    /// </summary>
    public sealed class TestReport
    {
        public readonly List<(ProbeCase C, ProbeOutcome O)> Rows = new List<(ProbeCase, ProbeOutcome)>();
        /// <summary>
        /// As long as rows are added only through Add, the three counters sum to Rows.Count.
        /// </summary>
        public int Passed; public int Failed; public int Boundaries;
        public void Add(ProbeCase c, ProbeOutcome o)
        {
            Rows.Add((c, o));
            // Pass is checked first, so an outcome with Pass true counts as passed even if
            // Boundary is set.
            if (o.Pass) Passed++;
            else if (!string.IsNullOrEmpty(o.Boundary)) Boundaries++;
            else Failed++;
        }
    }
}
