/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the practitioner's brand and the
 * disclaimer printed on every report.
 */
namespace FortuneKit.Application.Operations;

public sealed record PractitionerProfile(string Brand, string Disclaimer);
