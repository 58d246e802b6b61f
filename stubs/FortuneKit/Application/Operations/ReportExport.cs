/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the reading report's request,
 * result and kinds, the exporter and previewer a product implements, the use case the shell calls
 * to export, and the saved chapter layout (order, visibility and one custom chapter) kept as JSON.
 */
using FortuneKit.Application.Startup;

namespace FortuneKit.Application.Operations;

/// <summary>鑑定書の種別。Natal は標準の総合鑑定書で、対応のない種別の既定でもある。</summary>
public enum ReportExportKind
{
    Natal,
    Summary,
    Annual,
    Compatibility,
    Business,
    Lifetime,
}

/// <summary>
/// 鑑定書1冊分の入力。SummaryLines は表のページが Group 名で拾う行、ChartSvgs は図のページが位置で拾う SVG。
/// Profile が null なら製品の既定ブランドを使う。Reserved は呼び出し側が常に null を渡す枠で、どの出力も読まない。
/// </summary>
public sealed record ReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    ReportExportKind Kind,
    PractitionerProfile? Profile,
    IReadOnlyList<string>? ChartSvgs,
    bool IsTrial,
    string? DayCalendarSvg = null,
    string? DayCalendarTitle = null,
    object? Reserved = null,
    string? DesignThemeId = null);

/// <summary>書き出したファイルの場所・大きさ・作成時刻と、画面に出す一文。</summary>
public sealed record ReportExportResultDto(string OutputPath, long BytesWritten, DateTimeOffset CreatedAt, string Message);

public interface IReadingReportExporter
{
    Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>出力と同じページを PNG 画像で返す（ファイルは作らない）。</summary>
public interface IReadingReportPreviewer
{
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>シェルの「PDF鑑定書を作成」。登録された鑑定書出力に渡す。</summary>
public sealed class ExportPdfReportUseCase(IReadingReportExporter exporter)
{
    public Task<ReportExportResultDto> ExecuteAsync(ReportExportRequest request, CancellationToken cancellationToken = default) =>
        exporter.ExportAsync(request, cancellationToken);
}

/// <summary>章1つの表示設定。Key は出力側の章キー。</summary>
public sealed record ReportChapterSetting(string Key, bool Enabled);

/// <summary>保存された章の並び（標準版・一生鑑定書）と、結びの前に入れる独自の章。</summary>
public sealed record ReportLayoutSettings(
    IReadOnlyList<ReportChapterSetting>? StandardChapters,
    IReadOnlyList<ReportChapterSetting>? LifetimeChapters,
    string? CustomChapterTitle,
    string? CustomChapterBody);

public interface IReportLayoutStore
{
    /// <summary>保存がなければ null。</summary>
    ReportLayoutSettings? Load();
}

/// <summary>A missing or unreadable file loads as null (no saved layout).</summary>
public sealed class JsonReportLayoutStore(string path) : IReportLayoutStore
{
    public ReportLayoutSettings? Load() => JsonFile.Read<ReportLayoutSettings>(path);
}
