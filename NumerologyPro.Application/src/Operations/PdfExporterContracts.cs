/*
 * The PDF exporters' contracts that the shell and App call and NumerologyPro.Pdf implements:
 * one interface per report with its request and result records (the universal calendar's and the
 * takujitsu request live in CalendarPdfTypes.cs). Each result reports the written file's
 * path, size in bytes, page count read back from the file, creation time and a message.
 */
using FortuneKit.Application.Operations;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Application.Operations;

public interface IUniversalCalendarPdfExporter
{
    UniversalCalendarPdfResult Export(UniversalCalendarPdfRequest request);
}

public interface ITakujitsuReportPdfExporter
{
    TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request);
}

/// <summary>RecommendedCount is the number of ◎ and ○ candidate days.</summary>
public sealed record TakujitsuReportPdfResult(
    string OutputPath, long BytesWritten, int PageCount, int RecommendedCount, DateTimeOffset CreatedAt, string Message);

public interface IKaiunTechoPdfExporter
{
    KaiunTechoPdfResult Export(KaiunTechoPdfRequest request);
}

/// <summary>年間開運手帳：Year の1年分。</summary>
public sealed record KaiunTechoPdfRequest(
    string CustomerName,
    int Year,
    NumerologyChart PersonChart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record KaiunTechoPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IMonthlyDeepReportPdfExporter
{
    MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request);
}

/// <summary>月間深掘りレポート：PersonChart はその月の1日を基準に計算したもの。</summary>
public sealed record MonthlyDeepReportPdfRequest(
    string CustomerName,
    int Year,
    int Month,
    NumerologyChart PersonChart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record MonthlyDeepReportPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IRuleSetComparisonPdfExporter
{
    RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request);
}

/// <summary>流派1つ分の計算結果（数は表示用の文字列）。</summary>
public sealed record RuleSetComparisonPdfEntry(
    string RuleSetId,
    string DisplayName,
    string Category,
    string Description,
    string LifePath,
    string Expression,
    string SoulUrge,
    string Personality,
    string Birthday,
    string Maturity,
    string KarmicDebts,
    string DifferenceMemo);

/// <summary>Entries[0] is the baseline the others are compared with.</summary>
public sealed record RuleSetComparisonPdfRequest(
    string CustomerName,
    IReadOnlyList<RuleSetComparisonPdfEntry> Entries,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record RuleSetComparisonPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IFamilyMatrixPdfExporter
{
    FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request);
}

public sealed record FamilyMatrixMember(string DisplayName, NumerologyChart Chart);

/// <summary>家族相性マトリクス：3〜6名。</summary>
public sealed record FamilyMatrixPdfRequest(
    string FamilyName,
    IReadOnlyList<FamilyMatrixMember> Members,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>PairCount is the number of member pairs scored.</summary>
public sealed record FamilyMatrixPdfResult(
    string OutputPath, long BytesWritten, int PageCount, int PairCount, DateTimeOffset CreatedAt, string Message);
