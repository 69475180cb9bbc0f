// Stands in for QuestPDF.Infrastructure (the QuestPDF package is not served here): the document
// container, the text style and the margin unit.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

public enum Unit { Point, Centimetre }

public sealed record TextStyle
{
    internal string Family { get; init; } = "Arial";
    internal float Size { get; init; } = 12;
    internal string Color { get; init; } = "#000000";

    public TextStyle FontFamily(string family) => this with { Family = family };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle FontColor(string color) => this with { Color = color };
}
