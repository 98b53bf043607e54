/*
 * Derives the physical dimension of quantity-takeoff formulas as a mass/length/time exponent
 * vector, and for Compute also their numeric value. Tokenize splits an expression on operators and
 * whitespace, then a recursive descent (ParseAddSub → ParseMulDiv → ParseExponent) resolves each
 * operand against the type-name and unit tables and combines vectors: addends must match,
 * multiplication and division add or subtract exponents, and integer powers scale them. Analyze
 * wraps the outcome in a ParseResult, while Compute reuses the same parse, then strips units so
 * DataTable.Compute can evaluate the numbers. Errors travel through the shared static lastError,
 * which each entry point clears before parsing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels
{
    /// <summary>
    /// 量纲推导计算器 —— 根据四则运算规则推导最终量纲
    /// 基本规律：加减法要求量纲相同，结果量纲不变；乘除法量纲指数相加/相减
    /// </summary>
    public static class DimensionalCalculator
    {
        /// <summary>
        /// Cleared by Compute and Analyze and set by ParseAddSub and ParseExponent when they reject
        /// input; being static, it is shared by every caller.
        /// </summary>
        private static String lastError;

        /// <summary>
        /// This order fixes the factor order in FormatUnit output (mass, length, time), so (1,2,0)
        /// becomes "kgm2", never "m2kg".
        /// </summary>
        private static readonly string[] UnitNames = { "kg", "m", "s" };

        /// <summary>
        /// Keys match case-insensitively. Prefixed units carry their base unit's dimension with no
        /// scale factor, so "mm" and "km" both give (0,1,0) and "t" equals "kg"; the two non-Latin
        /// keys map to area. Plain "m2" and "m3" are absent and are resolved by
        /// TryParseBasePowered.
        /// </summary>
        private static readonly Dictionary<String, DimVector> UnitDimensions = new Dictionary<String, DimVector>(StringComparer.OrdinalIgnoreCase)
        {
            ["kg"] = new DimVector(1, 0, 0), ["m"] = new DimVector(0, 1, 0), ["s"] = new DimVector(0, 0, 1),
            ["mm"] = new DimVector(0, 1, 0), ["cm"] = new DimVector(0, 1, 0), ["dm"] = new DimVector(0, 1, 0), ["km"] = new DimVector(0, 1, 0),
            ["mm2"] = new DimVector(0, 2, 0), ["cm2"] = new DimVector(0, 2, 0), ["dm2"] = new DimVector(0, 2, 0), ["km2"] = new DimVector(0, 2, 0), ["公顷"] = new DimVector(0, 2, 0), ["亩"] = new DimVector(0, 2, 0),
            ["mm3"] = new DimVector(0, 3, 0), ["cm3"] = new DimVector(0, 3, 0), ["dm3"] = new DimVector(0, 3, 0), ["km3"] = new DimVector(0, 3, 0),
            ["t"] = new DimVector(1, 0, 0)
        };

        /// <summary>
        /// Count and Number are both dimensionless, so after parsing they can't be told apart from
        /// each other or from a plain number.
        /// </summary>
        private static readonly Dictionary<String, DimVector> TypeDimensions = new Dictionary<String, DimVector>(StringComparer.OrdinalIgnoreCase)
        {
            ["Count"] = new DimVector(0, 0, 0), ["Length"] = new DimVector(0, 1, 0),
            ["Area"] = new DimVector(0, 2, 0), ["Volume"] = new DimVector(0, 3, 0), ["Number"] = new DimVector(0, 0, 0)
        };

        /// <summary>
        /// 将量纲格式化为人类可读的单位字符串
        /// (0,2,0) → "m2"  (1,-1,0) → "kg/m"  (0,1,0) → "m"  (0,0,0) → ""
        /// </summary>
        public static String FormatUnit(DimVector vector)
        {
            // Positive exponents build the numerator and negative ones the denominator: (1,-1,-2)
            // gives "kg" on top and "m", "s2" below, so "kg/(ms2)".
            var positive = new List<String>();
            var negative = new List<String>();
            
            foreach (String unit in UnitNames)
            {
                int power = unit switch { "kg" => vector.Mass, "m" => vector.Length, "s" => vector.Time, _ => 0 };
                if (power > 0)
                    positive.Add(power == 1 ? unit : $"{unit}{power}");
                else if (power < 0)
                    negative.Add(power == -1 ? unit : $"{unit}{-power}");
            }
            
            // With no positive exponent the numerator is "1", so (0,-1,0) gives "1/m", while the
            // all-zero vector returns the empty string.
            String numerator = positive.Count > 0 ? String.Concat(positive) : "1";
            if (negative.Count == 0)
                return numerator == "1" ? "" : numerator;
            // Parentheses appear only with more than one denominator factor: "kg/m" stays bare,
            // "kg/(ms2)" is grouped.
            String denominator = negative.Count > 1 ? $"({String.Concat(negative)})" : String.Concat(negative);
            return numerator + "/" + denominator;
        }

        /// <summary>
        /// 美化单位字符串用于截面公式显示 (m2 → m²)
        /// </summary>
        public static String FormatForDisplay(DimVector vector)
        {
            if (vector.IsZero)
                return "";
            String unit = FormatUnit(vector);
            if (String.IsNullOrEmpty(unit) || unit == "1")
                return "";
            // 美化
            unit = unit.Replace("^2", "²").Replace("^3", "³").Replace("m2", "m²").Replace("m3", "m³");
            return unit;
        }

        /// <summary>
        /// 数值公式计算 —— 使用 DataTable.Compute 计算
        /// 先移除单位部分，保留纯数值部分传给 Compute
        /// </summary>
        public static (Double value, String unitStr)? Compute(String expression)
        {
            if (String.IsNullOrEmpty(expression)) return null;
            lastError = null;
            // The dimension pass must consume every token; mismatched addends, an unknown unit or
            // trailing tokens return null before any arithmetic, leaving the reason in lastError.
            var tokens = Tokenize(expression);
            if (tokens.Count == 0) return null;
            var (vec, pos) = ParseAddSub(tokens, 0);
            if (!vec.HasValue || pos < tokens.Count) return null;

            String unitStr = FormatUnit(vec.Value);

            // 移除单位 token，只保留数值让 DataTable.Compute 计算
            String numericExpr = "";
            // pendingPow marks that the previous token was "^", negPow that a "-" followed it, and
            // unitBase whether the last operand had text after its digits, which decides if a
            // following power touches the number.
            bool pendingPow = false, negPow = false, unitBase = false;
            foreach (String token in tokens)
            {
                // Int32.Parse can't fail here because the dimension pass already accepted this
                // token through ReadExponent. For a bare number or a closing parenthesis,
                // RaisePower expands the trailing operand: "3^-2" becomes "(1.0/((3)*(3)))".
                if (pendingPow)
                {
                    if (token == "-") { negPow = true; continue; }
                    // After a unit, as in "2m^2", the power raises the unit only, like "2m2".
                    if (!unitBase) numericExpr = RaisePower(numericExpr, negPow ? -Int32.Parse(token) : Int32.Parse(token));
                    pendingPow = negPow = false;
                    continue;
                }
                if (token == "^") { pendingPow = true; continue; }
                // Operators and parentheses copy through and reset unitBase, so a power after ")"
                // raises the whole group.
                if (token == "+" || token == "-" || token == "*" || token == "/" || token == "(" || token == ")" || token == "^")
                { numericExpr += token; unitBase = false; continue; }
                // An operand keeps only its leading digits and dots, and a token with none, such
                // as "m2" or "Length", stands for 1. Example: "2m*3m" → "2*3", value 6, unitStr
                // "m2".
                int i = 0;
                while (i < token.Length && (Char.IsDigit(token[i]) || token[i] == '.')) i++;
                unitBase = i < token.Length;
                numericExpr += i > 0 ? token[..i] : "1";
            }

            try
            {
                // Any exception raised while evaluating the unit-free string is stored in
                // lastError and becomes null.
                double value = Convert.ToDouble(new DataTable().Compute(numericExpr, null));
                return (value, unitStr);
            }
            catch (Exception ex)
            {
                lastError = "数值计算失败: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Finds where the last operand starts (the matching "(" if expr ends in ")", else the
        /// start of its trailing digits and dots) and replaces it with a repeated product: "(2+3)"
        /// with power 2 gives "(((2+3))*((2+3)))". Negative powers divide 1.0 by the product; power
        /// 0 yields "(1)".
        /// </summary>
        private static String RaisePower(String expr, int power)
        {
            int start = expr.Length;
            if (expr.EndsWith(")"))
            {
                int depth = 0;
                // depth counts unmatched ")" while scanning left, so the loop stops at the "("
                // opening the final group, even when nested.
                do { start--; depth += expr[start] == ')' ? 1 : expr[start] == '(' ? -1 : 0; } while (depth > 0);
            }
            else
                while (start > 0 && (Char.IsDigit(expr[start - 1]) || expr[start - 1] == '.')) start--;
            String product = power == 0 ? "1" : String.Join("*", Enumerable.Repeat("(" + expr[start..] + ")", Math.Abs(power)));
            return expr[..start] + (power < 0 ? "(1.0/(" + product + "))" : "(" + product + ")");
        }

        /// <summary>
        /// 根据工料量类型返回量纲向量
        /// </summary>
        public static DimVector FromType(string quantityType)
        {
            // Empty input and unknown names both fall back to the zero vector, the same as Count.
            if (String.IsNullOrEmpty(quantityType))
                return new DimVector(0, 0, 0);
            // 支持 "Length.Formula" 等带后缀的形式，也支持直接类型
            String key = quantityType.Replace(".Formula", "");
            if (TypeDimensions.TryGetValue(key, out DimVector v))
                return v;
            return new DimVector(0, 0, 0);
        }

        /// <summary>
        /// 解析类型表达式 "Length * Length" → 量纲向量
        /// 只支持简单的类型名称，不支持数值运算
        /// </summary>
        public static DimVector ParseTypeExpression(String typeExpr)
        {
            // Only "*" is split on, and each known part adds its exponents: "Length * Area" →
            // (0,3,0). Unknown parts, including any containing "/", are skipped silently.
            if (String.IsNullOrEmpty(typeExpr)) return new DimVector(0, 0, 0);
            DimVector result = new DimVector(0, 0, 0);
            foreach (String part in typeExpr.Split('*'))
            {
                String trimmed = part.Trim();
                if (TypeDimensions.TryGetValue(trimmed, out DimVector v))
                    result = result + v;
            }
            return result;
        }

        /// <summary>
        /// 判断两个量纲是否可加减（量纲必须完全一致）
        /// </summary>
        public static bool AreCompatible(DimVector a, DimVector b)
        {
            return a == b;
        }

        /// <summary>
        /// 解析公式量纲表达式 "Length*Area" → 返回量纲结果和描述
        /// </summary>
        public static ParseResult Analyze(String expression)
        {
            try
            {
                lastError = null;
                // A null expression makes Tokenize throw, which the catch below turns into an
                // error result.
                var tokens = Tokenize(expression);
                if (tokens.Count == 0)
                    return new ParseResult { Error = lastError = "= 表达式为空" };

                int pos = 0;
                var (dim, nextPos) = ParseAddSub(tokens, pos);
                if (!dim.HasValue)
                    return new ParseResult { Error = lastError ??= "= 表达式解析失败" };
                if (nextPos < tokens.Count)
                    return new ParseResult { Error = lastError = "= 表达式含无法识别的部分: " + String.Join("", tokens.Skip(nextPos)) };
                return new ParseResult { Dimension = dim.Value, FormattedUnit = FormatUnit(dim.Value) };
            }
            catch (Exception ex)
            {
                lastError = "= " + ex.Message;
                return new ParseResult { Error = lastError };
            }
        }

        /// <summary>
        /// Operators become single-character tokens, spaces and tabs only end the current token,
        /// and all other characters accumulate: "(Length+2m)^2" yields "(", "Length", "+", "2m",
        /// ")", "^", "2".
        /// </summary>
        private static List<String> Tokenize(String input)
        {
            var tokens = new List<String>();
            String current = "";
            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                if (ch == '+' || ch == '-' || ch == '*' || ch == '/' || ch == '(' || ch == ')' || ch == '^')
                {
                    if (current.Length > 0) { tokens.Add(current); current = ""; }
                    tokens.Add(ch.ToString());
                }
                else if (ch == ' ' || ch == '\t')
                {
                    if (current.Length > 0) { tokens.Add(current); current = ""; }
                }
                else
                    current += ch;
            }
            if (current.Length > 0) tokens.Add(current);
            return tokens;
        }

        /// <summary>
        /// Lowest precedence: each "+" or "-" operand must equal the left operand's vector, and the
        /// result keeps that vector.
        /// </summary>
        private static (DimVector? dim, int pos) ParseAddSub(List<String> tokens, int pos)
        {
            var (dim, nextPos) = ParseMulDiv(tokens, pos);
            if (!dim.HasValue || nextPos >= tokens.Count) return (dim, nextPos);

            while (nextPos < tokens.Count && (tokens[nextPos] == "+" || tokens[nextPos] == "-"))
            {
                var (right, afterRight) = ParseMulDiv(tokens, nextPos + 1);
                if (!right.HasValue) return (null, nextPos);
                if (dim.Value != right.Value)
                {
                    lastError = "= 量纲不一致 (加减操作维度不匹配)";
                    return (null, nextPos);
                }
                nextPos = afterRight;
            }
            return (dim, nextPos);
        }

        /// <summary>
        /// "*" adds vectors and "/" subtracts them, left to right: "Area/Length*Length" gives
        /// (0,2,0)-(0,1,0)+(0,1,0) = (0,2,0).
        /// </summary>
        private static (DimVector? dim, int pos) ParseMulDiv(List<String> tokens, int pos)
        {
            var (dim, nextPos) = ParseExponent(tokens, pos);
            if (!dim.HasValue || nextPos >= tokens.Count) return (dim, nextPos);

            while (nextPos < tokens.Count && (tokens[nextPos] == "*" || tokens[nextPos] == "/"))
            {
                string op = tokens[nextPos];
                var (right, afterRight) = ParseExponent(tokens, nextPos + 1);
                if (!right.HasValue) return (null, nextPos);
                dim = op == "*" ? dim.Value + right.Value : dim.Value - right.Value;
                nextPos = afterRight;
            }
            return (dim, nextPos);
        }

        private static (DimVector? dim, int pos) ParseExponent(List<String> tokens, int pos)
        {
            if (pos >= tokens.Count) return (null, pos);

            string token = tokens[pos];

            // A unary minus changes only the sign, so it is skipped for dimension purposes.
            if (token == "-")
                return ParseExponent(tokens, pos + 1);

            if (token == "(")
            {
                var (val, afterParen) = ParseAddSub(tokens, pos + 1);
                if (!val.HasValue) return (null, afterParen);
                if (afterParen >= tokens.Count || tokens[afterParen] != ")") return (null, afterParen);
                // A power after a group scales every exponent: "(Length*Area)^2" → (0,6,0).
                if (afterParen + 1 < tokens.Count && tokens[afterParen + 1] == "^")
                {
                    var (expOk, exp, afterExp) = ReadExponent(tokens, afterParen + 2);
                    if (!expOk)
                        return (null, afterParen + 1);
                    return (new DimVector(val.Value.Mass * exp, val.Value.Length * exp, val.Value.Time * exp), afterExp);
                }
                return (val, afterParen + 1);
            }

            // 处理 "ident^N" 或 "number^N" — 指数运算提升维度
            if (pos + 1 < tokens.Count && tokens[pos + 1] == "^")
            {
                // The base is parsed alone from a one-token list, so only a single number, unit or
                // type name can be raised; a bad exponent is reported before the base is checked.
                var (baseDim, _) = ParseExponent(new List<String> { token }, 0);
                var (expOk, exp, afterExp) = ReadExponent(tokens, pos + 2);
                if (!expOk)
                    return (null, pos + 1);
                if (!baseDim.HasValue) return (null, pos);
                return (new DimVector(baseDim.Value.Mass * exp, baseDim.Value.Length * exp, baseDim.Value.Time * exp), afterExp);
            }

            // "2.5kg" gives unitPart "kg", while "Length" keeps the whole token.
            int i = 0;
            while (i < token.Length && (Char.IsDigit(token[i]) || token[i] == '.')) i++;
            var unitPart = i > 0 ? token[i..] : token;

            if (!String.IsNullOrEmpty(unitPart))
            {
                // 优先匹配工料量类型字典 (Length/Area/Volume...)，再匹配单位字典 (m/kg/s/mm/m2...)
                if (TypeDimensions.TryGetValue(unitPart, out DimVector tv))
                    return (tv, pos + 1);
                if (UnitDimensions.TryGetValue(unitPart, out DimVector uv))
                    return (uv, pos + 1);
                // 复合幂 (m2, m3): 从后向前剥离数字
                var (ab, ok) = TryParseBasePowered(unitPart);
                if (ok)
                    return (ab, pos + 1);
            }

            // A token of only digits and dots leaves unitPart empty and lands here, so "3.5" is
            // dimensionless.
            if (Double.TryParse(token, out _))
                return (new DimVector(0, 0, 0), pos + 1);

            // 纯单位名也作为 token（如 m, kg, m2）
            if (TypeDimensions.TryGetValue(token, out DimVector tokenTV))
                return (tokenTV, pos + 1);
            if (UnitDimensions.TryGetValue(token, out DimVector tokenUV))
                return (tokenUV, pos + 1);

            // This message survives to Analyze, because calling levels return null without
            // overwriting lastError.
            lastError = "= 未知单位或非法字符: " + token;
            return (null, pos);
        }

        private static (bool ok, int exp, int next) ReadExponent(List<String> tokens, int pos)
        {
            // Accepts one optional "-" and then a whole-integer token; "2.5" or a missing token
            // fails.
            bool neg = pos < tokens.Count && tokens[pos] == "-";
            if (neg) pos++;
            if (pos >= tokens.Count || !Int32.TryParse(tokens[pos], out int exp))
                return (false, 0, pos);
            return (true, neg ? -exp : exp, pos + 1);
        }

        /// <summary>
        /// 解析带指数的基量 — 如 m2, m3, kg2
        /// 从后向前剥离数字作为指数
        /// </summary>
        private static (DimVector dim, bool ok) TryParseBasePowered(string token)
        {
            // Trailing digits and dots become the power and the rest the base: "m2" → (0,2,0),
            // "kg2" → (2,0,0).
            int digitStart = token.Length;
            while (digitStart > 0 && (Char.IsDigit(token[digitStart - 1]) || token[digitStart - 1] == '.'))
                digitStart--;
            var baseName = token[..digitStart];
            // A digit suffix that contains '.' does not parse as an integer, so the token is not a unit.
            int power = 1;
            if ((digitStart == token.Length || Int32.TryParse(token[digitStart..], out power)) && UnitDimensions.TryGetValue(baseName, out DimVector bv))
                return (new DimVector(bv.Mass * power, bv.Length * power, bv.Time * power), true);
            return (new DimVector(0, 0, 0), false);
        }

        /// <summary>量纲向量: (质量, 长度, 时间)</summary>
        public struct DimVector
        {
            /// <summary>
            /// Exponents of mass, length and time; default(DimVector) is the zero vector.
            /// </summary>
            public int Mass, Length, Time;
            public DimVector(int mass, int length, int time) { Mass = mass; Length = length; Time = time; }
            public static DimVector operator +(DimVector a, DimVector b) => new(a.Mass + b.Mass, a.Length + b.Length, a.Time + b.Time);
            public static DimVector operator -(DimVector a, DimVector b) => new(a.Mass - b.Mass, a.Length - b.Length, a.Time - b.Time);
            public static bool operator ==(DimVector a, DimVector b) => a.Mass == b.Mass && a.Length == b.Length && a.Time == b.Time;
            public static bool operator !=(DimVector a, DimVector b) => !(a == b);
            public override bool Equals(object o) { return o is DimVector d && this == d; }
            public override int GetHashCode() => Mass * 1000000 + Length * 1000 + Time;
            public bool IsZero => Mass == 0 && Length == 0 && Time == 0;
            public override string ToString() => $"({Mass},{Length},{Time})";
        }

        /// <summary>解析结果</summary>
        public class ParseResult
        {
            /// <summary>
            /// On success Dimension and FormattedUnit are filled; on failure only Error is set,
            /// leaving Dimension at zero.
            /// </summary>
            public DimVector Dimension;
            public string FormattedUnit;
            public string Error;
            public bool Success => Error == null;
        }
    }
}
