namespace NumerologyPro.Application.Readings;

// 規則セット比較表の1行 DTO。
public sealed record RuleSetComparisonRowDto(
    string RuleSetId,
    string DisplayName,
    string LifePath,
    string Expression,
    string SoulUrge,
    string Personality,
    string Birthday,
    string Maturity,
    string KarmicDebts,
    string DifferenceMemo);
