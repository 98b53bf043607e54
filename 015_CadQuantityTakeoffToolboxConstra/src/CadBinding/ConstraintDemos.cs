/*
 * Runs a fixed self-check suite for the 2D constraint engine against one AutoCAD Database. Each
 * case calls ResetDrawing, adds lines or circles, and maps their ObjectIds to string aliases. It
 * then builds RelationshipStatement IR with Fix and Rel or by hand, and solves it through
 * ApplyPlan. After solving, the case reads detached copies of the entities with GetLine or
 * GetCircle and compares one measured quantity against Tol. RunAllDemos runs the twelve cases in a
 * fixed order on the same database, formats one line per DemoResult, adds a summary, and writes
 * the text to ResultPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.ConstraintEngine.IR;

namespace CadQuantityTakeoffToolbox.ConstraintEngine.CadBinding
{
    /// <summary>
    /// 约束 2D 引擎自检套件。
    /// 每个用例：造实体 → 直接构造约束 IR → 由 ConstraintEngine.Apply 翻译并求解 → 量化断言。
    /// 结果写入 constraint_test_result.txt。
    /// </summary>
    public static partial class ConstraintDemos
    {
        /// <summary>结果文件路径。</summary>
        public const string ResultPath =
            @"C:\Users\ixrotra\WorkBuddy\2026-08-21-16-43-26\test_out\constraint_test_result.txt";

        /// <summary>
        /// Absolute tolerance shared by every check, either as a bound on a residual or, in Approx,
        /// on the difference of two values. It also bounds cross and dot products of direction
        /// vectors that are not normalized, whose size grows with line length.
        /// </summary>
        private const double Tol = 1e-6;

        /// <summary>
        /// 运行全部 12 项约束用例，返回结果文本并写文件。
        /// </summary>
        public static string RunAllDemos(Database db)
        {
            // Cases run one after another on the same database, and this initializer fixes the
            // report order. If a case throws, the whole run stops before any text is built or
            // written.
            var results = new List<DemoResult>
            {
                TangentCase(db),
                ParallelCase(db),
                PerpendicularCase(db),
                ConcentricCase(db),
                CollinearCase(db),
                EqualLengthCase(db),
                EqualRadiusCase(db),
                HorizontalCase(db),
                VerticalCase(db),
                FixCase(db),
                CoincidentCase(db),
                SymmetricCase(db)
            };

            var sb = new StringBuilder();
            sb.AppendLine("=== CONSTRAINT ENGINE TEST SUITE ===");
            int pass = 0;
            foreach (var r in results)
            {
                if (r.Pass) pass++;
                // Type is left-aligned in a 14-character field so the columns line up. Measured
                // strings use the round-trip R format, so a tiny residual prints in full instead
                // of rounding to zero.
                sb.AppendLine($"[{(r.Pass ? "PASS" : "FAIL")}] {r.Type,-14} measured={r.Measured} target={r.Target} {r.Detail}");
            }
            sb.AppendLine($"SUMMARY: {pass}/{results.Count} passed");
            // ALL_OK is True only when every case passed; 11 passes out of 12 prints "SUMMARY:
            // 11/12 passed" and "ALL_OK = False".
            sb.AppendLine($"ALL_OK = {pass == results.Count}");

            try
            {
                // CreateDirectory does nothing when the folder already exists. The null-forgiving
                // operator relies on ResultPath being a rooted path that includes a directory.
                Directory.CreateDirectory(Path.GetDirectoryName(ResultPath)!);
                File.WriteAllText(ResultPath, sb.ToString());
            }
            catch (Exception ex)
            {
                // A failed write does not throw. The message is appended only to the returned
                // text, so the caller still gets the full report plus the reason no file was
                // written.
                sb.AppendLine($"write result failed: {ex.Message}");
            }

            return sb.ToString();
        }

        #region entity reading

        /// <summary>
        /// Opens the entity read-only in a short transaction and returns a new Line, not attached
        /// to the database, built from its endpoints. The copy stays usable after the transaction
        /// ends, and the caller owns and disposes it. The cast throws if the id is not a Line.
        /// </summary>
        private static Line GetLine(Database db, ObjectId id)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var l = (Line)tr.GetObject(id, OpenMode.ForRead);
            var copy = new Line(l.StartPoint, l.EndPoint);
            tr.Commit();
            return copy;
        }

        /// <summary>
        /// Same pattern as GetLine: it copies center, normal and radius into a new detached Circle
        /// that the caller disposes.
        /// </summary>
        private static Circle GetCircle(Database db, ObjectId id)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var c = (Circle)tr.GetObject(id, OpenMode.ForRead);
            var copy = new Circle(c.Center, c.Normal, c.Radius);
            tr.Commit();
            return copy;
        }

        #endregion

        #region helpers

        /// <summary>
        /// Adds the statements to a fresh ConstraintPlan in argument order and applies it with a
        /// new engine. aliasMap supplies the ObjectIds behind the alias names the statements use.
        /// Cases fold the report's Applied and Errors lists into Detail.
        /// </summary>
        private static TranslateReport ApplyPlan(Database db, Dictionary<string, ObjectId> aliasMap, params RelationshipStatement[] stmts)
        {
            var plan = new ConstraintPlan();
            foreach (var s in stmts) plan.Statements.Add(s);
            var engine = new ConstraintEngine();
            return engine.Apply(plan, db, aliasMap);
        }

        private static bool Approx(double a, double b)
        {
            return Math.Abs(a - b) < Tol;
        }

        /// <summary>
        /// Builds a diagnostic string from the ACAD_ASSOCNETWORK network, appending "DOF=…;Sol=…;"
        /// for each action in it. It returns "no-network" when the lookup yields ObjectId.Null. Any
        /// other failure, including an action that is not an Assoc2dConstraintGroup, turns the
        /// whole result into "grpErr:" plus the message.
        /// </summary>
        private static string ReportGroup(Database db)
        {
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                var net = AssocNetwork.GetInstanceFromDatabase(db, false, "ACAD_ASSOCNETWORK");
                if (net == ObjectId.Null) return "no-network";
                var n = (AssocNetwork)tr.GetObject(net, OpenMode.ForRead);
                var sb = new StringBuilder();
                foreach (ObjectId aid in n.GetActions)
                {
                    var g = (Assoc2dConstraintGroup)tr.GetObject(aid, OpenMode.ForRead);
                    // Each query has its own try, so a failure reading the DOF still lets the
                    // solution status be reported, and the reverse.
                    try { sb.Append($"DOF={g.GetDOF};"); } catch (Exception dof) { sb.Append($"DOFerr={dof.Message};"); }
                    try { sb.Append($"Sol={g.SolutionStatus(false)};"); } catch (Exception st) { sb.Append($"Solerr={st.Message};"); }
                }
                tr.Commit();
                return sb.ToString();
            }
            catch (Exception ex) { return "grpErr:" + ex.Message; }
        }

        /// <summary>求点到「无限直线（AB 延长线）」的距离（用于 Collinear：允许点落在同一直线上的任意位置）。</summary>
        private static double DistPointToInfiniteLine(Point3d point, Point3d a, Point3d b)
        {
            var d = b - a;
            var v = point - a;
            double len = d.Length;
            // A degenerate segment has no direction, so the distance falls back to the distance
            // from the point to a.
            if (len < 1e-12) return v.Length;
            // The 2D cross product |d×v| is the parallelogram area; dividing it by the base length
            // gives the perpendicular height, and Z is ignored. Example: a=(0,0), b=(100,40),
            // point=(10,200) gives (100·200−40·10)/107.70 ≈ 182.0.
            return Math.Abs(d.X * v.Y - d.Y * v.X) / len;
        }

        /// <summary>
        /// Clamps the projection parameter t to [0,1]. At or beyond either end it returns the
        /// distance to that endpoint; otherwise it returns the distance to the foot point. Example:
        /// a=(0,0), b=(10,0), point=(15,3) gives t=1.5, so the result is |(15,3)−(10,0)| ≈ 5.83.
        /// </summary>
        private static double DistancePointToSegment(Point3d point, Point3d a, Point3d b)
        {
            var d = b - a;
            var v = point - a;
            double len2 = d.Length * d.Length;
            // The 1e-12 threshold is tested against the squared length, so it catches segments
            // shorter than about 1e-6.
            if (len2 < 1e-12) return v.Length;
            double t = v.DotProduct(d) / len2;
            if (t <= 0) return (point - a).Length;
            if (t >= 1) return (point - b).Length;
            var proj = a + t * d;
            return (point - proj).Length;
        }

        /// <summary>
        /// Projects onto the infinite line, with t left unclamped. Example: a=(0,0), b=(10,0),
        /// point=(15,3) gives t=1.5 and the foot (15,0). A degenerate line returns a.
        /// </summary>
        private static Point3d ProjectPointOnLine(Point3d point, Point3d a, Point3d b)
        {
            var d = b - a;
            var v = point - a;
            double len2 = d.Length * d.Length;
            if (len2 < 1e-12) return a;
            double t = v.DotProduct(d) / len2;
            return a + t * d;
        }

        #endregion

        #region individual cases

        /// <summary>
        /// L1 is fixed, so only L2 can move. Parallel or antiparallel directions give a zero cross
        /// product. The starting directions are (100,50) and (80,−20), whose cross Z is
        /// 100·(−20)−50·80 = −6000, so the case passes only if L2 was rotated.
        /// </summary>
        private static DemoResult ParallelCase(Database db)
        {
            var r = new DemoResult { Type = "Parallel" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(0, 0, 0), new Point3d(100, 50, 0));
            var l2 = AddLine(db, new Point3d(0, 200, 0), new Point3d(80, 180, 0));
            map["L1"] = l1;
            map["L2"] = l2;

            var report = ApplyPlan(db, map,
                Fix("L1"),
                Rel(ConstraintType.Parallel, "L2", "L1"));

            using var a = GetLine(db, l1);
            using var b = GetLine(db, l2);
            var d1 = (a.EndPoint - a.StartPoint);
            var d2 = (b.EndPoint - b.StartPoint);
            double cross = d1.CrossProduct(d2).Length;
            r.Measured = $"|d1 x d2|={cross:R}";
            r.Target = "0";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = cross < Tol;
            return r;
        }

        /// <summary>
        /// Perpendicular directions give a zero dot product. The start values (100,0)·(80,−10) =
        /// 8000, and because the vectors are not normalized, the residual scales with both lengths.
        /// </summary>
        private static DemoResult PerpendicularCase(Database db)
        {
            var r = new DemoResult { Type = "Perpendicular" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(0, 0, 0), new Point3d(100, 0, 0));
            var l2 = AddLine(db, new Point3d(0, 100, 0), new Point3d(80, 90, 0));
            map["L1"] = l1;
            map["L2"] = l2;

            var report = ApplyPlan(db, map,
                Fix("L1"),
                Rel(ConstraintType.Perpendicular, "L2", "L1"));

            using var a = GetLine(db, l1);
            using var b = GetLine(db, l2);
            var d1 = (a.EndPoint - a.StartPoint);
            var d2 = (b.EndPoint - b.StartPoint);
            double dot = Math.Abs(d1.DotProduct(d2));
            r.Measured = $"|d1 . d2|={dot:R}";
            r.Target = "0";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = dot < Tol;
            return r;
        }

        /// <summary>
        /// The centers start about 284.25 apart (√(180²+220²)). A pass requires C2's center to land
        /// within Tol of fixed C1's center.
        /// </summary>
        private static DemoResult ConcentricCase(Database db)
        {
            var r = new DemoResult { Type = "Concentric" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var c1 = AddCircle(db, new Point3d(120, 80, 0), 60);
            var c2 = AddCircle(db, new Point3d(300, 300, 0), 30);
            map["C1"] = c1;
            map["C2"] = c2;

            var report = ApplyPlan(db, map,
                Fix("C1"),
                Rel(ConstraintType.Concentric, "C2", "C1"));

            using var a = GetCircle(db, c1);
            using var b = GetCircle(db, c2);
            double dist = (b.Center - a.Center).Length;
            r.Measured = $"centerDist={dist:R}";
            r.Target = "0";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = dist < Tol;
            return r;
        }

        /// <summary>
        /// Both L2 endpoints must lie on the infinite line through L1, while their position along
        /// it stays free. L2's start begins about 182 units off that line.
        /// </summary>
        private static DemoResult CollinearCase(Database db)
        {
            var r = new DemoResult { Type = "Collinear" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(0, 0, 0), new Point3d(100, 40, 0));
            var l2 = AddLine(db, new Point3d(10, 200, 0), new Point3d(90, 220, 0));
            map["L1"] = l1;
            map["L2"] = l2;

            var report = ApplyPlan(db, map,
                Fix("L1"),
                Rel(ConstraintType.Collinear, "L2", "L1"));

            using var a = GetLine(db, l1);
            using var b = GetLine(db, l2);
            double dStart = DistPointToInfiniteLine(b.StartPoint, a.StartPoint, a.EndPoint);
            double dEnd = DistPointToInfiniteLine(b.EndPoint, a.StartPoint, a.EndPoint);
            r.Measured = $"dStart={dStart:R};dEnd={dEnd:R}";
            r.Target = "0;0";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = dStart < Tol && dEnd < Tol;
            return r;
        }

        /// <summary>
        /// Lengths start at 100 and 50. Unlike most cases, Fix precedes a statement that lists the
        /// fixed line first.
        /// </summary>
        private static DemoResult EqualLengthCase(Database db)
        {
            var r = new DemoResult { Type = "EqualLength" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            // L1 固定 100；L2 初始 50（长度不等但可线性平移）
            var l1 = AddLine(db, new Point3d(0, 0, 0), new Point3d(100, 0, 0));
            var l2 = AddLine(db, new Point3d(0, 100, 0), new Point3d(50, 100, 0));
            map["L1"] = l1;
            map["L2"] = l2;

            var report = ApplyPlan(db, map,
                Fix("L1"),
                Rel(ConstraintType.EqualLength, "L1", "L2"));

            using var a = GetLine(db, l1);
            using var b = GetLine(db, l2);
            double len1 = (a.EndPoint - a.StartPoint).Length;
            double len2 = (b.EndPoint - b.StartPoint).Length;
            r.Measured = $"len1={len1:R};len2={len2:R}";
            r.Target = "len1==len2 (equality enforced)";
            r.Detail = $"applied=[{string.Join(",", report.Applied)}] grp=[{ReportGroup(db)}] err=[{string.Join(";", report.Errors)}]";
            // A pass needs equal lengths and the exact string "EqualLength" in report.Applied, so
            // equal lengths alone fail if the engine did not report the constraint.
            r.Pass = Approx(len1, len2) && report.Applied.Contains(ConstraintType.EqualLength.ToString());
            return r;
        }

        /// <summary>
        /// Only C2 is read back; the target 80 is C1's starting radius and relies on C1 being
        /// fixed. C2 starts at 40.
        /// </summary>
        private static DemoResult EqualRadiusCase(Database db)
        {
            var r = new DemoResult { Type = "EqualRadius" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var c1 = AddCircle(db, new Point3d(0, 0, 0), 80);
            var c2 = AddCircle(db, new Point3d(300, 0, 0), 40);
            map["C1"] = c1;
            map["C2"] = c2;

            var report = ApplyPlan(db, map,
                Fix("C1"),
                Rel(ConstraintType.EqualRadius, "C2", "C1"));

            using var b = GetCircle(db, c2);
            double rad = b.Radius;
            r.Measured = $"r2={rad:R}";
            r.Target = "80";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = Approx(rad, 80);
            return r;
        }

        /// <summary>
        /// A single-entity statement with nothing fixed. Only |dy| is checked, starting at 40, so
        /// the line may move or change length.
        /// </summary>
        private static DemoResult HorizontalCase(Database db)
        {
            var r = new DemoResult { Type = "Horizontal" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(0, 30, 0), new Point3d(90, 70, 0));
            map["L"] = l1;

            var report = ApplyPlan(db, map,
                Rel(ConstraintType.Horizontal, "L"));

            using var a = GetLine(db, l1);
            double dy = Math.Abs(a.EndPoint.Y - a.StartPoint.Y);
            r.Measured = $"|dy|={dy:R}";
            r.Target = "0";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = dy < Tol;
            return r;
        }

        /// <summary>
        /// Mirror of HorizontalCase: only |dx| is checked, starting at 60.
        /// </summary>
        private static DemoResult VerticalCase(Database db)
        {
            var r = new DemoResult { Type = "Vertical" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(30, 0, 0), new Point3d(90, 80, 0));
            map["L"] = l1;

            var report = ApplyPlan(db, map,
                Rel(ConstraintType.Vertical, "L"));

            using var a = GetLine(db, l1);
            double dx = Math.Abs(a.EndPoint.X - a.StartPoint.X);
            r.Measured = $"|dx|={dx:R}";
            r.Target = "0";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = dx < Tol;
            return r;
        }

        /// <summary>
        /// L is fixed and also related Collinear to REF, which starts about 480 units away. All
        /// four endpoint coordinates must stay within Tol of (10,20)-(110,20), so the collinear
        /// relation must be met by moving REF while L stays put.
        /// </summary>
        private static DemoResult FixCase(Database db)
        {
            var r = new DemoResult { Type = "Fix" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(10, 20, 0), new Point3d(110, 20, 0));
            // 再添加一条无关直线作为参照
            var dummy = AddLine(db, new Point3d(0, 500, 0), new Point3d(100, 540, 0));
            map["L"] = l1;
            map["REF"] = dummy;

            var report = ApplyPlan(db, map,
                Fix("L"),
                Rel(ConstraintType.Collinear, "L", "REF"));

            using var a = GetLine(db, l1);
            double dStartX = Math.Abs(a.StartPoint.X - 10);
            double dStartY = Math.Abs(a.StartPoint.Y - 20);
            double dEndX = Math.Abs(a.EndPoint.X - 110);
            double dEndY = Math.Abs(a.EndPoint.Y - 20);
            r.Measured = $"dStart=({dStartX:R},{dStartY:R});dEnd=({dEndX:R},{dEndY:R})";
            r.Target = "0;0;0;0";
            r.Detail = "err=[" + string.Join(";", report.Errors) + "]";
            r.Pass = dStartX < Tol && dStartY < Tol && dEndX < Tol && dEndY < Tol;
            return r;
        }

        /// <summary>
        /// Points are addressed through SubentityRole: L2's StartPoint is tied to L1's EndPoint.
        /// The gap starts at |(500,500)−(100,0)| ≈ 640.3.
        /// </summary>
        private static DemoResult CoincidentCase(Database db)
        {
            var r = new DemoResult { Type = "Coincident" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(0, 0, 0), new Point3d(100, 0, 0));
            var l2 = AddLine(db, new Point3d(500, 500, 0), new Point3d(600, 600, 0));
            map["L1"] = l1;
            map["L2"] = l2;

            var report = ApplyPlan(db, map,
                Fix("L1"),
                new RelationshipStatement
                {
                    Type = ConstraintType.PointCoincidence,
                    Tag = "coin",
                    Entities =
                    {
                        new EntityRef { Alias = "L2", Role = SubentityRole.StartPoint },
                        new EntityRef { Alias = "L1", Role = SubentityRole.EndPoint }
                    }
                });

            using var a = GetLine(db, l1);
            using var b = GetLine(db, l2);
            double endMatch = (b.StartPoint - a.EndPoint).Length;
            // Ordinal StartsWith accepts Applied entries that carry a suffix after the type name.
            // The second condition rejects the run if any error contains the marker text built for
            // this constraint.
            bool nativeOk = report.Applied.Exists(x => x.StartsWith(ConstraintType.PointCoincidence.ToString(), StringComparison.Ordinal))
                            && !report.Errors.Exists(e => e.Contains("PointCoincidence 原生 es="));
            r.Measured = $"|L2.start-L1.end|={endMatch:R}";
            r.Target = "0 (solver-driven coincidence via native ARX bridge)";
            r.Detail = $"applied=[{string.Join(",", report.Applied)}] err=[{string.Join(";", report.Errors)}]";
            r.Pass = endMatch < Tol & nativeOk;
            return r;
        }

        /// <summary>
        /// L1 and L2 start as exact mirror images across SYM, the line x=0, and nothing is fixed.
        /// The three-entity statement names the axis explicitly as its third entity.
        /// </summary>
        private static DemoResult SymmetricCase(Database db)
        {
            var r = new DemoResult { Type = "Symmetric" };
            ResetDrawing(db);
            var map = new Dictionary<string, ObjectId>();
            var l1 = AddLine(db, new Point3d(-100, -50, 0), new Point3d(-50, 50, 0));
            var sym = AddLine(db, new Point3d(0, -200, 0), new Point3d(0, 200, 0)); // 对称轴（铅垂线）
            var l2 = AddLine(db, new Point3d(100, -50, 0), new Point3d(50, 50, 0));
            map["L1"] = l1;
            map["SYM"] = sym;
            map["L2"] = l2;

            var report = ApplyPlan(db, map,
                new RelationshipStatement
                {
                    Type = ConstraintType.Symmetric,
                    Tag = "sym",
                    Entities =
                    {
                        new EntityRef { Alias = "L1" },
                        new EntityRef { Alias = "L2" },
                        new EntityRef { Alias = "SYM" }         // 对称轴作为显式「第三实体」
                    }
                });

            using var a = GetLine(db, l1);
            using var b = GetLine(db, l2);
            // The mirror is computed by negating X, so the check measures symmetry about x=0
            // itself, whatever position SYM ends up in.
            var mirrorPt = new Point3d(-a.StartPoint.X, a.StartPoint.Y, 0);
            var mirrorPt2 = new Point3d(-a.EndPoint.X, a.EndPoint.Y, 0);
            double e1 = (b.StartPoint - mirrorPt).Length;
            double e2 = (b.EndPoint - mirrorPt2).Length;
            double e3 = (b.StartPoint - mirrorPt2).Length; // L2 可能整体翻转
            double e4 = (b.EndPoint - mirrorPt).Length;
            // Each pairing is scored by its worse endpoint and the better pairing wins, so a
            // reversed L2 still passes. With L1 unchanged, the mirrors are (100,−50) and (50,50),
            // so e1=e2=0 and err=0.
            double err = Math.Min(Math.Max(e1, e2), Math.Max(e3, e4));
            r.Measured = $"mirrorErr={err:R}";
            r.Target = "0";
            r.Detail = $"applied=[{string.Join(",", report.Applied)}] grp=[{ReportGroup(db)}] err=[{string.Join(";", report.Errors)}]";
            // As in EqualLengthCase, the exact "Symmetric" entry must appear in Applied; geometry
            // alone does not pass.
            r.Pass = err < Tol && report.Applied.Contains(ConstraintType.Symmetric.ToString());
            return r;
        }

        #endregion

        #region IR builders

        /// <summary>
        /// Builds a one-entity Fixed statement tagged "fix-" plus the alias, e.g. Fix("L1") gives
        /// "fix-L1". The Entities collection initializer calls Add on the existing list, so it
        /// relies on RelationshipStatement creating that list.
        /// </summary>
        private static RelationshipStatement Fix(string aliasName)
        {
            return new RelationshipStatement
            {
                Type = ConstraintType.Fixed,
                Tag = "fix-" + aliasName,
                Entities = { new EntityRef { Alias = aliasName } }
            };
        }

        /// <summary>
        /// The tag is the enum name, e.g. "Parallel". With one alias, as in the Horizontal and
        /// Vertical cases, the statement is unary.
        /// </summary>
        private static RelationshipStatement Rel(ConstraintType type, params string[] aliases)
        {
            var s = new RelationshipStatement
            {
                Type = type,
                Tag = type.ToString()
            };
            var list = new List<EntityRef>();
            foreach (var a in aliases)
                list.Add(new EntityRef { Alias = a });
            // Replaces the whole Entities list rather than adding to it, keeping the aliases in
            // exactly the order passed.
            s.Entities = list;
            return s;
        }

        #endregion

        #region per-case result

        /// <summary>
        /// A mutable record per case. Measured, Target and Detail default to empty strings so the
        /// report line always has text; each case sets Type itself.
        /// </summary>
        private sealed class DemoResult
        {
            /// <summary>约束类型名称。</summary>
            public string Type;

            /// <summary>用例是否通过（量化断言）。</summary>
            public bool Pass;

            /// <summary>实测量化值。</summary>
            public string Measured = "";

            /// <summary>预期量化值。</summary>
            public string Target = "";

            /// <summary>附加诊断信息（应用报告摘要）。</summary>
            public string Detail = "";
        }

        #endregion
    }
}
