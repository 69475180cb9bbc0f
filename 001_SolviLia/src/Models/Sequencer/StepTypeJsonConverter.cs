using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviLia.Models.Sequencer;

public sealed class StepTypeJsonConverter : JsonConverter<StepType>
{
    public override StepType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numbers map only when they match a defined member; any other number reads as None.
        if (reader.TokenType == JsonTokenType.Number)
            return reader.TryGetInt32(out var n) && Enum.IsDefined(typeof(StepType), n) ? (StepType)n : StepType.None;
        var s = reader.GetString();
        // Null, empty and unrecognised labels read as None instead of failing the load.
        if (string.IsNullOrEmpty(s)) return StepType.None;
        // Legacy enum label: old files serialize Check as "Assert".
        if (string.Equals(s, "Assert", StringComparison.OrdinalIgnoreCase)) return StepType.Check;
        return Enum.TryParse<StepType>(s, ignoreCase: true, out var v) ? v : StepType.None;
    }

    /// <summary>
    /// Names are written, not numbers, so files do not depend on enum values.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, StepType value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
