/*
 * Immutable chart point: two text labels, a numeric BarHeight, and an IsCurrent flag.
 */
namespace NumerologyPro.Presentation.ViewModels;

public sealed record BarPoint(string AxisLabel, string ValueLabel, double BarHeight, bool IsCurrent);
