/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): font registration for the
 * reports, and a page count read back from a written PDF. EnsureRegistered registers each bundled
 * font file that exists under the family name the pages use; where none is shipped, the name is
 * left to the PDF engine, which takes an installed Japanese face in its place.
 */
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Drawing;

namespace FortuneKit.Pdf;

public static class PdfFonts
{
    private static readonly HashSet<string> Done = new(StringComparer.Ordinal);

    /// <summary>Registers each existing file once per process under familyName; missing files are skipped.</summary>
    public static void EnsureRegistered(string familyName, string fontDirectory, IEnumerable<string> fileNames)
    {
        lock (Done)
        {
            foreach (var name in fileNames)
            {
                var path = Path.Combine(fontDirectory, name);
                if (!File.Exists(path) || !Done.Add(familyName + "|" + Path.GetFullPath(path))) continue;
                using var stream = File.OpenRead(path);
                FontManager.RegisterFontWithCustomName(familyName, stream);
            }
        }
    }
}

public static partial class PdfPageCounter
{
    /// <summary>Counts the page objects (/Type /Page, not /Pages) in a PDF written without object streams.</summary>
    public static int Count(string pdfPath) =>
        PageObject().Count(Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath)));

    [GeneratedRegex(@"/Type\s*/Page(?![A-Za-z])")]
    private static partial Regex PageObject();
}
