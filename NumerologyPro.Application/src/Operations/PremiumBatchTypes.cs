/*
 * The premium batch's targets and report kinds. Kinds are parsed from a comma-separated list of
 * enum names or their Japanese labels; a blank list means every kind.
 */
using FortuneKit.Domain;

namespace NumerologyPro.Application.Operations;

/// <summary>一括量産の対象となる顧客（生年月日あり）。</summary>
public sealed record PremiumBatchTarget(string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, Gender Gender);

/// <summary>一括量産で作る帳票の種類。</summary>
public enum PremiumBatchKind
{
    KaiunTechoPdf,
    DiffReportPdf,
    MonthlyDeepReportPdf
}

public static class PremiumBatchKinds
{
    private static readonly IReadOnlyDictionary<string, PremiumBatchKind> Labels = new Dictionary<string, PremiumBatchKind>
    {
        ["開運手帳"] = PremiumBatchKind.KaiunTechoPdf,
        ["差分レポート"] = PremiumBatchKind.DiffReportPdf,
        ["月間深掘りレポート"] = PremiumBatchKind.MonthlyDeepReportPdf,
    };

    /// <summary>
    /// "KaiunTechoPdf, 月間深掘りレポート" gives both kinds once each, in the order written. A blank
    /// text gives every kind; an unknown name or a number is an error so that a typo never silently drops a report.
    /// </summary>
    public static IReadOnlyList<PremiumBatchKind> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Enum.GetValues<PremiumBatchKind>();
        var kinds = new List<PremiumBatchKind>();
        foreach (var token in text.Split(new[] { ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kind = Labels.TryGetValue(token, out var k) ? k
                : char.IsLetter(token[0]) && (Enum.TryParse<PremiumBatchKind>(token, ignoreCase: true, out k) || Enum.TryParse(token + "Pdf", true, out k)) && Enum.IsDefined(k) ? k
                : throw new ArgumentException($"不明な帳票の種類です: {token}（{string.Join("、", Labels.Keys)}）");
            if (!kinds.Contains(kind)) kinds.Add(kind);
        }
        return kinds;
    }
}
