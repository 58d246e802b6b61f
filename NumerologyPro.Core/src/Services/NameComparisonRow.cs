using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services;

/// <summary>改名「前・後」を並べて比較する（UI整理用）。</summary>
public sealed record NameComparisonRow(
    string Item,
    string Before,
    string After,
    string Change);
