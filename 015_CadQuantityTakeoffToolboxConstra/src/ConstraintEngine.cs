/*
 * Checks each statement of a constraint plan and, only if no check fails, passes the plan to
 * ConstraintTranslator with the drawing Database and an alias-to-ObjectId map. Parse returns the
 * plan unchanged. Validate gathers every error rather than stopping at the first. Apply calls
 * Validate before translating, and all three steps are virtual so subclasses can replace any of
 * them.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.ConstraintEngine.IR;
using CadQuantityTakeoffToolbox.ConstraintEngine.CadBinding;

namespace CadQuantityTakeoffToolbox.ConstraintEngine
{
    /// <summary>
    /// AutoCAD 2D 装配约束引擎。完整流水线：解析 → 语义校验 → 翻译 → 应用到图纸。
    /// </summary>
    public class ConstraintEngine
    {
        public virtual IR.ConstraintPlan Parse(IR.ConstraintPlan plan) => plan;

        public virtual ValidationResult Validate(IR.ConstraintPlan plan)
        {
            var result = new ValidationResult();
            foreach (var s in plan.Statements)
            {
                if (s.Type == IR.ConstraintType.Unknown)
                    result.Errors.Add($"[{s.Tag}] 约束类型 Unknown 未指定");
                // The checks are independent, so an empty Fixed statement gets two errors: this
                // one and the count mismatch "needs 1, actual 0".
                if (s.Entities.Count == 0)
                    result.Errors.Add($"[{s.Tag}] {s.Type} 缺少参与图元");
                int req = RequiredEntityCount(s.Type);
                // A count of 0 means no exact count is enforced. This covers Unknown and any type
                // absent from the switch. Example: Symmetric with 2 entities gives "needs 3,
                // actual 2".
                if (req > 0 && s.Entities.Count != req)
                    result.Errors.Add($"[{s.Tag}] {s.Type} 需要 {req} 个图元,实际 {s.Entities.Count}");
                foreach (var e in s.Entities)
                {
                    // A reference passes if either its handle or its alias is non-empty.
                    if (string.IsNullOrEmpty(e.Handle) && string.IsNullOrEmpty(e.Alias))
                        result.Errors.Add($"[{s.Tag}] {s.Type} 存在无句柄也无别名的图元引用");
                }
            }
            result.Ok = result.Errors.Count == 0;
            return result;
        }

        private static int RequiredEntityCount(IR.ConstraintType t) => t switch
        {
            IR.ConstraintType.Fixed => 1,
            IR.ConstraintType.Horizontal => 1,
            IR.ConstraintType.Vertical => 1,
            IR.ConstraintType.Midpoint => 2,
            IR.ConstraintType.Tangent => 2,
            IR.ConstraintType.Concentric => 2,
            IR.ConstraintType.Parallel => 2,
            IR.ConstraintType.Perpendicular => 2,
            IR.ConstraintType.EqualLength => 2,
            IR.ConstraintType.EqualRadius => 2,
            IR.ConstraintType.Collinear => 2,
            IR.ConstraintType.PointCoincidence => 2,
            IR.ConstraintType.Symmetric => 3,
            _ => 0,
        };

        /// <summary>端到端执行：validate → translate。需传入 CAD Database 和图元别名映射。</summary>
        public virtual TranslateReport Apply(IR.ConstraintPlan plan, Database db,
            IDictionary<string, ObjectId>? aliasMap = null)
        {
            var v = Validate(plan);
            // On failure, Translate is never called and the validation errors are copied into the
            // report.
            if (!v.Ok) return new TranslateReport { Ok = false, Errors = new List<string>(v.Errors) };
            // A null aliasMap is replaced by an empty dictionary, so the translator always
            // receives a map.
            return ConstraintTranslator.Translate(plan, db, aliasMap ?? new Dictionary<string, ObjectId>());
        }
    }
}
