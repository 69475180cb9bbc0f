// Stands in for QuestPDF.Fluent (the QuestPDF package is not served here): the calls build a small
// tree of descriptors, and GeneratePdf hands it to PdfWriter, which lays it out with MigraDoc.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = new();

    /// <summary>
    /// The handler runs here at once, so errors in it surface from Create; QuestPDF instead keeps
    /// the handler and runs it only when the document is generated.
    /// </summary>
    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        Pages.Add(page);
    }

    public void GeneratePdf(string path) => PdfWriter.Write(this, path);
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal TextStyle TextStyle { get; private set; } = new();
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value, Unit unit) => MarginPoints = unit == Unit.Centimetre ? value * 72 / 2.54f : value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);
    public Container Header() => HeaderSlot;
    public Container Content() => ContentSlot;
    public Container Footer() => FooterSlot;
}

/// <summary>A slot that holds one element: a wrapper (padding, background, alignment) around an
/// inner slot, or content (column, row, table, text, image, line).</summary>
public sealed class Container
{
    internal object? Child { get; private set; }

    /// <summary>
    /// A second call on the same slot quietly replaces the first child here, unlike QuestPDF, which
    /// throws a DocumentComposeException when a single-child container is given another child.
    /// </summary>
    private T Set<T>(T child) where T : notnull { Child = child; return child; }
    private Container Wrap(Func<Container, object> wrapper) { var inner = new Container(); Set(wrapper(inner)); return inner; }

    public Container Padding(float all) => Wrap(inner => new Spacing(all, all, all, all, inner));
    public Container PaddingTop(float top) => Wrap(inner => new Spacing(0, top, 0, 0, inner));
    public Container PaddingBottom(float bottom) => Wrap(inner => new Spacing(0, 0, 0, bottom, inner));
    public Container PaddingVertical(float vertical) => Wrap(inner => new Spacing(0, vertical, 0, vertical, inner));
    public Container Background(string color) => Wrap(inner => new Shade(color, inner));
    public Container AlignRight() => Wrap(inner => new Align(HorizontalAlign.Right, null, inner));
    public Container AlignCenter() => Wrap(inner => new Align(HorizontalAlign.Center, null, inner));
    public Container AlignMiddle() => Wrap(inner => new Align(null, true, inner));

    public void Column(Action<ColumnDescriptor> handler) => handler(Set(new ColumnDescriptor()));
    public void Row(Action<RowDescriptor> handler) => handler(Set(new RowDescriptor()));
    public void Table(Action<TableDescriptor> handler) => handler(Set(new TableDescriptor()));
    public TextSpanDescriptor Text(string text) => Set(new TextDescriptor()).Span(text);
    public void Text(Action<TextDescriptor> handler) => handler(Set(new TextDescriptor()));
    public ImageDescriptor Image(byte[] png) => Set(new ImageDescriptor(png));
    public LineDescriptor LineHorizontal(float thickness) => Set(new LineDescriptor(thickness));
}

internal enum HorizontalAlign { Left, Center, Right }
internal sealed record Spacing(float Left, float Top, float Right, float Bottom, Container Inner);
internal sealed record Shade(string Color, Container Inner);
internal sealed record Align(HorizontalAlign? Horizontal, bool? Middle, Container Inner);

public sealed class ColumnDescriptor
{
    internal List<Container> Items { get; } = new();

    public Container Item() { var item = new Container(); Items.Add(item); return item; }
}

public sealed class RowDescriptor
{
    /// <summary>Each item with its width: constant in points, or relative (a share of what the
    /// constant items leave).</summary>
    internal List<(bool Constant, float Width, Container Slot)> Items { get; } = new();

    public Container ConstantItem(float width) => Add(true, width);
    public Container RelativeItem(float size = 1) => Add(false, size);

    private Container Add(bool constant, float width) { var slot = new Container(); Items.Add((constant, width, slot)); return slot; }
}

public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal List<Container> Cells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
    public Container Cell() { var cell = new Container(); Cells.Add(cell); return cell; }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<(bool Constant, float Width)> Widths { get; } = new();

    public void ConstantColumn(float width) => Widths.Add((true, width));
    public void RelativeColumn(float size = 1) => Widths.Add((false, size));
}

public sealed class TextDescriptor
{
    internal List<TextSpanDescriptor> Spans { get; } = new();

    public TextSpanDescriptor Span(string text) => Add(new TextSpanDescriptor(SpanKind.Text, text));
    public TextSpanDescriptor Line(string text) => Span(text + "\n");
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor(SpanKind.PageNumber, ""));
    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor(SpanKind.TotalPages, ""));

    private TextSpanDescriptor Add(TextSpanDescriptor span) { Spans.Add(span); return span; }
}

internal enum SpanKind { Text, PageNumber, TotalPages }

public sealed class TextSpanDescriptor
{
    internal SpanKind Kind { get; }
    internal string Text { get; }
    internal bool IsBold { get; private set; }
    internal float? Size { get; private set; }
    internal string? Color { get; private set; }

    internal TextSpanDescriptor(SpanKind kind, string text) { Kind = kind; Text = text; }

    public TextSpanDescriptor Bold() { IsBold = true; return this; }
    // The PDF fonts have no semi-bold face, so it is drawn bold.
    public TextSpanDescriptor SemiBold() => Bold();
    public TextSpanDescriptor FontSize(float size) { Size = size; return this; }
    public TextSpanDescriptor FontColor(string color) { Color = color; return this; }
}

public sealed class ImageDescriptor
{
    internal byte[] Png { get; }
    /// <summary>False: as wide as the space (FitWidth); true: also no taller than a page (FitArea).</summary>
    internal bool FitsPage { get; private set; }

    internal ImageDescriptor(byte[] png) => Png = png;

    public void FitWidth() => FitsPage = false;
    public void FitArea() => FitsPage = true;
}

public sealed class LineDescriptor
{
    internal float Thickness { get; }
    internal string Color { get; private set; } = "#000000";

    internal LineDescriptor(float thickness) => Thickness = thickness;

    public void LineColor(string color) => Color = color;
}
