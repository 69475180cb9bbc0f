using System;
using System.Collections.Generic;
using System.Globalization;
using SolviLia.Models.Sequencer;

namespace SolviLia.Services.Sequencer;

/// <summary>
/// A sequencer run failure that should surface to the user with a human-readable message, e.g. a
/// user variable assigned a value of the wrong type, or an assignment to an undeclared variable.
/// No stack trace in the text.
/// </summary>
public sealed class SequencerRuntimeException : Exception
{
    public SequencerRuntimeException(string message) : base(message) { }
}

/// <summary>Variable lookup for expression evaluation.</summary>
public interface IVariableContext
{
    bool TryGet(string name, out object? value);
}

/// <summary>
/// Holds the live value of every variable in a run: user-declared variables plus the built-ins. Fed
/// into SequencerExpressionService.Evaluate as its context, and mutated by Assign steps between
/// blocks (the kernel never mutates variables mid-block). UI-type variables are mirrored into their
/// SequencerVariable.CurrentValue (dispatched to the UI thread) so the Variables panel updates live.
/// </summary>
public sealed class VariableStore : IVariableContext
{
    public static readonly string[] BuiltinNames = { "step_number", "run_timestamp", "last_read_value" };

    private readonly Action<Action> _uiInvoke;
    /// <summary>
    /// Names are matched case-insensitively, so "Temp" and "temp" are the same variable, and a
    /// later declaration of either replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, Entry> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With no dispatcher given, UI updates run inline on the calling thread.
    /// </summary>
    public VariableStore(Action<Action>? uiInvoke = null) => _uiInvoke = uiInvoke ?? (a => a());

    /// <summary>Re-seed from the current variable declarations and a run start, so each run starts
    /// from every variable's declared initial value. Also (re)seeds one `<loopname>_index` read-only
    /// Int, starting at 0, per declared loop name.</summary>
    public void Reset(IEnumerable<SequencerVariable> variables, string runTimestampIso, IEnumerable<string>? loopNames = null)
    {
        // Cleared first so a variable deleted since the last run no longer resolves.
        _byName.Clear();
        foreach (var v in variables)
            if (!string.IsNullOrWhiteSpace(v.Name))
            {
                var e = new Entry { Def = v, Type = v.Type, Value = ParseInitial(v) };
                _byName[v.Name] = e;
                PushCurrent(e);
            }

        // Built-ins are seeded after user variables, so a user variable named step_number (or
        // <loop>_index) is replaced by the built-in and can no longer be assigned.
        SetBuiltinRaw("step_number", VariableType.Int, 0L);
        SetBuiltinRaw("run_timestamp", VariableType.String, runTimestampIso);
        SetBuiltinRaw("last_read_value", VariableType.String, "");
        if (loopNames != null)
            foreach (var name in loopNames)
                if (!string.IsNullOrWhiteSpace(name))
                    SetBuiltinRaw(name + "_index", VariableType.Int, 0L);
    }

    public bool TryGet(string name, out object? value)
    {
        if (_byName.TryGetValue(name, out var e)) { value = e.Value; return true; }
        value = null; return false;
    }

    /// <summary>True when <paramref name="name"/> is a declared (user) variable, as opposed to a
    /// built-in / device-read / <c>&lt;loopname&gt;_index</c>. Only declared variables may be written
    /// by an <c>Assign</c> step or an inline <c>&lt;&lt;abs name=EXPR&gt;&gt;</c> substitution.</summary>
    public bool IsUserVariable(string name) => _byName.TryGetValue(name, out var e) && e.Def != null;

    /// <summary>The declared type of a user variable, for validating an assigned value.</summary>
    public bool TryGetUserType(string name, out VariableType type)
    {
        if (_byName.TryGetValue(name, out var e) && e.Def != null) { type = e.Type; return true; }
        type = VariableType.String; return false;
    }

    /// <summary>Assign a user variable. The value is validated and coerced to the variable's DECLARED
    /// type: assigning into a declared key produces a value of that type regardless of how the RHS
    /// evaluated. Throws <see cref="SequencerRuntimeException"/> if the value can't be coerced, leaving
    /// the variable unchanged. Assigning to a built-in, an inline target, or an undeclared variable is
    /// a hard error.</summary>
    public void SetUser(string name, object? value)
    {
        // Built-ins and loop indices have no Def, so they fail here too.
        if (!_byName.TryGetValue(name, out var e) || e.Def == null)
            throw new SequencerRuntimeException("Variable '" + name + "' is not defined.");
        // Coerce throws before the store, so a bad value leaves both the variable and its UI
        // mirror unchanged.
        e.Value = Coerce(e.Type, value, name);
        PushCurrent(e);
    }

