// Stands in for QuestPDF's layout engine (the QuestPDF package is not served here): lays the
// descriptor tree out as a MigraDoc document and renders it to PDF with MigraDocCore/PdfSharpCore.
// Header and footer repeat on every page; the body starts below the header and ends above the
// footer, whose heights are measured first.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using QuestPDF.Fluent;
using SixLabors.ImageSharp.PixelFormats;
using MigraDocument = MigraDocCore.DocumentObjectModel.Document;
using MigraColor = MigraDocCore.DocumentObjectModel.Color;
using MigraUnit = MigraDocCore.DocumentObjectModel.Unit;

namespace QuestPDF;

internal static class PdfWriter
{
    private static readonly object Gate = new();
    private static bool _ready;

    /// <summary>Where a slot's content goes: its width in points, the indents, alignment and
    /// background it inherits, and the table cell it sits in, if any.</summary>
    private sealed record Place(double Width, double MaxHeight, double Left = 0, double Right = 0,
        ParagraphAlignment Align = ParagraphAlignment.Left, MigraColor? Shade = null,
        double ShadeLeft = 0, double ShadeRight = 0, Cell? Cell = null);

    public static void Write(Fluent.Document document, string path)
    {
        // One document at a time: the font and image settings of PdfSharpCore are global.
        lock (Gate)
        {
            if (!_ready)
            {
                ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
                GlobalFontSettings.FontResolver = new FallbackFontResolver();
                _ready = true;
            }
            Render(document).Save(path);
        }
    }

    private static PdfDocumentRenderer Render(Fluent.Document document)
    {
        // The text style of the first page is the document's.
        var pdf = NewDocument(document.Pages.FirstOrDefault());
        foreach (var page in document.Pages)
        {
            var section = pdf.AddSection();
            var setup = section.PageSetup;
            setup.PageWidth = MigraUnit.FromPoint(page.PageSize.Width);
            setup.PageHeight = MigraUnit.FromPoint(page.PageSize.Height);
            double margin = page.MarginPoints, width = page.PageSize.Width - 2 * margin;
            double headerHeight = Measure(page, page.HeaderSlot, width);
            double footerHeight = Measure(page, page.FooterSlot, width);
            setup.LeftMargin = setup.RightMargin = setup.HeaderDistance = setup.FooterDistance = MigraUnit.FromPoint(margin);
            setup.TopMargin = MigraUnit.FromPoint(margin + headerHeight);
            setup.BottomMargin = MigraUnit.FromPoint(margin + footerHeight);

            double bodyHeight = page.PageSize.Height - 2 * margin - headerHeight - footerHeight;
            Render(page.HeaderSlot, section.Headers.Primary.Elements, new Place(width, bodyHeight));
            Render(page.ContentSlot, section.Elements, new Place(width, bodyHeight));
            Render(page.FooterSlot, section.Footers.Primary.Elements, new Place(width, bodyHeight));
        }

        var renderer = new PdfDocumentRenderer(true) { Document = pdf };
        renderer.RenderDocument();
        return renderer;
    }

    private static MigraDocument NewDocument(PageDescriptor? page)
    {
        var pdf = new MigraDocument();
        var style = page?.TextStyle ?? new();
        var normal = pdf.Styles[StyleNames.Normal];
        normal.Font.Name = style.Family;
        normal.Font.Size = style.Size;
        normal.Font.Color = ParseColor(style.Color);
        return pdf;
    }

