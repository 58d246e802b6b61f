/*
 * Declares immutable request and result records for PDF jobs. Optional profile, trial and theme
 * settings default to null or false.
 */
using NumerologyPro.Core.Domain;
using FortuneKit.Application.Operations;

namespace NumerologyPro.Application.Operations;

/// <summary>
/// 世界数暦 PDF の作成依頼。
/// </summary>
public sealed record UniversalCalendarPdfRequest(
    int Year,
    string OutputDirectory,
    CalculationProfile? CalcProfile = null,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Reports where the calendar PDF was written, its size in bytes and its page count.
/// </summary>
public sealed record UniversalCalendarPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>
/// Covers Days days starting at FromDate and carries the customer's NumerologyChart.
/// </summary>
public sealed record TakujitsuReportPdfRequest(
    string CustomerName,
    string EventType,
    DateOnly FromDate,
    int Days,
    NumerologyChart PersonChart,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);
