/*
 * Checks the per-channel formula on AnalogChannelState. An expression in v is evaluated against
 * the voltage to give ConvertedValue. A parse or evaluation failure leaves IsFormulaValid false,
 * sets FormulaError, and gives a NaN value with placeholder text.
 */
using SolviLia.Models;

namespace SolviLia.Tests;

public class FormulaTests
{
    [Fact]
    public void FormulaConvertsTheVoltage()
    {
        var ch = new AnalogChannelState(0) { IsFormulaEnabled = true, FormulaExpression = "(v - 0.5) * 100", FormulaUnit = "°C" };
        // With v = 0.75 the formula gives (0.75 - 0.5) * 100 = 25.
        ch.Voltage = 0.75;

        Assert.True(ch.IsFormulaValid);
        Assert.Equal(25.0, ch.ConvertedValue, 9);
        Assert.Equal(25.0, ch.TryEvaluateFormula(0.75)!.Value, 9);
    }

    /// <summary>
    /// These cases fix the grammar: -2^2 is 4, so unary minus binds tighter than ^; 2^3^2 is 2^9 =
    /// 512, so ^ groups from the right; ROUND and PI show names ignore case; and log(8, 2) +
    /// log10(100) + ROUND(2.6) + floor(1.5) + ceil(1.5) = 3 + 2 + 3 + 1 + 2 = 11.
    /// </summary>
    [Theory]
    [InlineData("2 + 3 * v", 2, 8)]
    [InlineData("-2^2", 0, 4)]
    [InlineData("2^3^2", 0, 512)]
    [InlineData("sqrt(v) + abs(-1) + pow(2, 3)", 9, 12)]
    [InlineData("log(8, 2) + log10(100) + ROUND(2.6) + floor(v) + ceil(v)", 1.5, 11)]
    [InlineData("1.5e1 + pi - PI + e - exp(1)", 0, 15)]
    public void OperatorsAndFunctions(string formula, double v, double expected)
    {
        var ch = new AnalogChannelState(0) { FormulaExpression = formula };
        Assert.Equal(expected, ch.TryEvaluateFormula(v)!.Value, 9);
    }

    [Theory]
    [InlineData("v +", "Unexpected end of expression")]
    [InlineData("2 v", "Unexpected token: 'v'")]
    [InlineData("foo(v)", "Unknown function 'foo'")]
    [InlineData("sqrt(v - 3)", "Expression evaluates to NaN")]
    [InlineData("(v * 2", "Missing closing ')'")]
    public void BadFormulaIsInvalidWithItsReason(string formula, string error)
    {
        // IsFormulaEnabled and a voltage are set so the error also reaches ConvertedValue and
        // ConvertedValueText, not just FormulaError.
        var ch = new AnalogChannelState(0) { IsFormulaEnabled = true, Voltage = 1.0, FormulaExpression = formula };

        Assert.False(ch.IsFormulaValid);
        Assert.Equal(error, ch.FormulaError);
        Assert.True(double.IsNaN(ch.ConvertedValue));
        Assert.Equal("— (formula error)", ch.ConvertedValueText);
    }

    [Fact]
    public void DivisionByZeroEvaluatesToNothing()
    {
        var ch = new AnalogChannelState(0) { FormulaExpression = "1 / v" };
        // Dividing by a zero voltage yields null rather than an infinite value.
        Assert.Null(ch.TryEvaluateFormula(0));
    }
}