    /// <summary>Height in points of a header or footer, from laying it out alone on a tall page.</summary>
    private static double Measure(PageDescriptor page, Fluent.Container slot, double width)
    {
        if (slot.Child is null) return 0;
        var probe = NewDocument(page);
        var section = probe.AddSection();
        section.PageSetup.PageWidth = MigraUnit.FromPoint(width);
        section.PageSetup.PageHeight = MigraUnit.FromPoint(10000);
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = 0;
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin = 0;
        Render(slot, section.Elements, new Place(width, 10000));
        var renderer = new DocumentRenderer(probe);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1)
            .Select(info => info.LayoutInfo.ContentArea.Y.Point + info.LayoutInfo.ContentArea.Height.Point)
            .DefaultIfEmpty(0).Max();
    }

    private static void Render(Fluent.Container slot, DocumentElements flow, Place place)
    {
        switch (slot.Child)
        {
            case Spacing s:
                if (s.Top > 0) AddSpacer(flow, s.Top, place);
                Render(s.Inner, flow, place with
                {
                    Width = place.Width - s.Left - s.Right,
                    Left = place.Left + s.Left,
                    Right = place.Right + s.Right,
                });
                if (s.Bottom > 0) AddSpacer(flow, s.Bottom, place);
                break;
            case Shade shade:
                // Inside a table cell the cell itself is shaded; elsewhere the paragraphs and
                // tables below are, out to the indents of this point.
                if (place.Cell is not null)
                {
                    place.Cell.Shading.Color = ParseColor(shade.Color);
                    Render(shade.Inner, flow, place);
                }
                else
                {
                    Render(shade.Inner, flow, place with
                    {
                        Shade = ParseColor(shade.Color), ShadeLeft = place.Left, ShadeRight = place.Right,
                    });
                }
                break;
            case Align align:
                if (align.Middle == true && place.Cell is not null)
                    place.Cell.VerticalAlignment = VerticalAlignment.Center;
                Render(align.Inner, flow, align.Horizontal switch
                {
                    HorizontalAlign.Right => place with { Align = ParagraphAlignment.Right },
                    HorizontalAlign.Center => place with { Align = ParagraphAlignment.Center },
                    _ => place,
                });
                break;
            case ColumnDescriptor column:
                foreach (var item in column.Items) Render(item, flow, place);
                break;
            case RowDescriptor row:
                AddGrid(flow, place, row.Items.Select(i => (i.Constant, i.Width)).ToList(),
                    row.Items.Select(i => i.Slot).ToList());
                break;
            case TableDescriptor table:
                AddGrid(flow, place, table.Columns.Widths, table.Cells);
                break;
            case TextDescriptor text:
                AddText(AddParagraph(flow, place), text);
                break;
            case ImageDescriptor image:
                AddImage(AddParagraph(flow, place), image, place);
                break;
            case LineDescriptor line:
                var rule = AddParagraph(flow, place);
                rule.Format.LineSpacingRule = LineSpacingRule.Exactly;
                rule.Format.LineSpacing = MigraUnit.FromPoint(line.Thickness);
                rule.Format.Font.Size = 1;
                rule.Format.Borders.Bottom.Width = MigraUnit.FromPoint(line.Thickness);
                rule.Format.Borders.Bottom.Color = ParseColor(line.Color);
                break;
        }
    }

    private static Paragraph AddParagraph(DocumentElements flow, Place place)
    {
        var paragraph = flow.AddParagraph();
        paragraph.Format.Alignment = place.Align;
        paragraph.Format.LeftIndent = MigraUnit.FromPoint(place.Left);
        paragraph.Format.RightIndent = MigraUnit.FromPoint(place.Right);
        if (place.Shade is { } shade)
        {
            // The text keeps its padding; the shading reaches out past it to where the
            // background was set.
            paragraph.Format.Shading.Color = shade;
            paragraph.Format.Borders.DistanceFromLeft = MigraUnit.FromPoint(place.Left - place.ShadeLeft);
            paragraph.Format.Borders.DistanceFromRight = MigraUnit.FromPoint(place.Right - place.ShadeRight);
        }
        return paragraph;
    }

    /// <summary>An empty paragraph exactly <paramref name="height"/> points high.</summary>
    private static void AddSpacer(DocumentElements flow, double height, Place place)
    {
        var spacer = AddParagraph(flow, place);
        spacer.Format.LineSpacingRule = LineSpacingRule.Exactly;
        spacer.Format.LineSpacing = MigraUnit.FromPoint(height);
        spacer.Format.Font.Size = 1;
    }

    private static void AddText(Paragraph paragraph, TextDescriptor text)
    {
        // An empty text still takes one line, at its own size.
        if (text.Spans.All(s => s.Kind == SpanKind.Text && s.Text.Length == 0) && text.Spans[0].Size is { } emptySize)
            paragraph.Format.Font.Size = emptySize;
        for (int i = 0; i < text.Spans.Count; i++)
        {
            var span = text.Spans[i];
            var run = paragraph.AddFormattedText();
            if (span.IsBold) run.Bold = true;
            if (span.Size is { } size) run.Size = size;
            if (span.Color is { } color) run.Color = ParseColor(color);
            if (span.Kind == SpanKind.PageNumber) run.AddPageField();
            else if (span.Kind == SpanKind.TotalPages) run.AddNumPagesField();
            else
            {
                // A line break that ends the whole text would only add an empty line.
                var value = i == text.Spans.Count - 1 ? span.Text.TrimEnd('\n') : span.Text;
                var lines = value.Split('\n');
                for (int l = 0; l < lines.Length; l++)
                {
                    if (l > 0) run.AddLineBreak();
                    if (lines[l].Length > 0) run.AddText(lines[l]);
                }
            }
        }
    }

    private static void AddImage(Paragraph paragraph, ImageDescriptor image, Place place)
    {
        var info = SixLabors.ImageSharp.Image.Identify(image.Png);
        double width = place.Width, height = width * info.Height / info.Width;
        if (image.FitsPage && height > place.MaxHeight)
        {
            height = place.MaxHeight;
            width = height * info.Width / info.Height;
        }
        var png = image.Png;
        var shape = paragraph.AddImage(ImageSource.FromBinary(Guid.NewGuid().ToString("N"), () => png, 100));
        shape.Width = MigraUnit.FromPoint(width);
        shape.Height = MigraUnit.FromPoint(height);
    }

    /// <summary>A row or table: a MigraDoc table whose constant columns keep their points and
    /// whose relative columns share the rest, filled with the cells row by row.</summary>
    private static void AddGrid(DocumentElements flow, Place place, IReadOnlyList<(bool Constant, float Width)> columns,
        IReadOnlyList<Fluent.Container> cells)
    {
        if (columns.Count == 0) return;
        double fixedWidth = columns.Where(c => c.Constant).Sum(c => c.Width);
        double shares = columns.Where(c => !c.Constant).Sum(c => c.Width);
        double free = Math.Max(0, place.Width - fixedWidth);
        var widths = columns.Select(c => c.Constant ? c.Width : shares > 0 ? free * c.Width / shares : 0).ToArray();

        var table = flow.AddTable();
        table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = 0;
        table.Rows.LeftIndent = MigraUnit.FromPoint(place.Shade is null ? place.Left : place.ShadeLeft);
        for (int i = 0; i < widths.Length; i++)
        {
            var column = table.AddColumn(MigraUnit.FromPoint(widths[i]));
            // Under a background the table spans the shaded width; the padding becomes the
            // first and last columns' inner padding.
            if (place.Shade is not null && i == 0)
            {
                column.LeftPadding = MigraUnit.FromPoint(place.Left - place.ShadeLeft);
                column.Width = MigraUnit.FromPoint(column.Width.Point + column.LeftPadding.Point);
            }
            if (place.Shade is not null && i == widths.Length - 1)
            {
                column.RightPadding = MigraUnit.FromPoint(place.Right - place.ShadeRight);
                column.Width = MigraUnit.FromPoint(column.Width.Point + column.RightPadding.Point);
            }
        }
        if (place.Shade is { } shade) table.Shading.Color = shade;

        Row? row = null;
        for (int i = 0; i < cells.Count; i++)
        {
            if (i % widths.Length == 0) row = table.AddRow();
            var cell = row!.Cells[i % widths.Length];
            Render(cells[i], cell.Elements, new Place(widths[i % widths.Length], place.MaxHeight, Cell: cell));
        }
    }

    private static MigraColor ParseColor(string hex)
    {
        var digits = hex.TrimStart('#');
        if (digits.Length == 3) digits = string.Concat(digits.Select(c => $"{c}{c}"));
        uint argb = Convert.ToUInt32(digits, 16);
        return new MigraColor(digits.Length == 6 ? 0xFF000000 | argb : argb);
    }

    /// <summary>Resolves the family the caller names when the machine has it, else Arial or
    /// DejaVu Sans, else whatever TrueType font the default resolver falls back on.</summary>
    private sealed class FallbackFontResolver : IFontResolver
    {
        private readonly FontResolver _exact = new() { NullIfFontNotFound = true };
        private readonly FontResolver _any = new();

        public string DefaultFontName => _exact.DefaultFontName;

        public byte[] GetFont(string faceName) => _exact.GetFont(faceName);

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new[] { familyName, "Arial", "DejaVu Sans" }
                .Select(family => _exact.ResolveTypeface(family, isBold, isItalic))
                .FirstOrDefault(info => info is not null)
            ?? _any.ResolveTypeface(familyName, isBold, isItalic);
    }
}
