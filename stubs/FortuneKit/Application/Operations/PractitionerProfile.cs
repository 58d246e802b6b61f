/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the practitioner's brand and the
 * disclaimer printed on every report, with the name and contact the mail drafts sign with.
 */
namespace FortuneKit.Application.Operations;

public sealed record PractitionerProfile(string Brand, string Disclaimer)
{
    public string PractitionerName { get; init; } = string.Empty;
    public string Contact { get; init; } = string.Empty;
}
