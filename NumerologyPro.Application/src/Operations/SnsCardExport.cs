/*
 * The SNS card image export as App and the shell call it: which template, size and colour, for
 * whose chart and which date, and where the PNG went. The images are drawn by the desktop part
 * (WPF imaging); their texts come from SnsContentBuilder's cards for the date.
 */
using FortuneKit.Application.Operations;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Application.Operations;

/// <summary>カードの型：1=今日の数字カード、2=今日カード（誕生日数）、3=運勢ダイヤル。</summary>
public enum SnsCardTemplateKind
{
    DayNumberCard,
    DayCard,
    FortuneDial
}

/// <summary>画像サイズ：正方形（1:1）・縦長（4:5）。</summary>
public enum SnsCardSizeKind
{
    Square,
    Portrait
}

/// <summary>配色：白地・紺地・生成り。</summary>
public enum SnsCardColorThemeKind
{
    White,
    Navy,
    Kinari
}

/// <summary>ExportWeek では Date から7日分を書き出す。</summary>
public sealed record SnsCardExportRequest(
    SnsCardTemplateKind Template,
    NumerologyChart Chart,
    DateOnly Date,
    SnsCardSizeKind Size,
    SnsCardColorThemeKind ColorTheme,
    PractitionerProfile Profile,
    string OutputDirectory);

/// <summary>OutputPath is empty when the image was not written; Message then says why.</summary>
public sealed record SnsCardExportResult(string OutputPath, DateOnly Date, string Message);

public interface ISnsCardImageExporter
{
    SnsCardExportResult Export(SnsCardExportRequest request);

    /// <summary>One card a day for the seven days from request.Date.</summary>
    IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request);
}