    public void SetBuiltin(string name, object? value)
    {
        // Names that Reset did not seed are ignored, not added.
        if (_byName.TryGetValue(name, out var e)) { e.Value = value; PushCurrent(e); }
    }

    private void SetBuiltinRaw(string name, VariableType type, object? value)
    {
        // A null Def is what marks an entry as non-user for IsUserVariable, SetUser and
        // PushCurrent.
        _byName[name] = new Entry { Def = null, Type = type, Value = value, ReadOnly = true };
    }

    private void PushCurrent(Entry e)
    {
        if (e.Def == null) return;
        // Formatted now, on the calling thread, so a later UI dispatch shows this value even if
        // the entry changes again before it runs.
        var s = SequencerExpressionService.Format(e.Value);
        var def = e.Def;
        _uiInvoke(() => def.CurrentValue = s);
    }

    private sealed class Entry
    {
        public SequencerVariable? Def;
        public VariableType Type;
        public object? Value;
        public bool ReadOnly;
    }

    /// <summary>Coerce an assigned value to the variable's declared type. Lenient where it is safe:
    /// an exactly-integral float for Int, and any number for Float (an Int widens). Rejects
    /// cross-type mismatches (a string/bool into a numeric variable, a non-integral float into an
    /// Int) with a descriptive exception. Bool↔1/0 is intentionally NOT accepted.</summary>
    private static object? Coerce(VariableType type, object? value, string name)
    {
        switch (type)
        {
            case VariableType.Bool:
                if (value is bool) return value;
                throw Mismatch(name, "bool", value);
            case VariableType.Int:
                if (value is bool) throw Mismatch(name, "int", value);
                // Int values are always stored as long, whatever integral type the expression
                // produced.
                if (value is long l) return l;
                if (value is int i) return (long)i;
                // A float whose value is already a (whole) number coerces to Int.
                if (value is double || value is float)
                {
                    var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // Tolerance absorbs floating-point noise on either side: 3.0000000001 and
                    // 2.9999999999 are stored as 3, while 2.5, NaN and infinity are rejected.
                    var whole = Math.Round(d);
                    if (!(Math.Abs(d - whole) <= 1e-9))
                        throw new SequencerRuntimeException($"Variable '{name}' is int but got the non-integer value {SequencerExpressionService.Format(value)}.");
                    return (long)whole;
                }
                throw Mismatch(name, "int", value);
            case VariableType.Float:
                // Float values are always stored as double; an Int result widens, so 4 becomes
                // 4.0.
                if (value is double dd) return dd;
                if (value is float ff) return (double)ff;
                if (value is long ll) return (double)ll;
                if (value is int ii) return (double)ii;
                throw Mismatch(name, "float", value);
            default: // String
                // A null value matches no accepted type, so it is rejected for every declared
                // type.
                return value is string s ? s : throw Mismatch(name, "string", value);
        }
    }

    // Uniform mismatch error for an explicit Assign.
    private static SequencerRuntimeException Mismatch(string name, string type, object? value)
    {
        return new SequencerRuntimeException($"Variable '{name}' is {type} but the result was '{SequencerExpressionService.Format(value)}'.");
    }

    /// <summary>
    /// Unparsable or missing initial values fall back to false, 0, 0.0 or an empty string rather
    /// than failing the run.
    /// </summary>
    private static object? ParseInitial(SequencerVariable v)
    {
        switch (v.Type)
        {
            case VariableType.Bool:
                // Only "True" in any casing gives true; "1" or "yes" give false.
                return string.Equals(v.InitialValue, "True", StringComparison.OrdinalIgnoreCase);
            case VariableType.Int:
                // Invariant integer parsing: "1.0" and "1,000" don't parse and fall back to 0.
                return long.TryParse(v.InitialValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0L;
            case VariableType.Float:
                // Invariant culture, so "1.5" parses, but "1,5" gives 0.0.
                return double.TryParse(v.InitialValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
            default:
                return v.InitialValue ?? string.Empty;
        }
    }
}
