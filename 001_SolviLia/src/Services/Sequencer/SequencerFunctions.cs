/*
 * Builds a fixed, in-memory catalog of expression helpers for display and insertion, plus a lookup
 * set of their names. Each entry is made through one factory so its insert text always matches its
 * signature. The entries are arranged into ordered category groups, and the name set is computed
 * once from those groups when the class is first used. Nothing here evaluates the helpers; the
 * signature, description and example strings are display text only.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviLia.Services.Sequencer;

/// <summary>A single SMP expression helper: lookup name, call signature, doc line, example, and the
/// token to insert when the user double-clicks it.</summary>
public sealed record SeqFunctionInfo(string Name, string Signature, string Description, string Example, string Insert);

/// <summary>A grouped category of SMP helpers.</summary>
public sealed record SeqFunctionGroup(string Category, IReadOnlyList<SeqFunctionInfo> Functions);

/// <summary>
/// Canonical catalog of the SMP (State-Machine Programming) expression helpers,
/// grouped into Numeric, Boolean, String and DAQ categories.
/// </summary>
public static class SequencerFunctions
{
    /// <summary>
    /// Passes the signature through as the insert token, so choosing an entry inserts the full call
    /// text with placeholder argument names. For example, "clamp" inserts "clamp(val, min, max)",
    /// not just "clamp", and the user then replaces val, min and max. The catalog has no way to
    /// give an entry a different insert text without bypassing this helper.
    /// </summary>
    private static SeqFunctionInfo F(string name, string sig, string desc, string example)
        => new(name, sig, desc, example, sig);

    /// <summary>
    /// Holds four groups in display order: Numeric with 9 entries, Boolean with 4, String with 13
    /// and DAQ with 7, for 33 in all. Within each group, entries keep the order listed here. The
    /// example strings such as "round(2.6) → 3" are shown as written and never run. Static
    /// initializers run in textual order, so this field must stay above Names, which reads it.
    /// </summary>
    public static readonly IReadOnlyList<SeqFunctionGroup> Groups = new List<SeqFunctionGroup>
    {
        new SeqFunctionGroup("Numeric", new List<SeqFunctionInfo>
        {
            F("abs",   "abs(x)",              "Absolute value",                   "abs(-3) → 3"),
            F("round", "round(x)",            "Round to nearest integer",         "round(2.6) → 3"),
            F("floor", "floor(x)",            "Round down",                       "floor(2.9) → 2"),
            F("ceil",  "ceil(x)",             "Round up",                         "ceil(2.1) → 3"),
            F("min",   "min(a, b)",           "Minimum of two values",            "min(3, 5) → 3"),
            F("max",   "max(a, b)",           "Maximum of two values",            "max(3, 5) → 5"),
            F("clamp", "clamp(val, min, max)","Clamp between min and max",        "clamp(v*3.3/1023, 0, 3.3)"),
            F("to_float", "to_float(x)",      "Convert int/string to float",      "to_float(\"2.5\") → 2.5"),
            F("to_int",   "to_int(x)",        "Convert to int (truncates)",       "to_int(2.9) → 2"),
        }),

        new SeqFunctionGroup("Boolean", new List<SeqFunctionInfo>
        {
            F("not", "not(x)",     "Logical NOT",            "not(ready)"),
            F("and", "and(a, b)",  "Logical AND",            "and(a, b)"),
            F("or",  "or(a, b)",   "Logical OR",             "or(a, b)"),
            F("to_bool", "to_bool(x)", "Convert to bool (0 / false / \"false\" = false)", "to_bool(1) → True"),
        }),

        new SeqFunctionGroup("String", new List<SeqFunctionInfo>
        {
            F("length",       "length(s)",                   "Number of characters",             "length(\"abc\") → 3"),
            F("contains",     "contains(s, sub)",            "True if s contains sub",           "contains(last_read_value, \"0x4F\")"),
            F("substring",    "substring(s, start, len)",    "Extract portion of string",        "substring(s, 0, 4)"),
            F("to_upper",     "to_upper(s)",                 "Convert to uppercase",             "to_upper(\"ab\") → \"AB\""),
            F("to_lower",     "to_lower(s)",                 "Convert to lowercase",             "to_lower(\"AB\") → \"ab\""),
            F("trim",         "trim(s)",                     "Remove leading/trailing whitespace","trim(\" a \") → \"a\""),
            F("concat",       "concat(a, b)",                "Concatenate two strings",          "concat(\"V=\", value)"),
            F("starts_with",  "starts_with(s, prefix)",      "True if s starts with prefix",     "starts_with(s, \"0x\")"),
            F("ends_with",    "ends_with(s, suffix)",        "True if s ends with suffix",       "ends_with(s, \"55\")"),
            F("replace",      "replace(s, old, new)",        "Replace all occurrences",          "replace(s, \" \", \"\")"),
            F("byte_at",      "byte_at(s, index)",           "Byte at index of a hex string",    "byte_at(value, 0) == 0x9F"),
            F("byte_count",   "byte_count(s)",               "Count bytes in a hex string",      "byte_count(\"0x01,0x02\") → 2"),
            F("to_hex",       "to_hex(val)",                 "Integer to hex string",            "to_hex(255) → \"0xFF\""),
        }),

        new SeqFunctionGroup("DAQ", new List<SeqFunctionInfo>
        {
            F("daq_max",          "daq_max(channel)",              "Maximum voltage in buffer",       "daq_max(1)"),
            F("daq_min",          "daq_min(channel)",              "Minimum voltage in buffer",       "daq_min(1)"),
            F("daq_mean",         "daq_mean(channel)",             "Average voltage",                 "daq_mean(1) > 2.5"),
            F("daq_rms",          "daq_rms(channel)",              "RMS value",                       "daq_rms(1)"),
            F("daq_peak_to_peak", "daq_peak_to_peak(channel)",     "Max − Min",                       "daq_peak_to_peak(1) < 0.1"),
            F("daq_frequency",    "daq_frequency(channel)",        "Dominant frequency",              "daq_frequency(1) == 50.0"),
            F("daq_sample_count", "daq_sample_count(channel)",     "Number of samples captured",      "daq_sample_count(1)"),
        }),
    };

    /// <summary>
    /// Flattens every group's entries into one set of names using OrdinalIgnoreCase, so "ABS",
    /// "Abs" and "abs" all match the "abs" entry. ToHashSet drops duplicates without error, so if
    /// two entries ever shared a name, the set would hold one copy and have fewer members than the
    /// catalog has entries. All 33 names listed now are distinct. Moving this field above Groups
    /// would make it read a null list and throw at type initialization.
    /// </summary>
    public static readonly IReadOnlySet<string> Names = Groups
        .SelectMany(g => g.Functions)
        .Select(f => f.Name)
        .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
}
