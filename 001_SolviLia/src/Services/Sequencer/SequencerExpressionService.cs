using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NCalc;
using NCalc.Handlers;
using SolviLia.Models.Sequencer;

namespace SolviLia.Services.Sequencer;

// Wraps NCalc behind one call site. Truthiness and coercion are defined by this service's
// type-safe rules (see ToBool/ToDouble/ToLong/Format), independent of NCalc and of the UI layer:
// a string is true only when it is "true" (any case) or "1", so "false" / "Error" / "No answer"
// are all false.
public sealed class SequencerExpressionService
{
    // The one idiomatic mistake: in Math / String / Assign the expression computes a VALUE —
    // the variable you pick is assigned that value.
    public const string SingleEqualsMessage =
        "Use == to compare. In Math/String/Assign, the result is stored in the selected variable.";

    // A condition is `left OP right` with exactly ONE comparison, and the operands are plain value
    // expressions (arithmetic, fields, functions) — never another comparison.
    public const string ChainedComparisonMessage =
        "Chained comparisons are not supported. Write: value >= 3.00 AND value <= 3.60";

    // `{expression}` placeholders inside output messages.
    private static readonly Regex Placeholder = new(@"\{([^{}]*)\}", RegexOptions.Compiled);

    // Binary operators that are comparisons — the chained-comparison detector keys off this set.
    private static readonly HashSet<BinaryExpressionType> ComparisonOperators = new()
    {
        BinaryExpressionType.Greater, BinaryExpressionType.GreaterOrEqual,
        BinaryExpressionType.Lesser, BinaryExpressionType.LesserOrEqual,
        BinaryExpressionType.Equal, BinaryExpressionType.NotEqual,
    };

    // The last DAQ capture, read by the daq_* functions.
    public DaqRunContext? DaqContext { get; set; }

    // A meaningless `=` in condition syntax: single equals that is none of != <= >= ==.
    // Skips quoted literals so `Var=='=='` is fine.
    public static bool HasSingleEquals(string? expression)
    {
        if (string.IsNullOrEmpty(expression)) return false;
        bool inSingle = false;
        bool inDouble = false;
        for (int i = 0; i < expression.Length; i++)
        {
            char c = expression[i];
            // Characters inside quotes are ignored until the matching quote closes the literal.
            if (inSingle) { if (c == '\'') inSingle = false; continue; }
            if (inDouble) { if (c == '"') inDouble = false; continue; }
            if (c == '\'') { inSingle = true; continue; }
            if (c == '"') { inDouble = true; continue; }
            if (c != '=') continue;

            // '\0' stands in past either end, so an `=` at the start or end counts as single.
            char prev = i > 0 ? expression[i - 1] : '\0';
            char next = i < expression.Length - 1 ? expression[i + 1] : '\0';
            // Skips the second `=` of `==` so it is not examined again.
            if (next == '=') { i++; continue; } // ==
            if (prev == '!' || prev == '<' || prev == '>' || prev == '=') continue; // !=, <=, >=, end of ==
            return true; // single assignment-style '='
        }
        return false;
    }

    // Identifiers that are NOT step-result variable names. These must always be allowed.
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    { "true", "false", "and", "or", "not", "in", "null", "value" };

    // Runtime built-ins, validated as reserved names rather than as ordinary step-result variables.
    private static readonly HashSet<string> Builtins = new(StringComparer.OrdinalIgnoreCase)
    { "step_number", "run_timestamp", "last_read_value" };

