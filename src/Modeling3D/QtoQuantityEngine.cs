/*
 * Holds the state of one quantity calculation and its result rows. QtoContext loads the stored
 * relations once, indexes them by normalized host handle and derives a 1 mm tolerance in drawing
 * units, while the calculation adds to its miss counters. QtoQuantity carries one computed
 * quantity with its gross, deducted and net values and the reason when it could not be measured.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 上下文：连接关系按 From 建索引（内存）+ 本次图的尺度 + 本次计算的计数。
    /// </summary>
    public sealed class QtoContext
    {
        /// <summary>
        /// Keys are trimmed upper-case handles, and TryGet normalizes the same way, so a lookup
        /// with " a1 " finds relations saved under From "A1".
        /// </summary>
        internal Dictionary<string, List<QtoRelation>> ByFrom { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public double Tolerance { get; set; } = 1;
        public int RelationCount { get; private set; }

        // 本次计算的取不到记录
        public int RefMissing { get; set; }     // reference 取不到
        public int NotSolid { get; set; }       // 被扣减那端没有真实体积
        public int Suppressed { get; set; }     // 抑制不计（项目定的口径）
        public int Undetermined { get; set; }   // 应抑制，但判定未出（差集失败、不猜）
        public int NoRule { get; set; }         // 目录没这条规则

        public static QtoContext Load(Database db, double? tolerance = null)
        {
            var ctx = new QtoContext();
            if (db == null) return ctx;
            var mpu = QuantityLive.MetersPerUnitOfDrawing(db);
            // An explicit tolerance wins; otherwise 0.001 m is converted to drawing units, e.g. 1
            // unit in a millimetre drawing.
            ctx.Tolerance = tolerance ?? Math.Max(1e-9, 0.001 / Math.Max(mpu, 1e-12));
            foreach (var rel in QtoRelationsStore.Load(db))
            {
                var key = (rel.From ?? string.Empty).Trim().ToUpperInvariant();
                if (key.Length == 0) continue;
                if (!ctx.ByFrom.TryGetValue(key, out var list)) ctx.ByFrom[key] = list = new List<QtoRelation>();
                list.Add(rel);
                // RelationCount counts only rows that were indexed.
                ctx.RelationCount++;
            }
            return ctx;
        }

        internal bool TryGet(string handle, out List<QtoRelation> list) =>
            ByFrom.TryGetValue((handle ?? string.Empty).Trim().ToUpperInvariant(), out list);
    }

    /// <summary>QUANTITY_SET 的一行：值 + 单位 + 证据（为什么这么算、扣了谁）。</summary>
    public sealed class QtoQuantity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Measure { get; set; }
        public string Direction { get; set; }
        public double Value { get; set; }
        public double Gross { get; set; }
        public double Deducted { get; set; }
        public bool Measured { get; set; }
        public string Note { get; set; }
        public string Why { get; set; }
        /// <summary>
        /// Value prints with up to three decimals; an unmeasured row adds its Why.
        /// </summary>
        public override string ToString() =>
            $"{Code} {Name} = {Value:0.###} {Unit}"
            + (Measured ? string.Empty : "（算不出：" + Why + "）");
    }
}
