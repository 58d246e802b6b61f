/*
 * Requests, results and interfaces of the five premium PDF jobs written in NumerologyPro.Pdf:
 * the change (diff) report, the lecturer kit, the follow-up centre's letters, the day's session
 * prep sheet and the mail reading. Like the other PDF jobs, the profile, trial flag and design
 * theme are optional; every result says where the file went, its size and page count.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Application.Operations;

/// <summary>
/// EventsSincePrevious are the changes between the previous reading (PreviousReference) and this one
/// (CurrentReference), empty when HasPrevious is false; Timeline the changes of the months ahead.
/// </summary>
public sealed record DiffReportPdfRequest(
    string CustomerName,
    DateOnly PreviousReference,
    DateOnly CurrentReference,
    bool HasPrevious,
    IReadOnlyList<NumerologyChangeEvent> EventsSincePrevious,
    IReadOnlyList<NumerologyChangeEvent> Timeline,
    string CockpitSnapshot,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record DiffReportPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IDiffReportPdfExporter
{
    DiffReportPdfResult Export(DiffReportPdfRequest request);
}

/// <summary>講師キットの難易度。</summary>
public enum LecturerKitLevel
{
    Beginner,
    Intermediate
}

/// <summary>計算手順1つ。IsMasked の手順は氏名にかかわる導出を伏せてある。</summary>
public sealed record LecturerKitStepDto(int Index, string Title, string Rule, string Derivation, string Result, bool IsMasked);

public sealed record LecturerKitQuizDto(int Index, string Question, string Answer, string Explanation);

public sealed record LecturerKitFaqDto(string Question, string Answer);

/// <summary>The sample person appears only by birth date and gender; no name is printed.</summary>
public sealed record LecturerKitPdfRequest(
    string Title,
    DateOnly SampleBirthDate,
    Gender SampleGender,
    LecturerKitLevel Level,
    IReadOnlyList<LecturerKitStepDto> Steps,
    IReadOnlyList<LecturerKitFaqDto> Faqs,
    IReadOnlyList<LecturerKitQuizDto> Quiz,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record LecturerKitPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface ILecturerKitPdfExporter
{
    LecturerKitPdfResult Export(LecturerKitPdfRequest request);
}

/// <summary>フォローのお便り1通：顧客・今の周期の要約・期間内の変わり目・定型文（差し込み済み）。</summary>
public sealed record FollowUpLetterInput(
    string CustomerId,
    string DisplayName,
    string CockpitSummary,
    IReadOnlyList<NumerologyFollowUpEvent> Events,
    string Greeting,
    string Closing);

/// <summary>Letters for the customers with changes from Today to ToDate (Months ahead).</summary>
public sealed record FollowUpCenterPdfRequest(
    DateOnly Today,
    DateOnly ToDate,
    int Months,
    int CustomerCount,
    IReadOnlyList<FollowUpLetterInput> Letters,
    IReadOnlyList<string> SkippedCustomerNames,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record FollowUpCenterPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IFollowUpCenterPdfExporter
{
    FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request);
}

public sealed record PrepSheetPdfRequest(
    DateOnly TargetDate,
    IReadOnlyList<PrepSheetEntry> Entries,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record PrepSheetPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IPrepSheetPdfExporter
{
    PrepSheetPdfResult Export(PrepSheetPdfRequest request);
}

/// <summary>The mail draft with its filled greeting, closing and disclaimer.</summary>
public sealed record MailReadingPdfRequest(
    string CustomerName,
    string CategoryLabel,
    int TargetChars,
    string DraftText,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record MailReadingPdfResult(string OutputPath, long BytesWritten, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IMailReadingPdfExporter
{
    MailReadingPdfResult Export(MailReadingPdfRequest request);
}
