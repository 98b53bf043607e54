/*
 * Computes quantity figures for one drawing entity against a list of catalogue codes, and returns
 * one QtoQuantity per code in the same order as the codes. For each code, Evaluate looks it up in
 * QtoCatalog and checks the entity kind. It then measures a gross metric value through Measure and
 * AreaOf. For net codes it subtracts what Deduct finds through recorded relations, then runs
 * ApplyDerive, and finally multiplies by EffectiveFactor. A QtoContext carries the relation map
 * and the diagnostic counters (NoRule, RefMissing, NotSolid, Suppressed, Undetermined); when a
 * caller passes one context across a batch, those counters add up over every entity and code.
 * Failures while measuring do not propagate: each one becomes Measured false with the exception
 * type and message in Why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 图元算量装配器：把构件、清单库（QtoCatalog）里的尺子配方与几何探针装配起来，
    /// 回答"图上这个东西的量是多少"。每把尺子的配方按编码从清单库里取，不在代码里另写一份。
    ///
    /// 它只返回量，不落账：持久化、加载期反算、刷新与手动覆盖都不在这个文件里。
    /// </summary>
    public static class QtoEvaluator
    {
        /// <summary>
        /// 按编码逐一算量。结果与 <paramref name="codes"/> 一一对应，不合规的编码以
        /// <see cref="QtoQuantity.Measured"/> 为 false 如实留下，并在 Why 里写明原因。
        /// </summary>
        public static List<QtoQuantity> Evaluate(Entity entity, IEnumerable<string> codes)
        {
            // Passing a null context makes Deduct load a fresh QtoContext for every net code on
            // this entity.
            return Evaluate(entity, codes, null);
        }

        /// <summary>
        /// 同上，但带一份 <see cref="QtoContext"/>。扣减要查关系，把图每次读一遍太贵——
        /// 批量调用方可整批读好一份再传进来；不传就现场读一份，只适合单个元素。
        /// </summary>
        public static List<QtoQuantity> Evaluate(Entity entity, IEnumerable<string> codes,
            QtoContext context)
        {
            // A null entity or null code list gives an empty list, never null, so callers can
            // iterate the result without checking it.
            var list = new List<QtoQuantity>();
            if (entity == null || codes == null)
                return list;

            // The catalogue must be loaded for this database before Find and FindRule are used;
            // the unit scale is then worked out once and reused for every code.
            QtoCatalog.EnsureLoaded(entity.Database);
            // Scale turns drawing units into metres: lengths are multiplied by scale, areas by its
            // square and volumes by its cube. For example, scale 0.001 and a volume of 2e9 gives 2
            // m³.
            var scale = QuantityLive.MetersPerUnit(entity.Database, entity);

            foreach (var code in codes)
            {
                var spec = QtoCatalog.Find(code);
                // An unknown code still produces an entry holding the requested text, so the
                // output stays aligned one-to-one with the input codes.
                if (spec == null)
                {
                    list.Add(new QtoQuantity { Code = code, Measured = false, Why = "清单库未收录该编码" });
                    continue;
                }

                var q = new QtoQuantity
                {
                    Code = spec.Code,
                    Name = spec.Name,
                    Unit = spec.Unit,
                    Measure = spec.Measure,
                    Direction = spec.Direction
                };

                // When the kind check fails, nothing is measured and Why names both the required
                // kind and the entity's runtime type name.
                if (!MatchesGeometry(entity, spec))
                {
                    q.Measured = false;
                    q.Why = $"{spec.Code} 要求 {spec.GeometryKind}，实际是 {entity.GetType().Name}";
                    list.Add(q);
                    continue;
                }

                // Any exception from measuring, deducting, deriving or factoring lands in the
                // catch, for example an unknown direction word or derive kernel. Gross and
                // Deducted values already set stay on the entry.
                try
                {
                    var gross = Measure(entity, spec, scale);
                    q.Gross = gross;

                    var net = gross;
                    if (spec.IsNet)
                    {
                        var deducted = Deduct(entity, spec, context, scale, q);
                        q.Deducted = deducted;
                        // The net value is clamped at zero: a gross of 10 with 12 deducted gives a
                        // net of 0, never a negative value.
                        net = Math.Max(0, gross - deducted);
                        if (deducted > 0)
                            q.Note = $"净量 = 毛量 {gross:0.###} − 扣减 {deducted:0.###}";
                        else if (spec.Deduction == null)
                            q.Note = "net：该编码未声明扣减规则，按毛量输出";
                        else
                            q.Note = "net：无匹配的扣减关系（先跑 QTODEDUCT），按毛量输出";
                    }

                    // 积分核：把已得的量转成另一种量纲（见 QtoCatalogItem.Derive）。
                    // 它作用在净量之后、系数之前。
                    var derived = ApplyDerive(entity, spec, net, scale, out var deriveNote);
                    // Notes are joined with a full-width semicolon in a fixed order: the deduction
                    // note first, then the derive note, then the factor note.
                    if (deriveNote != null) q.Note = string.IsNullOrEmpty(q.Note) ? deriveNote : q.Note + "；" + deriveNote;

                    // 系数：一个或多个命名常数按策略并入。
                    var factor = EffectiveFactor(spec, out var factorNote);
                    if (factorNote != null) q.Note = string.IsNullOrEmpty(q.Note) ? factorNote : q.Note + "；" + factorNote;

                    // Trace: a net of 2 m³ with density 7850 gives 15700 kg, which is 15.7 t for a
                    // tonne unit; with factor 1.05 the value becomes 16.485.
                    q.Value = derived * factor;
                    q.Measured = true;
                }
                catch (Exception ex)
                {
                    q.Measured = false;
                    q.Why = ex.GetType().Name + "：" + ex.Message;
                }
                list.Add(q);
            }
            return list;
        }

        /// <summary>按编码的要求核对元素种类。</summary>
        public static bool MatchesGeometry(Entity entity, QtoCatalogItem spec)
        {
            // A null spec or a null GeometryKind counts as "any", and so does any word other than
            // solid or curve; these accept every entity.
            switch ((spec?.GeometryKind ?? "any").ToLowerInvariant())
            {
                case "solid": return entity is Solid3d;
                case "curve": return entity is Curve;
                default: return true;
            }
        }

        /// <summary>
        /// 按尺子测量，结果已按 <paramref name="scale"/> 折算到米制（长度 m、面积 m²、体积 m³）。
        /// </summary>
        private static double Measure(Entity entity, QtoCatalogItem spec, double scale)
        {
            // A null Measure becomes an empty string and falls through to the default branch,
            // which throws.
            switch ((spec.Measure ?? "").ToLowerInvariant())
            {
                case "count":
                    // A count is always 1 per entity and does not depend on scale.
                    return 1.0;

                case "length":
                    // A curve's length is the distance along the curve at its end parameter; Abs
                    // keeps the result non-negative.
                    if (entity is Curve c)
                        return Math.Abs(c.GetDistanceAtParameter(c.EndParam)) * scale;
                    // A solid has no path length, so its largest extent along X, Y or Z stands in
                    // for it.
                    if (entity is Solid3d sl)
                        return LongestSpan(sl) * scale;
                    throw new NotSupportedException("长度只能从曲线/实体量");

                case "volume":
                    if (entity is Solid3d s)
                        return s.MassProperties.Volume * scale * scale * scale;
                    throw new NotSupportedException("体积只能从三维实体量");

                case "surface":
                    if (entity is Solid3d sf)
                        return sf.Area * scale * scale;
                    throw new NotSupportedException("表面积只能从三维实体量");

                case "area":
                    return AreaOf(entity, spec.Direction, scale);
                default:
                    throw new NotSupportedException("未知口径 " + spec.Measure);
            }
        }

        /// <summary>按尺朝向给出一个面积。具体方向按朝向切分实体的面。</summary>
        private static double AreaOf(Entity entity, string direction, double scale)
        {
            if (entity is Solid3d s)
            {
                // With no direction, the area is the XY footprint of the bounding box. For
                // example, a box 6000 by 200 drawing units at scale 0.001 gives 1.2 m².
                if (string.IsNullOrWhiteSpace(direction))
                {
                    var e = s.GeometricExtents;
                    return (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y) * scale * scale;
                }
                if (string.Equals(direction.Trim(), "max", StringComparison.OrdinalIgnoreCase))
                {
                    // 不分朝向，取最大的一片面。
                    double best = 0;
                    foreach (var f in SolidProbe.ReadFaces(s))
                        if (f.Area > best) best = f.Area;
                    return best * scale * scale;
                }
                // The faces are sorted into Top, Bottom, Side, End and Other buckets with Z as the
                // up axis; this is done once and shared by all direction terms.
                var a = SolidProbe.AreaByOrientation(s, Vector3d.ZAxis, null, 1.0);
                double r = 0;
                // Terms joined with '+' are added together, so "top+side" gives Top plus Side.
                // Empty pieces, as in "top+", are skipped. An unknown word throws and leaves the
                // code unmeasured.
                foreach (var p in direction.Split('+'))
                    switch (p.Trim().ToLowerInvariant())
                    {
                        case "":          break;
                        case "up":
                        case "top":       r += a.Top;    break;
                        case "down":
                        case "bottom":    r += a.Bottom; break;
                        case "side":      r += a.Side;   break;
                        case "end":       r += a.End;    break;
                        case "incline":   r += a.Other;  break;
                        default: throw new NotSupportedException("未知方向 " + p);
                    }
                return r * scale * scale;
            }
            // Regions and closed curves give their planar area; Abs guards against a negative
            // value that follows from loop winding.
            if (entity is Region rg)
                return rg.Area * scale * scale;
            if (entity is Curve cv && cv.Closed)
                return Math.Abs(cv.Area) * scale * scale;
            throw new NotSupportedException("面积只能从实体/面域/闭合曲线量");
        }

        /// <summary>
        /// 实体沿 X、Y、Z 三轴跨度中的最大者——构件的"题长"。
        /// </summary>
        private static double LongestSpan(Solid3d solid)
        {
            // The faces are read once and reused for all three axis spans.
            var faces = SolidProbe.ReadFaces(solid);
            return Math.Max(SolidProbe.SpanAlong(faces, Vector3d.XAxis),
                Math.Max(SolidProbe.SpanAlong(faces, Vector3d.YAxis),
                         SolidProbe.SpanAlong(faces, Vector3d.ZAxis)));
        }

        // ----------------------------------------------- 扣减 -----------------------------------------------

        /// <summary>
        /// 算被这个构件<b>扣掉的量</b>（已折算到清单口径）。来源是 QTODEDUCT 落账的关系；
        /// 关系可带一份<b>作用域</b>（scope）——空表示适用于所有量，非空则只扣给清单组落在
        /// 作用域内的编码。
        ///
        /// 体积量只认 <c>pierce</c> 关系且规则声明体积求交（<see cref="SolidIntersect.Volume"/>）；
        /// 面积量在 <c>pierce</c> 且规则为 <c>maxFace</c> 时取洞口最大面，否则取共面贴合面片
        /// （<see cref="SolidContact.Between"/>）按编码方向过滤后的面积之和。
        /// 低于规则最小面积的不扣；读不出来的按无法确定（<c>Undetermined</c>）计数、不扣。
        /// </summary>
        private static double Deduct(Entity host, QtoCatalogItem spec, QtoContext context,
            double scale, QtoQuantity quantity)
        {
            // With no deduction rule, or a host that is not a solid, the deduction is 0; Evaluate
            // then writes a note explaining why the gross value was kept.
            if (string.IsNullOrWhiteSpace(spec.Deduction)) return 0;
            if (host.Database == null || !(host is Solid3d hostSolid)) return 0;
            context = context ?? QtoContext.Load(host.Database);

            // Relations are looked up by the host handle's string form; a host with no relations
            // deducts nothing.
            if (!context.TryGet(host.Handle.ToString(), out var relations) || relations.Count == 0) return 0;

            var db = host.Database;
            double result = 0;
            try
            {
                // One transaction covers opening all source solids; it is committed after the loop
                // finishes.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var r in relations)
                    {
                        // 界外的关系不占数，也不算"没匹到规则"。
                        if (!ScopeMatches(spec, r)) continue;

                        // A rule named on the relation overrides the code's own Deduction rule. A
                        // rule name the catalogue cannot find counts as NoRule and deducts
                        // nothing.
                        var rule = QtoCatalog.FindRule(string.IsNullOrWhiteSpace(r.Rule) ? spec.Deduction : r.Rule);
                        if (rule == null)
                        { context.NoRule++; continue; }

                        // 扣的一方按句柄活取；已删或解析不到就计数、跳过、不扣。
                        ObjectId srcId;
                        try
                        {
                            // r.To is read as hexadecimal handle text. Text that cannot be parsed
                            // throws inside Convert and is counted as RefMissing, like an erased
                            // or unknown handle.
                            if (!db.TryGetObjectId(new Handle(Convert.ToInt64(r.To, 16)), out srcId)
                                || srcId.IsNull || srcId.IsErased)
                            { context.RefMissing++; continue; }
                        }
                        catch { context.RefMissing++; continue; }
                        Solid3d src;
                        try
                        {
                            src = tr.GetObject(srcId, OpenMode.ForRead, false) as Solid3d;
                        }
                        catch { context.RefMissing++; continue; }
                        // An object that exists but is not a Solid3d is counted as NotSolid and
                        // skipped.
                        if (src == null) { context.NotSolid++; continue; }

                        // ---- 取量：哪一块被扣掉 ----
                        var isPierce = string.Equals(r.Measure, "pierce", StringComparison.OrdinalIgnoreCase);
                        var volumeLevel = string.Equals(spec.Measure, "volume", StringComparison.OrdinalIgnoreCase);
                        // Volume codes deduct only when the relation measure is pierce and the
                        // rule's volume mode is intersect; every other case is counted as
                        // Undetermined.
                        var pierce = isPierce
                                     && string.Equals(rule.Volume, "intersect", StringComparison.OrdinalIgnoreCase);

                        if (volumeLevel && !pierce)
                        {
                            // 体积量只有体积求交能告诉"构件留下多少"。
                            context.Undetermined++;
                            continue;
                        }

                        double taken;
                        if (volumeLevel)
                        {
                            // 洞口最大面低于规则最小面积的不扣。
                            {
                                // The opening's largest face is compared in m² against
                                // rule.MinArea. Below that threshold the whole volume deduction is
                                // suppressed.
                                var largestFaceArea = SolidIntersect.MaxFaceArea(src) * scale * scale;
                                if (largestFaceArea < rule.MinArea)
                                { context.Suppressed++; continue; }
                            }
                            // The intersection comes back in drawing units cubed and is scaled to
                            // m³; a failed intersection is counted as Undetermined and subtracts
                            // nothing.
                            taken = SolidIntersect.Volume(hostSolid, src, out var volumeOk);
                            if (!volumeOk) { context.Undetermined++; continue; }
                            taken *= scale * scale * scale;
                        }
                        else
                        {
                            // For area codes, a pierce relation whose rule measure is maxFace
                            // takes the opening's largest face instead of the contact patches.
                            if (isPierce && string.Equals(rule.Measure, "maxFace", StringComparison.OrdinalIgnoreCase))
                            {
                                // 最大面口径：取洞口的最大面。
                                taken = SolidIntersect.MaxFaceArea(src) * scale * scale;
                                if (taken < rule.MinArea)
                                { context.Suppressed++; continue; }
                            }
                            else
                            {
                                // 面量：共面贴合面片按方向过滤后之和。
                                var contact = SolidContact.Between(hostSolid, src, context.Tolerance);
                                // Skipped patches mark the relation as Undetermined once, but the
                                // patches that were read still count toward the deduction.
                                if (contact.Skipped > 0) context.Undetermined++;
                                // The filter uses the direction copied from the spec onto the
                                // quantity, so the deducted faces match the side being measured.
                                taken = FilterByDirection(hostSolid, contact, quantity.Direction, scale);
                                if (taken < rule.MinArea)
                                { context.Suppressed++; continue; }
                            }
                        }

                        result += taken;
                    }
                    tr.Commit();
                }
            }
            catch { context.Undetermined++; }

            // An exception anywhere in the loop is counted as Undetermined, and the sum gathered
            // before it is still returned.
            return result;
        }

        /// <summary>
        /// 把贴合面片按朝向过滤求和。方向词：up/down/side（面片顶点平均高度与宿主包围盒
        /// 顶/底比较），max 不滤；多词 <c>up+down+side</c> 取并集。空方向 → 不滤（全量）。
        /// 宿主包围盒读不到时也不滤。
        /// </summary>
        private static double FilterByDirection(Solid3d host, ContactAreaResult contact,
            string direction, double scale)
        {
            // An empty direction, "max" or no patches at all means no filtering: the whole contact
            // area is deducted.
            if (string.IsNullOrWhiteSpace(direction)
                || string.Equals(direction.Trim(), "max", StringComparison.OrdinalIgnoreCase)
                || contact.Patches.Count == 0)
                return contact.Area * scale * scale;

            var terms = direction.Split('+').Select(p => p.Trim().ToLowerInvariant())
                .Where(p => p.Length > 0).ToList();
            // A direction made only of separators, such as "+", gives no terms and is treated as
            // unfiltered.
            if (terms.Count == 0) return contact.Area * scale * scale;

            Extents3d e;
            // If the host's extents cannot be read, the whole contact area is used.
            try { e = host.GeometricExtents; }
            catch { return contact.Area * scale * scale; }

            // 容差相对盒高——判"顶面/底面"时容纳浮点漂移。
            double tol = Math.Max(1e-6, (e.MaxPoint.Z - e.MinPoint.Z) * 1e-6);
            double total = 0;
            foreach (var p in contact.Patches)
            {
                if (p.Loop == null || p.Loop.Length == 0) continue;
                // A patch's height is the plain average Z of its loop vertices.
                double zavg = 0;
                foreach (var v in p.Loop)
                    zavg += v.Z;
                zavg /= p.Loop.Length;
                // With a host box 3000 units tall the tolerance is 0.003; a flat box still gets
                // the 1e-6 floor.
                bool isBottom = zavg <= e.MinPoint.Z + tol;    // 片面贴在盒底
                bool isTop    = zavg >= e.MaxPoint.Z - tol;    // 片面贴在盒顶
                bool match = false;
                foreach (var t in terms)
                {
                    // up and top pick top patches, down and bottom pick bottom ones, and side
                    // picks patches that are neither. Unknown words never match here rather than
                    // throwing, and a patch is added at most once even when several terms fit.
                    if (t == "up" || t == "top" ? isTop
                        : t == "down" || t == "bottom" ? isBottom
                        : t == "side" ? !(isTop || isBottom)
                        : false)
                    { match = true; break; }
                }
                if (match) total += p.Area;
            }
            return total * scale * scale;
        }

        /// <summary>关系带了作用域时，只有清单组落在作用域内的编码才算数。</summary>
        private static bool ScopeMatches(QtoCatalogItem spec, QtoRelation relation)
        {
            // A relation with no scope applies to every code.
            if (relation.Scope == null || relation.Scope.Count == 0) return true;   // 不分类型
            // A code with no group passes any scope.
            if (string.IsNullOrWhiteSpace(spec.Group)) return true;    // 编码没有清单组，没东西可比
            return relation.Scope.Any(s => string.Equals(s, spec.Group, StringComparison.OrdinalIgnoreCase));
        }

        // ----------------------------------------------- 积分核 / 系数 -----------------------------------------------

        /// <summary>
        /// 积分核：把已得的量转成另一种量纲（<see cref="QtoCatalogItem.Derive"/>）。
        /// <list type="bullet">
        /// <item><c>density</c>：量为体积(m³)，乘密度得 kg；清单单位为吨则 ÷1000。</item>
        /// <item><c>unitWeight</c>：量为长度(m)，乘每米重量得 kg；清单单位为吨则 ÷1000。</item>
        /// <item><c>thickness</c>：量为面积(m²)，乘厚度得体积。</item>
        /// </list>
        /// </summary>
        private static double ApplyDerive(Entity entity, QtoCatalogItem spec, double net,
            double scale, out string note)
        {
            note = null;
            // A blank Derive means identity, which returns the net value unchanged and writes no
            // note.
            var derive = string.IsNullOrWhiteSpace(spec.Derive)
                ? "identity" : spec.Derive.Trim().ToLowerInvariant();
            if (derive == "identity") return net;

            // The parameter is read only for non-identity kernels; an unknown kernel name still
            // reads it before the switch throws.
            var k = DeriveParameter(entity, spec, scale);
            switch (derive)
            {
                case "density":     // 量为 体积(m³)，算出 kg
                    // Example: 2 m³ with density 7850 gives 15700 kg before the tonne check.
                    return FromKilogram(net * k, spec.Unit, spec, k, out note);
                case "unitweight":
                    return FromKilogram(net * k, spec.Unit, spec, k, out note);
                case "thickness":
                    // 量为 面积(m²)，算出 体积：面积 × 厚度。
                    return net * k;
                default:
                    throw new NotSupportedException("未知积分核 " + derive);
            }
        }

        /// <summary>质量(kg)量纲按清单单位定稿：清单要吨就 ÷1000（kg→t），要 kg 原样。</summary>
        private static double FromKilogram(double kilograms, string unit,
            QtoCatalogItem spec, double parameter, out string note)
        {
            note = null;
            // Only a unit that normalizes to "t" divides by 1000; any other unit keeps the
            // kilogram figure.
            if (QuantityTag.NormalizeUnit(unit) == "t")
            {
                note = $"{spec.Derive} {parameter:0.###} → {kilograms / 1000.0:0.####} t";
                return kilograms / 1000.0;
            }
            note = $"{spec.Derive} {parameter:0.###} → {kilograms:0.###} kg";
            return kilograms;
        }

        /// <summary>
        /// 计算换算参数。密度等取清单常数；单位重量优先从构件自身记录按 DeriveParam 键取直径 d，
        /// 取到正值时返回 0.00617·d²，否则退回清单常数。
        /// </summary>
        private static double DeriveParameter(Entity entity, QtoCatalogItem spec, double scale)
        {
            var derive = (spec.Derive ?? string.Empty).Trim().ToLowerInvariant();
            if (derive == "density")
                return spec.DeriveValue;

            if (derive == "unitweight")
            {
                var fromPayload = PayloadNumber(entity, spec.DeriveParam);
                // d is the payload value when one is found, otherwise 0. A blank key or
                // a non-positive d returns DeriveValue as it is; otherwise d=12 gives 0.00617·144
                // ≈ 0.8885 per metre.
                var d = fromPayload ?? 0;
                if (string.IsNullOrWhiteSpace(spec.DeriveParam) || d <= 0)
                    return spec.DeriveValue;
                // 钢筋每米重量 = 0.00617·d²，由调用点 × 长度得总重。
                return 0.00617 * d * d;
            }

            return spec.DeriveValue;
        }

        /// <summary>从构件自身记录按键取数值（按应用顺序找；按 InvariantCulture 解析）。</summary>
        private static double? PayloadNumber(Entity entity, string key)
        {
            if (entity == null || string.IsNullOrWhiteSpace(key)) return null;
            // Apps are tried in CadData.PayloadApps order, and the first numeric value found under
            // the key wins. Missing records, bad JSON or non-numeric values move on to the next
            // app.
            foreach (var app in CadData.PayloadApps)
            {
                if (!Model3DXData.TryRead(entity, app, out var record)) continue;
                if (string.IsNullOrWhiteSpace(record.Payload)) continue;
                try
                {
                    var node = JsonNode.Parse(record.Payload) as JsonObject;
                    // Both JSON numbers and numeric strings such as "12" parse, because the node's
                    // text is what gets parsed.
                    var v = node?[key];
                    if (v == null) continue;
                    // 按 Invariant 解析，避免当前文化把小数点读错。
                    if (double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out var d))
                        return d;
                }
                catch { /* 记录不可解析：按无读数处理 */ }
            }
            return null;
        }

        /// <summary>
        /// 有效系数。<c>factors</c> 数组非空时按 <c>factorPolicy</c>（max / sum / 默认 multiply）
        /// 求有效系数并写注释；否则用标量 <c>factor</c>，标量不为正才是 1。
        /// </summary>
        private static double EffectiveFactor(QtoCatalogItem spec, out string note)
        {
            note = null;
            // Without a factor list, the scalar factor is used: 1.2 stays 1.2, and 0 or a negative
            // value becomes 1.
            if (spec.Factors == null || spec.Factors.Count == 0)
                return spec.Factor <= 0 ? 1.0 : spec.Factor;
            var policy = string.IsNullOrWhiteSpace(spec.FactorPolicy)
                ? "multiply" : spec.FactorPolicy.Trim().ToLowerInvariant();
            double v;
            switch (policy)
            {
                // With factors 1.05 and 1.1, max gives 1.1, sum gives 2.15 and multiply gives
                // 1.155. The empty-list case returns earlier, so Max never sees an empty sequence.
                case "max": v = spec.Factors.Max(t => t.Value); break;
                case "sum": v = spec.Factors.Sum(t => t.Value); break;
                default:                    // multiply（未知策略也按连乘）
                    v = 1.0;
                    foreach (var t in spec.Factors) v *= t.Value;
                    // Only the multiply path lists every factor in its note; max and sum note just
                    // the policy name and the result.
                    note = "系数 " + string.Join(" × ", spec.Factors.Select(t => t.Value.ToString("0.####")))
                           + " = " + v.ToString("0.####");
                    return v;
            }
            note = $"系数策略 {policy} → {v:0.####}";
            return v;
        }
    }
}
