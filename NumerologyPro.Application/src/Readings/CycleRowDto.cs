/*
 * One cycle-table row, each field held as text.
 */
namespace NumerologyPro.Application.Readings;

public sealed record CycleRowDto(string CycleType, string Period, string NumberLabel, string Theme, string Note);
