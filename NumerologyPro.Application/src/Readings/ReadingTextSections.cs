/*
 * Walks the text line by line, opening a section at each heading line and gathering the lines
 * below it as that section's trimmed body; text before the first heading belongs to no section.
 */
namespace NumerologyPro.Application.Readings;

/// <summary>
/// 本文（draft_text）を「【見出し】」で始まる節に分割する 純関数（立ち位置設計§4.8）。
/// PresentationScriptBuilder から使う。
/// </summary>
public static class ReadingTextSections
{
    public static IEnumerable<(string Heading, string Body)> Split(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        string? heading = null;
        var body = new System.Text.StringBuilder();
        foreach (var line in lines)
        {
            // A heading line starts with 【 and has 】 anywhere.
            if (line.StartsWith('【') && line.Contains('】'))
            {
                if (heading != null) yield return (heading, body.ToString().Trim());
                heading = line.Trim();
                body.Clear();
            }
            else
            {
                body.AppendLine(line);
            }
        }
        if (heading != null) yield return (heading, body.ToString().Trim());
    }
}
