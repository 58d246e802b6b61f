/*
 * Presentation mode: a full-screen board for talking a client through the chart. One of four
 * themes is shown at a time (core numbers, this year, the cycle flow, the universal numbers now),
 * each as a short list of heading and body cards built from the chart; the script tab holds the
 * presenter's script, cut from the reading text into chapters with minute budgets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Presentation.ViewModels;

public sealed partial class PresentationModeViewModel : ObservableObject
{
    /// <summary>
    /// Set only through SetChart; RebuildCards and RebuildScript read these two fields.
    /// </summary>
    private NumerologyChart? _chart;
    private string _readingText = string.Empty;

    /// <summary>
    /// The order here is the order of the theme tabs; SelectTheme receives one of these enum
    /// values.
    /// </summary>
    public IReadOnlyList<PresentationThemeOption> Themes { get; } =
    [
        new(PresentationTheme.CoreNumberBoard, "核心数ボード"),
        new(PresentationTheme.ThisYearFortune, "今年の運勢"),
        new(PresentationTheme.CycleFlow, "サイクルフロー"),
        new(PresentationTheme.UniversalNow, "ユニバーサル現在"),
    ];

    public IReadOnlyList<int> CourseOptions => PresentationScriptBuilder.AvailableCourseMinutes;

    [ObservableProperty] private PresentationTheme _selectedTheme = PresentationTheme.CoreNumberBoard;
    [ObservableProperty] private bool _isScriptTabSelected;
    /// <summary>
    /// Any change, from the UI or otherwise, rebuilds the script through OnCourseMinutesChanged,
    /// but the cards stay as they are.
    /// </summary>
    [ObservableProperty] private int _courseMinutes = 30;
    [ObservableProperty] private string _customerId = string.Empty;
    [ObservableProperty] private string _headline = "鑑定を実行するとプレゼン資料が表示されます。";
    [ObservableProperty] private IReadOnlyList<CockpitReadingSection> _cards = [];
    [ObservableProperty] private IReadOnlyList<ScriptChapter> _scriptChapters = [];

    /// <summary>
    /// Rebuilds both the cards and the script. A null reading text is stored as empty, which leaves
    /// ScriptChapters empty.
    /// </summary>
    public void SetChart(NumerologyChart? chart, string customerId, string readingText)
    {
        _chart = chart;
        _readingText = readingText ?? string.Empty;
        CustomerId = customerId;
        RebuildCards();
        RebuildScript();
    }

    [RelayCommand]
    private void SelectTheme(PresentationTheme theme)
    {
        // SelectedTheme has to be set before RebuildCards, because the switch reads it. Picking a
        // theme also leaves the script tab.
        SelectedTheme = theme;
        IsScriptTabSelected = false;
        RebuildCards();
    }

    [RelayCommand]
    private void ShowScriptTab() => IsScriptTabSelected = true;

    /// <summary>
    /// Generated hook for CourseMinutes; it recuts the same reading text into chapters for the new
    /// number of minutes.
    /// </summary>
    partial void OnCourseMinutesChanged(int value) => RebuildScript();

    private void RebuildScript() =>
        ScriptChapters = string.IsNullOrWhiteSpace(_readingText) ? [] : PresentationScriptBuilder.Build(_readingText, CourseMinutes);

    private void RebuildCards()
    {
        // Without a chart, the cards are cleared but Headline keeps its current text.
        if (_chart is null) { Cards = []; return; }
        var c = _chart;
        // Each card's heading is the given name plus the number's label, and its body is
        // NumberCatalog.Theme for that number.
        static CockpitReadingSection Card(string heading, CoreNumber n) => new($"{heading}　{n.Label}", NumberCatalog.Theme(n.Value));
        // Age is only the difference between the two years, floored at 0, so a birthday not yet
        // reached is not considered. For example, born 1990 with reference 2025 gives 35. In the
        // cycle flow, a pinnacle is marked current when StartAge ≤ age and its EndAge is null or ≥
        // age, so 35 marks a 30–38 pinnacle. The challenges come after the pinnacles and are never
        // marked. The default arm shows the core numbers for CoreNumberBoard and for any other
        // value.
        var age = Math.Max(0, c.ReferenceDate.Year - c.Input.BirthDate.Year);
        (Headline, Cards) = SelectedTheme switch
        {
            PresentationTheme.ThisYearFortune => ($"{c.ReferenceDate.Year}年の運勢", (IReadOnlyList<CockpitReadingSection>)
            [
                new($"パーソナルイヤー　{c.PersonalYear.Label}", NumberCatalog.PersonalYearGuide(c.PersonalYear.Value)),
                Card("パーソナルマンス", c.PersonalMonth),
                Card("パーソナルデー", c.PersonalDay),
            ]),
            PresentationTheme.CycleFlow => ("人生のサイクル", c.Pinnacles.Select(p => new CockpitReadingSection(
                    $"第{p.Index}ピナクル（{p.PeriodLabel}）　{p.Number.Label}" + (age >= p.StartAge && (p.EndAge is null || age <= p.EndAge) ? "　◀現在" : ""),
                    NumberCatalog.PinnacleGuide(p.Number.Value)))
                .Concat(c.Challenges.Select(ch => new CockpitReadingSection($"第{ch.Index}チャレンジ（{ch.PeriodLabel}）　{ch.Value}", NumberCatalog.ChallengeGuide(ch.Value))))
                .ToList()),
            PresentationTheme.UniversalNow => UniversalCards(c),
            _ => ($"{c.Input.DisplayName} 様の核心数", (IReadOnlyList<CockpitReadingSection>)
            [
                Card("ライフパス", c.LifePath), Card("ディスティニー", c.Expression), Card("ソウル", c.SoulUrge),
                Card("パーソナリティ", c.Personality), Card("バースデー", c.Birthday), Card("マチュリティ", c.Maturity),
            ]),
        };
    }

    /// <summary>
    /// The universal numbers come from the chart's reference date and calculation profile alone;
    /// the birth date and name play no part. The headline shows that date.
    /// </summary>
    private static (string, IReadOnlyList<CockpitReadingSection>) UniversalCards(NumerologyChart c)
    {
        var u = UniversalNumberCalculator.For(c.ReferenceDate, c.Profile);
        return ($"{c.ReferenceDate:yyyy年M月d日} の世界の流れ",
        [
            new($"ユニバーサルイヤー　{u.UniversalYear.Label}", NumberCatalog.Theme(u.UniversalYear.Value)),
            new($"ユニバーサルマンス　{u.UniversalMonth.Label}", NumberCatalog.Theme(u.UniversalMonth.Value)),
            new($"ユニバーサルデー　{u.UniversalDay.Label}", NumberCatalog.Theme(u.UniversalDay.Value)),
        ]);
    }
}
