/*
 * The report studio: the chapter layout the PDF reading report is printed with. It lists the
 * chapters of the standard and lifetime reports from the saved layout (all on when nothing is
 * saved), lets the practitioner switch chapters off and write one chapter of their own, and saves
 * the layout the exporter reads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>章の1行（キー・表示名・載せるかどうか）。</summary>
public sealed partial class ReportChapterItem(string key, string label, bool enabled) : ObservableObject
{
    /// <summary>
    /// The key used to match saved settings and the report's chapters; the label is display only.
    /// </summary>
    public string Key { get; } = key;
    public string Label { get; } = label;
    [ObservableProperty] private bool _enabled = enabled;
}

public sealed partial class ReportStudioViewModel : ObservableObject
{
    private readonly IReportLayoutStore _store;

    public ReportStudioViewModel(IReportLayoutStore store)
    {
        _store = store;
        // A null result means nothing has been saved, so every chapter starts enabled and the
        // custom title and body start empty.
        var saved = store.Load();
        StandardChapters = Build(ReportChapters.Standard, saved?.StandardChapters);
        LifetimeChapters = Build(ReportChapters.Lifetime, saved?.LifetimeChapters);
        // Assigned to the backing fields directly, so no change notifications fire during
        // construction.
        _customChapterTitle = saved?.CustomChapterTitle ?? string.Empty;
        _customChapterBody = saved?.CustomChapterBody ?? string.Empty;
    }

    public ObservableCollection<ReportChapterItem> StandardChapters { get; }
    public ObservableCollection<ReportChapterItem> LifetimeChapters { get; }
    [ObservableProperty] private string _customChapterTitle;
    [ObservableProperty] private string _customChapterBody;
    [ObservableProperty] private string _status = string.Empty;

    /// <summary>
    /// Walks the fixed chapter list in its own order and looks up each key in the saved settings. A
    /// key with no saved setting is enabled, a saved key that is not in the list is dropped, and
    /// when a key is saved twice the first entry wins.
    /// </summary>
    private static ObservableCollection<ReportChapterItem> Build(
        IReadOnlyList<(string Key, string Label)> chapters, IReadOnlyList<ReportChapterSetting>? saved) =>
        new(chapters.Select(c => new ReportChapterItem(c.Key, c.Label, saved?.FirstOrDefault(s => s.Key == c.Key)?.Enabled ?? true)));

    [RelayCommand]
    private void Save()
    {
        // Every listed chapter is written with its flag, in list order. A blank custom title or
        // body is saved as null; otherwise it is trimmed.
        _store.Save(new ReportLayoutSettings(
            StandardChapters.Select(c => new ReportChapterSetting(c.Key, c.Enabled)).ToList(),
            LifetimeChapters.Select(c => new ReportChapterSetting(c.Key, c.Enabled)).ToList(),
            string.IsNullOrWhiteSpace(CustomChapterTitle) ? null : CustomChapterTitle.Trim(),
            string.IsNullOrWhiteSpace(CustomChapterBody) ? null : CustomChapterBody.Trim()));
        Status = "鑑定書のレイアウトを保存しました。次のPDF出力から反映されます。";
    }
}

/// <summary>鑑定書の章キー（PDF出力側の章と同じキー）と表示名。</summary>
public static class ReportChapters
{
    /// <summary>
    /// The order of this list is the order the studio shows the chapters in.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> Standard { get; } =
    [
        ("basic-info", "基本情報"), ("core-numbers", "コアナンバー一覧"), ("number-distribution", "数字分布と縁の数"),
        ("chart", "命数チャート"), ("advanced-chart-table", "詳細チャート（表）"), ("advanced-chart", "詳細チャート（図）"),
        ("number-wheel", "ナンバーホイール"), ("pinnacle-challenge", "ピナクルとチャレンジ"), ("narrative", "鑑定文"),
        ("annual", "年運"), ("monthly", "月運"), ("keisan-guide", "計算ガイド"), ("day-calendar", "日運カレンダー"),
    ];

    /// <summary>
    /// Every standard chapter comes first, followed by four lifetime ones. The two lists are saved
    /// separately, so the same key can be on in the standard report and off in the lifetime report.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> Lifetime { get; } =
    [
        .. Standard,
        ("cycle-overview", "生涯サイクル"), ("pinnacle-periods", "ピナクル期間"), ("essence-timeline", "エッセンス年表"),
        ("premium-deep-dive", "プレミアム深読み"),
    ];
}
