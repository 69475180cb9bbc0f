// Stands in for QuestPDF.Helpers (the QuestPDF package is not served here): page sizes in points
// and the grey colours the program names, as hex strings.
namespace QuestPDF.Helpers;

public sealed record PageSize(float Width, float Height)
{
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.4f, 842f);
}

public static class Colors
{
    public static class Grey
    {
        public const string Lighten4 = "#F5F5F5";
        public const string Lighten3 = "#EEEEEE";
        public const string Lighten2 = "#E0E0E0";
        public const string Medium = "#9E9E9E";
    }
}
