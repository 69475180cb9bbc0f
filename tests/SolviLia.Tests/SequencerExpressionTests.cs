/*
 * Tests SequencerExpressionService with a VariableStore seeded with a bool, a float and a string
 * variable. It covers every catalog function, judging limits in compare, range, formula, string
 * and bool forms, and how an int variable takes a float result. Each test gets a new instance, so
 * the constructor seeds a fresh store every time.
 */
using SolviLia.Models.Sequencer;
using SolviLia.Services.Sequencer;

namespace SolviLia.Tests;

public class SequencerExpressionTests
{
    private readonly SequencerExpressionService _expr = new();
    private readonly VariableStore _vars = new();

    public SequencerExpressionTests()
    {
        _vars.Reset([
            new SequencerVariable("ok", VariableType.Bool, "True"),
            new SequencerVariable("lim", VariableType.Float, "3.6"),
            new SequencerVariable("expected", VariableType.String, "ABC"),
        ], "2024-01-01T00:00:00");
    }

    [Fact]
    public void EveryCatalogFunction_EvaluatesAsDocumented()
    {
        (string Expr, string Expected)[] cases =
        [
            ("abs(-3)", "3"), ("round(2.5)", "3"), ("round(-2.5)", "-3"), ("floor(2.9)", "2"), ("ceil(2.1)", "3"),
            ("min(3, 5)", "3"), ("max(3, 5)", "5"), ("clamp(7, 0, 3.3)", "3.3"), ("to_float('2.5')", "2.5"),
            ("to_int('0x14')", "20"), ("to_int(-2.7)", "-2"),
            ("not(ok)", "False"), ("and(ok, 0)", "False"), ("or(0, ok)", "True"), ("to_bool('false')", "False"),
            ("length('abc')", "3"), ("contains('abc', 'bc')", "True"), ("substring('hello', 3, 10)", "lo"),
            ("to_upper('ab')", "AB"), ("to_lower('AB')", "ab"), ("trim(' a ')", "a"), ("concat(1.5, ok)", "1.5True"),
            ("starts_with('0x9F', '0x')", "True"), ("ends_with('ab', 'B')", "False"), ("replace('a b', ' ', '')", "ab"),
            ("byte_at('0x01, 0x1A', 1)", "26"), ("byte_count('0x01,0x02')", "2"), ("to_hex(255)", "0xFF"),
            ("daq_max(1)", "2"), ("daq_min(1)", "0"), ("daq_mean(1)", "0.8"), ("daq_rms(1)", "1.264911"),
            ("daq_peak_to_peak(1)", "2"), ("daq_frequency(1)", "2"), ("daq_sample_count(1)", "5"),
        ];
        // Two upward crossings of the mean over 4 gaps at 4 Hz: 2 Hz.
        _expr.DaqContext = new DaqRunContext { Last = new DaqCapture([0, 2, 0, 2, 0], null!, 4, 1, -1, "", "", 5) };

        foreach (var (expr, expected) in cases)
            Assert.True(expected == SequencerExpressionService.Format(_expr.Evaluate(expr, _vars)), expr);
        // Every name in SequencerFunctions.Names must appear in the cases and no others, so adding
        // a function without a case fails here.
        Assert.Equal(SequencerFunctions.Names.Order(), cases.Select(c => c.Expr[..c.Expr.IndexOf('(')]).Distinct().Order());

        // Asking for a channel other than 1 throws a message that mentions a single channel.
        var ex = Assert.Throws<SequencerRuntimeException>(() => _expr.Evaluate("daq_max(2)", _vars));
        Assert.Contains("single channel", ex.Message);
        // Index 1 is past the end of a one-byte list and throws.
        Assert.Throws<SequencerRuntimeException>(() => _expr.Evaluate("byte_at('0x01', 1)", _vars));
    }

    [Fact]
    public void Limits_CompareRangeFormulaAndString_OnTheirEdges()
    {
        bool Judge(StepLimit limit, object value) => _expr.EvaluateLimit(limit, value, _vars);

        var atLeast = new StepLimit { Mode = LimitMode.Compare, Operator = ">=", Value = "3.3" };
        // Both sides of the >= edge: 3.3 passes and 3.2999 fails.
        Assert.True(Judge(atLeast, 3.3));
        Assert.False(Judge(atLeast, 3.2999));
        // The limit text is evaluated as an expression, and 0.1 + 0.2 is not exactly 0.3 as a
        // double, so == must allow for that.
        Assert.True(Judge(new StepLimit { Mode = LimitMode.Compare, Operator = "==", Value = "0.1 + 0.2" }, 0.3));
        // A long 1 equals the text "1", so != fails.
        Assert.False(Judge(new StepLimit { Mode = LimitMode.Compare, Operator = "!=", Value = "1" }, 1L));

        // Range ends may be variables; lim is 3.6, and both ends are inclusive.
        var range = new StepLimit { Mode = LimitMode.Compare, UseRange = true, RangeMin = "3.0", RangeMax = "lim" };
        Assert.True(Judge(range, 3.0));
        Assert.True(Judge(range, 3.6));
        Assert.False(Judge(range, 3.61));
        // An inverted range passes no value.
        Assert.False(Judge(new StepLimit { Mode = LimitMode.Compare, UseRange = true, RangeMin = "5", RangeMax = "2" }, 3.0));

        // In Formula mode, value is bound to the measurement and the range fields are ignored;
        // RangeMax 0 would otherwise fail 2.0.
        var formula = new StepLimit { Mode = LimitMode.Formula, Formula = "value > 1 and value < lim", UseRange = true, RangeMax = "0" };
        Assert.True(Judge(formula, 2.0));
        Assert.False(Judge(formula, 3.6));

        // Exact string matching is the default and is case-sensitive.
        Assert.False(Judge(new StepLimit { Mode = LimitMode.Compare, StringText = "OK" }, "ok"));
        Assert.True(Judge(new StepLimit { Mode = LimitMode.Compare, StringMatch = "Contains", StringText = "4F" }, "0x4F,0x4B"));
        // StringText names the variable expected, which resolves to ABC.
        Assert.True(Judge(new StepLimit { Mode = LimitMode.Compare, StringText = "expected" }, "ABC"));

        Assert.False(Judge(new StepLimit { Mode = LimitMode.Compare, BoolExpected = false }, true));
    }

    [Fact]
    public void IntVariable_TakesAFloatResultJustBelowAWholeNumber()
    {
        _vars.Reset([new SequencerVariable("n", VariableType.Int, "0")], "2024-01-01T00:00:00");

        _vars.SetUser("n", _expr.Evaluate("0.3 / 0.1", _vars));     // 2.9999999999999996

        Assert.True(_vars.TryGet("n", out var n));
        // 2.9999999999999996 is stored as 3, rounded rather than truncated to 2, while 2.5 is too
        // far from a whole number and throws.
        Assert.Equal(3L, n);
        Assert.Throws<SequencerRuntimeException>(() => _vars.SetUser("n", 2.5));
    }
}
