/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): a report design theme as the
 * settings screen lists it (id and display name).
 */
namespace FortuneKit.Application.Operations;

public sealed record ReportDesignThemeInfo(string Id, string DisplayName);
