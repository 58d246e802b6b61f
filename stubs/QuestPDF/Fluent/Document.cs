/*
 * Stand-in for QuestPDF (not served by the registry): the document and its page definitions.
 * Generation runs in two passes: first every page definition's content is split into physical
 * pages (the space left above its footer), so the page count is known; then each
 * page is drawn with its footer, into a PDF through SKDocument.CreatePdf or into PNG
 * images through a raster surface.
 */
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>ページ定義。Content() の中身は、入りきらなければ同じ定義の次ページへ流れる。</summary>
public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginValue;
    internal string? Color;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Slot ContentSlot = new(), FooterSlot = new();

    public void Size(PageSize pageSize) => PageSize = pageSize;

    /// <summary>Margin on all four sides, in points.</summary>
    public void Margin(float value) => MarginValue = value;

    public void PageColor(string color) => Color = color;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);

    public IContainer Content() => ContentSlot;

    public IContainer Footer() => FooterSlot;
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = [];
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
    }
}

public sealed class Document
{
    private readonly List<PageDescriptor> _pages;

    private Document(List<PageDescriptor> pages) => _pages = pages;

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var container = new DocumentContainer();
        handler(container);
        return new Document(container.Pages);
    }

    /// <summary>Writes the document as a PDF file, replacing any file at that path.</summary>
    public void GeneratePdf(string filePath)
    {
        var pages = Paginate();
        using var stream = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(stream) ?? throw new InvalidOperationException("PDF backend is not available.");
        for (var i = 0; i < pages.Count; i++)
        {
            var size = pages[i].Page.PageSize;
            DrawPage(pdf.BeginPage(size.Width, size.Height), pages[i], new PageState(i + 1, pages.Count));
            pdf.EndPage();
        }
        pdf.Close();
    }

    /// <summary>Every page as an encoded image (PNG), in page order, at settings.RasterDpi.</summary>
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
    {
        var pages = Paginate();
        // RasterDpi is the only setting read here. Every page is encoded as PNG at quality 90
        // whatever ImageFormat and ImageCompressionQuality say, whereas QuestPDF encodes in the
        // format and quality the settings name.
        var scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        for (var i = 0; i < pages.Count; i++)
        {
            var size = pages[i].Page.PageSize;
            using var surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            DrawPage(surface.Canvas, pages[i], new PageState(i + 1, pages.Count));
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            images.Add(data.ToArray());
        }
        return images;
    }

    private sealed record PhysicalPage(PageDescriptor Page, Element Body);

    private List<PhysicalPage> Paginate()
    {
        var result = new List<PhysicalPage>();
        foreach (var page in _pages)
        {
            var style = page.Style.Over(TextStyle.Root);
            page.ContentSlot.Prepare(style);
            page.FooterSlot.Prepare(style);
            var (width, height) = ContentArea(page);
            Element? rest = page.ContentSlot;
            do
            {
                var (head, next) = rest.Split(width, height, force: true);
                result.Add(new PhysicalPage(page, head ?? new Empty()));
                if (ReferenceEquals(next, rest)) break;
                rest = next;
            } while (rest is not null);
        }
        return result;
    }

    private static (float Width, float Height) ContentArea(PageDescriptor page)
    {
        var width = page.PageSize.Width - 2 * page.MarginValue;
        var height = page.PageSize.Height - 2 * page.MarginValue - page.FooterSlot.Measure(width).Height;
        return (width, height);
    }

    private static void DrawPage(SKCanvas canvas, PhysicalPage physical, PageState state)
    {
        var page = physical.Page;
        var m = page.MarginValue;
        TextElement.CurrentPage = state;
        var (width, height) = ContentArea(page);
        if (page.Color is not null)
        {
            using var paint = new SKPaint { Color = SKColor.Parse(page.Color) };
            canvas.DrawRect(0, 0, page.PageSize.Width, page.PageSize.Height, paint);
        }
        var content = SKRect.Create(m, m, width, height);
        canvas.Save();
        canvas.ClipRect(new SKRect(0, content.Top, page.PageSize.Width, content.Bottom + 1));
        physical.Body.Draw(canvas, content, state);
        canvas.Restore();
        var footerHeight = page.FooterSlot.Measure(width).Height;
        page.FooterSlot.Draw(canvas, SKRect.Create(m, page.PageSize.Height - m - footerHeight, width, footerHeight), state);
        TextElement.CurrentPage = null;
    }
}