    // Bare identifiers in expression text.
    private static readonly Regex Identifier = new(@"(?<![\w.])[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);

    public SequencerExpressionService()
    {
    }

    // Evaluates an expression: `value` binds the `value` parameter, other names resolve from `vars`,
    // and function calls go to HandleFunction.
    public object Evaluate(string expression, IVariableContext vars, object? value = null)
    {
        // A null expression is evaluated as empty text.
        var e = new Expression(expression ?? string.Empty);
        e.EvaluateParameter += (name, args) =>
        {
            // Only a non-null `value` overrides. Otherwise the name `value` falls through to the
            // variable lookup like any other name.
            if (value is not null && string.Equals(name, "value", StringComparison.OrdinalIgnoreCase))
            {
                args.Result = value;
                return;
            }
            if (vars.TryGet(name, out var v))
                args.Result = v;
            // else: left unresolved for NCalc to report
        };
        e.EvaluateFunction += (name, args) => HandleFunction(name, args);
        return e.Evaluate();
    }

    public bool EvaluateBool(string expression, IVariableContext vars, object? value = null)
        => ToBool(Evaluate(expression, vars, value));

    /// <summary>
    /// Unparsable text results in 0 instead of an error.
    /// </summary>
    public double EvaluateNumber(string expression, IVariableContext vars, object? value = null)
        => ToDouble(Evaluate(expression, vars, value));

    // Authoring-time syntax check — NEVER throws to the caller; a parse failure returns false
    // with the reason. Nothing is evaluated here.
    public bool TryValidateSyntax(string expression, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "expression is empty";
            return false;
        }
        // Construction or parsing may throw as well as report errors, and both become a false
        // return.
        try
        {
            var parsed = new Expression(expression);
            if (parsed.HasErrors())
            {
                error = parsed.Error?.Message ?? "invalid expression";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // A condition is `left OP right` — exactly ONE comparison. Detect a comparison whose operand
    // is itself a comparison (e.g. `a > 1 < 2`). Part of shape validation (TryValidateAuthoring).
    public static bool HasChainedComparison(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) return false;
        try
        {
            var parsed = new Expression(expression);
            // Unparseable text reports no chain here. TryValidateAuthoring runs the syntax check
            // first so that error is the one shown.
            if (parsed.HasErrors()) return false;
            return ContainsChainedComparison(parsed.LogicalExpression);
        }
        catch
        {
            // A parse failure is TryValidateSyntax's job.
            return false;
        }
    }

    private static bool IsComparison(LogicalExpression node)
        => node is BinaryExpression b && ComparisonOperators.Contains(b.Type);

    // Visits every logical node in `node` and reports whether ANY binary comparison has a comparison
    // as a direct operand. Not scoped to one branch: `NOT a > 1 < 2` is rejected as well.
    // Pure function over NCalc's logical tree — no parser state, no evaluation.
    private static bool ContainsChainedComparison(LogicalExpression? node)
    {
        switch (node)
        {
            case BinaryExpression b:
                if (ComparisonOperators.Contains(b.Type))
                {
                    // Only direct operands are tested. AND/OR are not comparisons, so `a > 1 and b
                    // < 2` passes, while both sides are still searched below.
                    if (IsComparison(b.LeftExpression) || IsComparison(b.RightExpression))
                        return true;
                }
                return ContainsChainedComparison(b.LeftExpression) || ContainsChainedComparison(b.RightExpression);
            case UnaryExpression u:
                return ContainsChainedComparison(u.Expression);
            case TernaryExpression t:
                return ContainsChainedComparison(t.LeftExpression) || ContainsChainedComparison(t.MiddleExpression) || ContainsChainedComparison(t.RightExpression);
            case Function f:
                // Comparisons inside function arguments are checked too, e.g. `abs(a > 1 < 2)`.
                return ContainsChainedComparison(f.Parameters);
            case LogicalExpressionList l:
                for (int i = 0; i < l.Count; i++)
                    if (ContainsChainedComparison(l[i])) return true;
                return false;
            default:
                return false; // values and identifiers are leaves
        }
    }

    // Identifiers in the expression that refer to variables that do not exist yet. Runtime built-ins
    // are excluded and validated as reserved names, with the caller supplying its own `known` names.
    public static IReadOnlyList<string> UnknownReferences(string? expression, ISet<string> known)
    {
        var unknown = new List<string>();
        if (string.IsNullOrWhiteSpace(expression)) return unknown;

        // Drop quoted string literals so words inside them are not scanned as variables.
        var text = StripStringLiterals(expression);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The lookbehind skips names glued to a word character or a dot. The "e3" in 1.5e3 and the
        // member after a dot are therefore not reported.
        foreach (Match m in Identifier.Matches(text))
        {
            var name = m.Value;
            // Skip function calls, e.g. daq_max(1).
            int after = m.Index + m.Length;
            while (after < text.Length && char.IsWhiteSpace(text[after])) after++;
            // A name followed by `(`, even after spaces, is a function call and is not checked as
            // a variable.
            if (after < text.Length && text[after] == '(') continue;

            if (Keywords.Contains(name) || Builtins.Contains(name) || SequencerFunctions.Names.Contains(name) || known.Contains(name)) continue;
            // Duplicates are dropped case-insensitively, and the first spelling seen is the one
            // reported.
            if (seen.Add(name)) unknown.Add(name);
        }
        return unknown;
    }

    // Replace '...' and "..." literals (and their contents) with spaces so identifiers inside
    // them are not treated as variable references. Preserves length and offsets.
    private static string StripStringLiterals(string s)
    {
        // Every character becomes exactly one character, so match indexes line up with the
        // original text. An unterminated quote blanks the rest of the string.
        var sb = new StringBuilder(s.Length);
        bool inSingle = false, inDouble = false;
        foreach (var c in s)
        {
            if (inSingle) { if (c == '\'') inSingle = false; sb.Append(' '); continue; }
            if (inDouble) { if (c == '"') inDouble = false; sb.Append(' '); continue; }
            if (c == '\'') { inSingle = true; sb.Append(' '); continue; }
            if (c == '"') { inDouble = true; sb.Append(' '); continue; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    // Authoring-time shape validation for every condition and value expression. Returns false with
    // a reason when the text is not a valid plan expression.
    public bool TryValidateAuthoring(string expression, ISet<string> knownNames, out string error)
    {
        error = string.Empty;
        // Blank is accepted here, although TryValidateSyntax rejects it on its own.
        if (string.IsNullOrWhiteSpace(expression)) return true; // blank is allowed
        // Checked before parsing so a stray `=` gets this specific message, whatever the parser
        // makes of it.
        if (HasSingleEquals(expression)) { error = SingleEqualsMessage; return false; }
        // Must come before the chain check, which returns false on parse errors and would hide
        // them.
        if (!TryValidateSyntax(expression, out error)) return false;
        // Shape, not just syntax: a parseable `a > 1 < 2` is still rejected.
        if (HasChainedComparison(expression)) { error = ChainedComparisonMessage; return false; }
        // Runs last, on text already known to parse. Its regex scan gives no syntax guarantees.
        var unknown = UnknownReferences(expression, knownNames);
        if (unknown.Count > 0)
        {
            error = "Unknown variable" + (unknown.Count > 1 ? "s" : "") + ": " + string.Join(", ", unknown);
            return false;
        }
        return true;
    }

    // Evaluate a step's limit against the value just produced. Returns true = pass, false = fail.
    // A bool compares with the expected bool, a string compares literally (or by Contains),
    // anything else compares numerically.
    public bool EvaluateLimit(StepLimit limit, object? value, IVariableContext vars)
    {
        // Formula mode binds the produced value to `value`. None of the bool, string or numeric
        // settings below are used.
        if (limit.Mode == LimitMode.Formula) return EvaluateBool(limit.Formula, vars, value);

        if (value is bool b) return b == limit.BoolExpected;
        if (value is string s)
        {
            // StringText is first looked up as a variable name, and if that fails it is used as
            // literal text.
            var expected = ResolveOperand(limit.StringText, vars);
            // Both matches are ordinal and case-sensitive.
            return limit.StringMatch == "Contains" ? s.Contains(expected, StringComparison.Ordinal) : string.Equals(s, expected, StringComparison.Ordinal);
        }

        // Null and unparsable text become 0 here, so they are tested as the number 0.
        var v = ToDouble(value);
        if (limit.UseRange)
        {
            var lo = EvaluateNumber(limit.RangeMin, vars);
            var hi = EvaluateNumber(limit.RangeMax, vars);
            // Inclusive at both ends: with 3.00..3.60, both 3.00 and 3.60 pass.
            return v >= lo && v <= hi;
        }
        // Evaluated without a bound value, so `value` inside this text resolves from vars.
        var target = EvaluateNumber(limit.Value, vars);
        return limit.Operator switch
        {
            "==" => Math.Abs(v - target) < 1e-9,
            "!=" => Math.Abs(v - target) >= 1e-9,
            ">" => v > target,
            "<" => v < target,
            ">=" => v >= target,
            "<=" => v <= target,
            _ => false,
        };
    }

    // Resolve {expression} references inside an output message. An expression inside braces that
    // cannot be evaluated is left as-typed so the message still reads.
    public string ResolvePlaceholders(string template, IVariableContext vars)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        return Placeholder.Replace(template, m =>
        {
            // The pattern excludes nested braces, so in `{{a}}` only the inner `{a}` is replaced
            // and the outer braces stay.
            var inner = m.Groups[1].Value.Trim();
            // `{}` and `{   }` are kept as typed.
            if (inner.Length == 0) return m.Value;
            // Any failure, such as an unknown name, keeps the original `{…}`. A value like 3.3
            // renders as "3.3" through Format.
            try { return Format(Evaluate(inner, vars)); }
            catch { return m.Value; } // leave `{…}` as-is if it cannot be evaluated
        });
    }

    // -- Functions: math, bool, string, byte and the daq_* family ------
    private void HandleFunction(string name, FunctionEventArgs args)
    {
        var p = args.Parameters;
        // Function names match in any case: ROUND(x) and round(x) are the same.
        switch (name.ToLowerInvariant())
        {
            case "abs": args.Result = Math.Abs(D(0)); break;
            // Midpoint rounding goes away from zero, so round(2.5) is 3 and round(-2.5) is -3. The
            // result is a long, not a double.
            case "round": args.Result = (long)Math.Round(D(0), MidpointRounding.AwayFromZero); break;
            case "floor": args.Result = (long)Math.Floor(D(0)); break;
            case "ceil": args.Result = (long)Math.Ceiling(D(0)); break;
            case "min": args.Result = Math.Min(D(0), D(1)); break;
            case "max": args.Result = Math.Max(D(0), D(1)); break;
            case "clamp": args.Result = Math.Clamp(D(0), D(1), D(2)); break;
            case "to_float": args.Result = D(0); break;
            // to_int("0x14") is 20 and to_int(-2.7) is -2.
            case "to_int": args.Result = ToLong(O(0)); break;
            case "not": args.Result = !ToBool(O(0)); break;
            case "and": args.Result = ToBool(O(0)) && ToBool(O(1)); break;
            case "or": args.Result = ToBool(O(0)) || ToBool(O(1)); break;
            case "to_bool": args.Result = ToBool(O(0)); break;

            case "length": args.Result = (long)S(0).Length; break;
            case "contains": args.Result = S(0).Contains(S(1), StringComparison.Ordinal); break;
            case "substring":
            {
                var str = S(0);
                // Start and length are clamped rather than rejected, so substring("hello", 3, 10)
                // gives "lo" and a start past the end gives "".
                var start = Math.Clamp(I(1), 0, str.Length);
                var len = Math.Clamp(I(2), 0, str.Length - start);
                args.Result = str.Substring(start, len);
                break;
            }
            case "to_upper": args.Result = S(0).ToUpperInvariant(); break;
            case "to_lower": args.Result = S(0).ToLowerInvariant(); break;
            case "trim": args.Result = S(0).Trim(); break;
            case "concat": args.Result = S(0) + S(1); break;
            case "starts_with": args.Result = S(0).StartsWith(S(1), StringComparison.Ordinal); break;
            case "ends_with": args.Result = S(0).EndsWith(S(1), StringComparison.Ordinal); break;
            // An empty second argument makes string.Replace throw, which fails the whole
            // evaluation.
            case "replace": args.Result = S(0).Replace(S(1), S(2)); break;
            case "byte_at": args.Result = (long)ByteAt(S(0), I(1)); break;
            case "byte_count": args.Result = (long)ByteCount(S(0)); break;
            // to_hex(255) gives "0xFF".
            case "to_hex": args.Result = "0x" + I(0).ToString("X", CultureInfo.InvariantCulture); break;

            case "daq_max":
                {
                    var v = DaqSlot(I(0)).Values;
                    // An empty capture yields 0.0, because Max/Min/Average throw on an empty
                    // sequence.
                    args.Result = v.Count == 0 ? 0.0 : v.Max();
                    break;
                }
            case "daq_min":
                {
                    var v = DaqSlot(I(0)).Values;
                    args.Result = v.Count == 0 ? 0.0 : v.Min();
                    break;
                }
            case "daq_mean":
                {
                    var v = DaqSlot(I(0)).Values;
                    args.Result = v.Count == 0 ? 0.0 : v.Average();
                    break;
                }
            case "daq_rms":
                {
                    var v = DaqSlot(I(0)).Values;
                    args.Result = Rms(v);
                    break;
                }
            case "daq_peak_to_peak":
                {
                    var v = DaqSlot(I(0)).Values;
                    args.Result = v.Count == 0 ? 0.0 : v.Max() - v.Min();
                    break;
                }
            case "daq_frequency":
                {
                    var (cap, v) = DaqSlot(I(0));
                    args.Result = ZeroCrossFrequency(v, cap.SampleRateHz);
                    break;
                }
            case "daq_sample_count":
                {
                    var v = DaqSlot(I(0)).Values;
                    args.Result = (long)v.Count;
                    break;
                }
        }

        double D(int i) => ToDouble(O(i));
        long L(int i) => ToLong(O(i));
        int I(int i) => (int)L(i);
        // Arguments are formatted as for output, so concat(1.5, true) gives "1.5True".
        string S(int i) => ToStr(O(i));
        // Each call evaluates the argument again. Because `&&` and `||` short-circuit, `and`/`or`
        // never evaluate their second argument once the first decides the result.
        object O(int i) => p.Evaluate(i);
    }

    // Channel 1 or 2 of the last DAQ capture.
    private (DaqCapture Capture, IReadOnlyList<double> Values) DaqSlot(int slot)
    {
        // Every daq_* function fails the evaluation until a capture exists.
        var cap = DaqContext?.Last ?? throw new SequencerRuntimeException("No DAQ Acquire has run yet — a DAQ Analyze / daq_*() needs a DAQ Acquire step earlier in the plan.");
        var v = slot switch
        {
            1 => cap.Channel1,
            2 => cap.Channel2 ?? throw new SequencerRuntimeException("DAQ slot 2 has no data — the last DAQ Acquire captured a single channel."),
            _ => throw new SequencerRuntimeException($"DAQ channel {slot} is invalid — use 1 or 2."),
        };
        return (cap, v);
    }

    private static double Rms(IReadOnlyList<double> v)
    {
        // An empty list gives 0. For example, [3, -3] gives sqrt((9 + 9) / 2) = 3.
        if (v.Count == 0) return 0;
        double sum = 0;
        for (int i = 0; i < v.Count; i++) sum += v[i] * v[i];
        return Math.Sqrt(sum / v.Count);
    }

    // Mean-centered upward zero crossings; freq = crossings / duration,
    // duration = (Count-1)/SampleRate. 0 when fewer than two samples, no crossing, or a degenerate duration.
    private static double ZeroCrossFrequency(IReadOnlyList<double> v, double sampleRateHz)
    {
        int n = v.Count;
        // Fewer than two samples or a non-positive rate gives 0 rather than a division.
        if (n < 2 || sampleRateHz <= 0) return 0;
        double mean = 0;
        for (int i = 0; i < n; i++) mean += v[i];
        mean /= n;

        // Only a strictly-below-to-at-or-above step counts, so a sample sitting exactly on the
        // mean cannot be counted twice. Measuring against the mean lets a signal with a DC offset
        // still cross.
        int crossings = 0; // '<' then '>=': a sample exactly on the mean counts once, on the way up
        for (int i = 1; i < n; i++)
            if ((v[i - 1] - mean) < 0 && (v[i] - mean) >= 0) crossings++;
        if (crossings < 1) return 0;

        // Duration spans the gaps between samples, not the samples themselves. With 11 samples at
        // 1000 Hz the duration is 0.01 s, so 2 upward crossings give 200 Hz.
        double duration = (n - 1) / sampleRateHz;
        // Written as a negated comparison so a NaN duration also returns 0. A NaN sample rate gets
        // past the `<= 0` check above.
        if (!(duration > 0)) return 0;
        return crossings / duration;
    }

    private static int ByteAt(string s, int index)
    {
        var parts = s.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (index < 0 || index >= parts.Length)
            throw new SequencerRuntimeException($"byte_at: index {index} out of range ({parts.Length} bytes).");
        var t = parts[index].Trim();
        // The prefix is removed because NumberStyles.HexNumber does not accept "0x".
        // byte_at("0x01, 0x1A", 1) is 26.
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        if (!int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            throw new SequencerRuntimeException($"byte_at: '{parts[index]}' is not a hex byte.");
        return b;
    }

    private static int ByteCount(string s)
        => s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;

    // -- Coercion rules, shared by evaluate / format / limits / placeholders ----
    public static double ToDouble(object? v) => v switch
    {
        null => 0.0,
        bool b => b ? 1.0 : 0.0,
        double d => d,
        float f => f,
        long l => l,
        int i => i,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0,
        IConvertible c => Convert.ToDouble(c, CultureInfo.InvariantCulture),
        _ => 0.0,
    };

    // Integer truncation toward zero; accepts decimal
    // strings ("3.0" -> 3) and hex with "0x" ("0x14" -> 20). Unparsable -> 0.
    public static long ToLong(object? v) => v switch
    {
        null => 0L,
        bool b => b ? 1L : 0L,
        long l => l,
        int i => i,
        double d => (long)Math.Truncate(d),
        float f => (long)Math.Truncate(f),
        string s => ParseIntOrHex(s),
        IConvertible c => Convert.ToInt64(c, CultureInfo.InvariantCulture),
        _ => 0L,
    };

    private static long ParseIntOrHex(string s)
    {
        s = s.Trim();
        // Order matters. The hex prefix is tried first, then a plain integer, then a decimal that
        // is truncated toward zero: "0x14" -> 20, "-3.9" -> -3, "0xZZ" -> 0.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            return hex;
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return (long)Math.Truncate(d);
        return 0L;
    }

    /// <summary>
    /// Strings and numbers follow different rules. The string "1" is true but "2" and "1.0" are
    /// false, while the number 2 is true.
    /// </summary>
    public static bool ToBool(object? v) => v switch
    {
        null => false,
        bool b => b,
        string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1",
        _ => ToDouble(v) != 0, // else: numeric, non-zero is true
    };

    // String arguments use the same formatting as emitted values.
    public static string ToStr(object? v) => Format(v);

    // A variable name resolves to its value; anything else is used as literal text.
    private static string ResolveOperand(string? operand, IVariableContext vars)
        => vars.TryGet(operand ?? string.Empty, out var v) ? ToStr(v) : operand ?? string.Empty;

    // Format a value for emission (output messages, logs, last response). Invariant culture:
    // decimal "." and "0.######"; bool -> True/False.
    public static string Format(object? v) => v switch
    {
        null => string.Empty,
        bool b => b ? "True" : "False",
        double d => d.ToString("0.######", CultureInfo.InvariantCulture),
        float f => f.ToString("0.######", CultureInfo.InvariantCulture),
        IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty,
    };
}
