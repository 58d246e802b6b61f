/*
 * Immutable positional records holding display-ready text for one results screen, where only
 * counts, bar widths and the current or dominant flags stay typed, so all formatting happens
 * before a row is built.
 */
namespace NumerologyPro.Presentation.ViewModels;

public sealed record MonthRow(string Month, string NumberLabel, string Theme, string Note);
public sealed record KarmicRow(string Kind, string Label, string Meaning);
public sealed record LifeCycleRow(string AgeRange, string Years, string Pinnacle, string Challenge, string Theme, bool IsCurrent);
/// <summary>
/// Expected is text beside the integer Count, so any numeric comparison between them must happen
/// before construction.
/// </summary>
public sealed record InclusionRow(string Digit, int Count, string Expected, string Intensity, string Note, double BarWidth);
public sealed record PlaneRow(string Label, int Count, string ReducedValue, string Letters, double BarWidth, string Guide, bool IsDominant);
public sealed record BridgeRow(string Name, string ValueLabel, string Note);
