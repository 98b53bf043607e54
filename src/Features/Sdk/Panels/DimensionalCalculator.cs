/*
 * Works out the physical dimension of a quantity-takeoff expression such as "2m*3m" or
 * "Area*Length" as exponents of kg, m and s, and formats it as a unit string like "m2". Tokenize
 * splits the text, and a recursive-descent parser (ParseExpr, ParseTerm, ParseFactor) adds
 * exponents on multiplication, subtracts them on division and rejects sums of unlike dimensions.
 * Analyze returns the dimension or an error message. Compute also rewrites the tokens into plain
 * arithmetic, with each unit replaced by 1, and evaluates it with DataTable.Compute. Both reset
 * the shared static _lastError, which the parser fills where it fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels;

/// <summary>静态量纲计算器 — 用表达式中各参数的量纲推导最终单位及工程量 Type。</summary>
public static class DimensionalCalculator
{
    /// <summary>量纲向量 (Mass, Length, Time)。</summary>
    public struct DimVector
    {
        /// <summary>
        /// Exponents of kg, m and s; for example m2/s is (0,2,-1) and a plain number is (0,0,0).
        /// </summary>
        public int Mass, Length, Time;
        public DimVector(int mass, int length, int time) { Mass = mass; Length = length; Time = time; }
        public static DimVector operator +(DimVector a, DimVector b) => new(a.Mass + b.Mass, a.Length + b.Length, a.Time + b.Time);
        public static DimVector operator -(DimVector a, DimVector b) => new(a.Mass - b.Mass, a.Length - b.Length, a.Time - b.Time);
        public static bool operator ==(DimVector a, DimVector b) => a.Mass == b.Mass && a.Length == b.Length && a.Time == b.Time;
        public static bool operator !=(DimVector a, DimVector b) => !(a == b);
        public override bool Equals(object? o) => o is DimVector v && this == v;
        public override int GetHashCode() => Mass * 1_000_000 + Length * 1_000 + Time;
        public bool IsZero => Mass == 0 && Length == 0 && Time == 0;
        public override string ToString() => $"({Mass},{Length},{Time})";
    }

    /// <summary>
    /// Outcome of Analyze: Success is true exactly when Error is null, and on failure Dimension
    /// stays the zero vector and FormattedUnit stays null.
    /// </summary>
    public class ParseResult
    {
        public bool Success => Error == null;
        public DimVector Dimension;
        public string? FormattedUnit;
        public string? Error;
    }

    /// <summary>
    /// Message from the most recent failure; Compute and Analyze clear it on entry, and ParseExpr,
    /// ParseFactor, Analyze and Compute's catch fill it. Being static, it is shared by every caller
    /// of the class.
    /// </summary>
    private static string? _lastError;

    // ═══ 量纲 → 单位名称 ═══

    private static readonly string[] _baseNames = ["kg", "m", "s"];

    /// <summary>
    /// Positive exponents form the numerator and negative ones the denominator, in kg, m, s order,
    /// with the exponent appended when it is not 1. Example (1,2,-1): numerator "kgm2", denominator
    /// "s", result "kgm2/s"; (0,-2,-1) gives "1/(m2s)", with two or more denominator parts
    /// bracketed.
    /// </summary>
    public static string FormatUnit(DimVector vector)
    {
        var posParts = new List<string>();
        var negParts = new List<string>();
        foreach (var b in _baseNames)
        {
            int v = b switch { "kg" => vector.Mass, "m" => vector.Length, "s" => vector.Time, _ => 0 };
            if (v > 0) posParts.Add(v == 1 ? b : $"{b}{v}");
            else if (v < 0) negParts.Add(v == -1 ? b : $"{b}{-v}");
        }

        string num = posParts.Count > 0 ? string.Concat(posParts) : "1";
        // With no denominator a bare "1" can only come from the zero vector, which is shown as the
        // empty string.
        if (negParts.Count == 0) return num == "1" ? "" : num;

        string den = negParts.Count > 1
            ? $"({string.Concat(negParts)})"
            : string.Concat(negParts);

        return $"{num}/{den}";
    }

    // ═══ 量纲 → 显示字符串（上标等友好格式） ═══

    public static string FormatForDisplay(DimVector vector)
    {
        // Zero and dimensionless vectors show as empty; otherwise "m2" and "m3" in the FormatUnit
        // text become superscript forms, so (1,2,-1) displays as "kgm²/s".
        if (vector.IsZero) return "";
        string raw = FormatUnit(vector);
        if (string.IsNullOrEmpty(raw) || raw == "1") return "";
        raw = raw
            .Replace("^2", "²")
            .Replace("^3", "³")
            .Replace("m2", "m²")
            .Replace("m3", "m³");
        return raw;
    }

    // ═══ 量纲表达式求值 ═══

    /// <summary>解析 B 栏表达式并计算量纲 + 数值 + 显示单位。
    /// 量纲与数值合并求值：B 表达式中的量纲名 (m, m2 等) 映射为数值 1，
    /// 与用户输入的纯数字一起由 DataTable.Compute 求值。</summary>
    public static (double Value, string Unit)? Compute(string expression)
    {
        // Null or empty text returns null, as do an empty token list and a dimension error.
        if (string.IsNullOrEmpty(expression)) return null;
        _lastError = null;
        var tokens = Tokenize(expression);
        if (tokens.Count == 0) return null;
        var (dim, pos) = ParseExpr(tokens, 0);
        // The parse must consume every token: "2 m" tokenizes as two operands with no operator
        // between them, so it stops early and fails.
        if (dim == null || pos < tokens.Count) return null;

        // The unit text comes from the dimension alone and numbers are never rescaled, so "500mm"
        // yields (500, "m"): mm maps to length and its digits are kept as written.
        string unitStr = FormatUnit(dim.Value);

        // 构建纯数值表达式：量纲名 → 1，纯数字 → 保持不变
        string numExpr = "";
        // pendingPow means the previous token was "^", negPow that the exponent had a leading
        // minus, and unitBase that the last operand carried unit text or was a bare unit.
        bool pendingPow = false, negPow = false, unitBase = false;
        foreach (var token in tokens)
        {
            // A power raises the number or bracket before it; after a unit, as in "2m^2", it
            // raises the unit only, like "2m2".
            if (pendingPow)
            {
                if (token == "-") { negPow = true; continue; }
                // Example "(3+1)^2": numExpr is "(3+1)" when the 2 arrives, and RaisePower turns
                // it into "(((3+1))*((3+1)))", which evaluates to 16. The dimension parse already
                // accepted the exponent, so it is an integer token here.
                if (!unitBase) numExpr = RaisePower(numExpr, negPow ? -int.Parse(token) : int.Parse(token));
                pendingPow = negPow = false;
                continue;
            }
            if (token == "^") { pendingPow = true; continue; }
            if (token == "+" || token == "-" || token == "*" || token == "/" || token == "(" || token == ")" || token == "^")
            {
                numExpr += token;
                // An operator or bracket ends the operand, so a later "^" raises a number or
                // bracket, not a unit.
                unitBase = false;
                continue;
            }
            int j = 0;
            while (j < token.Length && (char.IsDigit(token[j]) || token[j] == '.')) j++;
            // Leading digits and dots are kept as the number and any unit text after them is
            // dropped; a token with no leading digits, such as "m" or "Length", becomes "1".
            // Example: "2m" gives "2".
            unitBase = j < token.Length;
            numExpr += j > 0 ? token.Substring(0, j) : "1";
        }

        try
        {
            // Any exception thrown while DataTable.Compute evaluates the string, or while
            // converting its result, is caught below; its message goes into _lastError and null is
            // returned.
            var dt = new DataTable();
            double value = Convert.ToDouble(dt.Compute(numExpr, null));
            return (value, unitStr);
        }
        catch (Exception ex)
        {
            _lastError = "数值计算失败: " + ex.Message;
            return null;
        }
    }

    /// <summary>Raises the number or bracketed group at the end of expr to an integer power.</summary>
    private static string RaisePower(string expr, int power)
    {
        // Finds where the last operand starts: after a closing bracket it walks back to the
        // matching opening one by counting depth, otherwise it backs over digits and dots. Example
        // "2*3" with power -2: start lands on "3" and the result is "2*(1.0/((3)*(3)))".
        int start = expr.Length;
        if (expr.EndsWith(")"))
        {
            int depth = 0;
            do { start--; depth += expr[start] == ')' ? 1 : expr[start] == '(' ? -1 : 0; } while (depth > 0);
        }
        else
            while (start > 0 && (char.IsDigit(expr[start - 1]) || expr[start - 1] == '.')) start--;
        // The operand is repeated |power| times joined by "*"; a zero power replaces it with "1".
        string product = power == 0 ? "1" : string.Join("*", Enumerable.Repeat("(" + expr.Substring(start) + ")", Math.Abs(power)));
        return expr.Substring(0, start) + (power < 0 ? "(1.0/(" + product + "))" : "(" + product + ")");
    }

    /// <summary>从工程量 Type 名称提取量纲向量。</summary>
    public static DimVector FromType(string quantityType)
    {
        // ".Formula" is removed before the lookup, so "Area.Formula" gives (0,2,0); empty or
        // unknown names give the zero vector, the same as Count.
        if (string.IsNullOrEmpty(quantityType)) return new DimVector(0, 0, 0);
        var lookup = quantityType.Replace(".Formula", "");
        return _typeDim.TryGetValue(lookup, out var dim) ? dim : new DimVector(0, 0, 0);
    }

    /// <summary>解析工程量 Type 表达式（如 "Length", "Area*Area"），返回量纲向量。
    /// 支持 Type1*Type2 组合量纲。未知 Type 忽略。</summary>
    public static DimVector ParseTypeExpression(string typeExpr)
    {
        if (string.IsNullOrEmpty(typeExpr)) return new DimVector(0, 0, 0);
        var result = new DimVector(0, 0, 0);
        // Each '*'-separated part is trimmed and looked up, and the known parts' exponents are
        // summed: "Area*Length" gives (0,3,0). Unknown parts add nothing, so "Area*Foo" equals
        // "Area".
        foreach (var part in typeExpr.Split('*'))
        {
            var key = part.Trim();
            if (_typeDim.TryGetValue(key, out var dim))
                result += dim;
        }
        return result;
    }

    // ═══ 量纲匹配检查 ═══

    public static bool AreCompatible(DimVector a, DimVector b) => a == b;

    // ═══ 表达式解析 ═══

    public static ParseResult Analyze(string expression)
    {
        // Runs the same tokenizer and parser as Compute but only for the dimension, returning a
        // ParseResult whose Error describes the failure; any exception, including the one a null
        // expression raises in Tokenize, is caught and reported as "= " plus its message.
        try
        {
            _lastError = null;
            var tokens = Tokenize(expression);
            if (tokens.Count == 0)
            {
                _lastError = "= 表达式为空";
                return new ParseResult { Error = _lastError };
            }

            int pos = 0;
            var (result, endPos) = ParseExpr(tokens, pos);
            if (result == null)
            {
                // A more specific message already set by the parser, such as an unknown unit or a
                // dimension mismatch, is kept rather than replaced by the generic one.
                _lastError = _lastError ?? "= 表达式解析失败";
                return new ParseResult { Error = _lastError };
            }
            if (endPos < tokens.Count)
            {
                // Leftover tokens are joined without spaces for the message: "m m" parses the
                // first "m" and reports the second.
                _lastError = "= 表达式含无法识别的部分: " + string.Join("", tokens.Skip(endPos));
                return new ParseResult { Error = _lastError };
            }

            return new ParseResult
            {
                Dimension = result.Value,
                FormattedUnit = FormatUnit(result.Value)
            };
        }
        catch (Exception ex)
        {
            _lastError = "= " + ex.Message;
            return new ParseResult { Error = _lastError };
        }
    }

    // ═══ 基础词法分析 ═══

    private static List<string> Tokenize(string input)
    {
        // Each of + - * / ( ) ^ becomes its own token, spaces and tabs only separate, and any
        // other run of characters stays together, so "2mm2*3" yields "2mm2", "*", "3".
        var tokens = new List<string>();
        string current = "";
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (c == '+' || c == '-' || c == '*' || c == '/' || c == '(' || c == ')' || c == '^')
            {
                if (current.Length > 0) { tokens.Add(current); current = ""; }
                tokens.Add(c.ToString());
            }
            else if (c == ' ' || c == '\t')
            {
                if (current.Length > 0) { tokens.Add(current); current = ""; }
            }
            else
            {
                current += c;
            }
        }
        if (current.Length > 0) tokens.Add(current);
        return tokens;
    }

    // ═══ 递归下降解析器 ═══

    // expr := term (('+' | '-') term)*
    private static (DimVector? dim, int pos) ParseExpr(List<string> tokens, int position)
    {
        // Both sides of every + or - must have the same dimension, which is also the result:
        // "2m+30cm" is (0,1,0), while "m+m2" fails with a mismatch message.
        var (left, pos) = ParseTerm(tokens, position);
        if (left == null || pos >= tokens.Count) return (left, pos);

        while (pos < tokens.Count && (tokens[pos] == "+" || tokens[pos] == "-"))
        {
            var (right, newPos) = ParseTerm(tokens, pos + 1);
            if (right == null) return (null, pos);
            if (left.Value != right.Value)
            {
                _lastError = "= 量纲不一致 (加减操作维度不匹配)";
                return (null, pos);
            }
            pos = newPos;
        }
        return (left, pos);
    }

    // term := factor (('*' | '/') factor)*
    private static (DimVector? dim, int pos) ParseTerm(List<string> tokens, int position)
    {
        // Multiplication adds exponents and division subtracts them, left to right: "m2/m*s" is
        // (0,1,1).
        var (left, pos) = ParseFactor(tokens, position);
        if (left == null || pos >= tokens.Count) return (left, pos);

        while (pos < tokens.Count && (tokens[pos] == "*" || tokens[pos] == "/"))
        {
            string op = tokens[pos];
            var (right, newPos) = ParseFactor(tokens, pos + 1);
            if (right == null) return (null, pos);
            left = op == "*" ? left.Value + right.Value : left.Value - right.Value;
            pos = newPos;
        }
        return (left, pos);
    }

    // factor := '-' factor | NUMBER | UNIT ('^' number)? | '(' expr ')' ('^' number)?
    private static (DimVector? dim, int pos) ParseFactor(List<string> tokens, int position)
    {
        // Running out of tokens, as after a trailing operator in "2m*", fails without setting a
        // message.
        if (position >= tokens.Count) return (null, position);

        string token = tokens[position];

        // A minus sign before a factor is its sign and leaves the dimension unchanged.
        if (token == "-") return ParseFactor(tokens, position + 1);

        // 圆括号子表达式
        if (token == "(")
        {
            // A bracket must hold a full expression closed by ")", and its dimension may be raised
            // by an integer exponent: "(m*s)^2" is (0,2,2). An exponent failure here sets no
            // message.
            var (inner, endPos) = ParseExpr(tokens, position + 1);
            if (inner == null) return (null, endPos);
            if (endPos >= tokens.Count || tokens[endPos] != ")") return (null, endPos);
            if (endPos + 1 < tokens.Count && tokens[endPos + 1] == "^")
            {
                // The exponent must be a separate integer token, possibly negative; a fractional
                // exponent is rejected.
                var (expOk, p, afterExp) = ReadExponent(tokens, endPos + 2);
                if (!expOk) return (null, endPos + 1);
                return (new DimVector(inner.Value.Mass * p, inner.Value.Length * p, inner.Value.Time * p), afterExp);
            }
            return (inner, endPos + 1);
        }

        // 单位^指数：如 m^2, mm^3
        if (position + 1 < tokens.Count && tokens[position + 1] == "^")
        {
            // The unit is parsed from a one-token list so that the recursive call does not see the
            // same "^" again and recurse forever; a "-" before the exponent is read by
            // ReadExponent, so "m^-2" is (0,-2,0).
            var (uDim, _) = ParseFactor(tokens.GetRange(position, 1), 0);
            if (uDim == null) return (null, position);
            var (expOk, p, afterExp) = ReadExponent(tokens, position + 2);
            if (!expOk) return (null, position + 1);
            return (new DimVector(uDim.Value.Mass * p, uDim.Value.Length * p, uDim.Value.Time * p), afterExp);
        }

        // 数字前缀 + 单位：如 5m, 2mm2 等
        int numLen = 0;
        while (numLen < token.Length && (char.IsDigit(token[numLen]) || token[numLen] == '.')) numLen++;
        // A leading run of digits and dots is split off as the amount and the rest is looked up as
        // the unit, case-insensitively: "5m3" gives unitPart "m3", which only ParseCompoundUnit
        // resolves, as (0,3,0).
        string unitPart = numLen > 0 ? token.Substring(numLen) : token;

        if (!string.IsNullOrEmpty(unitPart))
        {
            // 先查完整 token（如 "mm2" 在表中直接存在）
            if (_baseDim.TryGetValue(unitPart, out var compEntry))
                return (compEntry, position + 1);

            // 再查工程量 Type 字典（如 "Length", "Area" 等）
            if (_typeDim.TryGetValue(unitPart, out var typeEntry))
                return (typeEntry, position + 1);

            // 最后尝试末尾数字解释
            var (dim, ok) = ParseCompoundUnit(unitPart);
            if (ok)
                return (dim, position + 1);
        }

        // 纯数字
        if (double.TryParse(token, out _))
            return (new DimVector(0, 0, 0), position + 1);

        // 单位（整体名称）
        if (_typeDim.TryGetValue(token, out var typeEntry2))
            return (typeEntry2, position + 1);

        if (_baseDim.TryGetValue(token, out var baseEntry))
            return (baseEntry, position + 1);

        // A token matching none of the number, unit or Type forms is an error, and pos is returned
        // unchanged.
        _lastError = "= 未知单位或非法字符: " + token;
        return (null, position);
    }

    private static (bool ok, int exp, int next) ReadExponent(List<string> tokens, int pos)
    {
        // Accepts an optional "-" token followed by a token int.TryParse accepts, so "^2.5" fails;
        // on failure the position of the rejected token is returned.
        bool neg = pos < tokens.Count && tokens[pos] == "-";
        if (neg) pos++;
        if (pos >= tokens.Count || !int.TryParse(tokens[pos], out int exp))
            return (false, 0, pos);
        return (true, neg ? -exp : exp, pos + 1);
    }

    // 解析复合单位中的数字指数（如 m2, m3, mm2, mm3）
    private static (DimVector dim, bool ok) ParseCompoundUnit(string token)
    {
        // Trailing digits become the exponent that scales the base unit's vector: "kg2" gives
        // (2,0,0) and "m4" gives (0,4,0). No trailing digits means exponent 1, and an unknown base
        // fails.
        int numStart = token.Length;
        while (numStart > 0 && (char.IsDigit(token[numStart - 1]) || token[numStart - 1] == '.')) numStart--;
        string baseName = token.Substring(0, numStart);
        // The trailing run can include '.', so a token like "m2.5" has no integer exponent and is
        // not a unit.
        int exp = 1;
        bool expOk = numStart == token.Length || int.TryParse(token.Substring(numStart), out exp);
        return expOk && _baseDim.TryGetValue(baseName, out var dim)
            ? (new DimVector(dim.Mass * exp, dim.Length * exp, dim.Time * exp), true)
            : (default(DimVector), false);
    }


        // ═══ 量纲映射表 ═══

        /// <summary>基本单位字典 — 单位名 → 量纲。</summary>
        private static readonly Dictionary<string, DimVector> _baseDim = new(StringComparer.OrdinalIgnoreCase)
    {
        ["kg"] = new DimVector { Mass = 1, Length = 0, Time = 0 },
        ["m"] = new DimVector  { Mass = 0, Length = 1, Time = 0 },
        ["s"] = new DimVector  { Mass = 0, Length = 0, Time = 1 },

        // 复合词法 — tokenizer 常输出数字或指数
        ["mm"] = new DimVector  { Mass = 0, Length = 1, Time = 0 },
        ["cm"] = new DimVector  { Mass = 0, Length = 1, Time = 0 },
        ["dm"] = new DimVector  { Mass = 0, Length = 1, Time = 0 },
        ["km"] = new DimVector  { Mass = 0, Length = 1, Time = 0 },
        ["mm2"] = new DimVector { Mass = 0, Length = 2, Time = 0 },
        ["cm2"] = new DimVector { Mass = 0, Length = 2, Time = 0 },
        ["dm2"] = new DimVector { Mass = 0, Length = 2, Time = 0 },
        ["km2"] = new DimVector { Mass = 0, Length = 2, Time = 0 },
        ["公顷"] = new DimVector { Mass = 0, Length = 2, Time = 0 },
        ["亩"] = new DimVector  { Mass = 0, Length = 2, Time = 0 },
        ["mm3"] = new DimVector { Mass = 0, Length = 3, Time = 0 },
        ["cm3"] = new DimVector { Mass = 0, Length = 3, Time = 0 },
        ["dm3"] = new DimVector { Mass = 0, Length = 3, Time = 0 },
        ["km3"] = new DimVector { Mass = 0, Length = 3, Time = 0 },
        ["t"] = new DimVector   { Mass = 1, Length = 0, Time = 0 },
    };

    /// <summary>工程量 Type 字典 — 自动匹配。</summary>
    private static readonly Dictionary<string, DimVector> _typeDim = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Count"] = new DimVector { Mass = 0, Length = 0, Time = 0 },
        ["Length"] = new DimVector { Mass = 0, Length = 1, Time = 0 },
        ["Area"] = new DimVector { Mass = 0, Length = 2, Time = 0 },
        ["Volume"] = new DimVector { Mass = 0, Length = 3, Time = 0 },
        ["Number"] = new DimVector { Mass = 0, Length = 0, Time = 0 },
    };
}
