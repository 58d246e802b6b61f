/*
 * Drives a one-screen live reading view: SetChart takes a computed chart, the customer ID and the
 * reading text, then fills the summary lines, the current yearly, monthly and daily cycle lines,
 * the theme-filtered reading sections and the per-customer note history. Each theme change
 * rebuilds the section list, and the talk script is built from the stored chart and the selected
 * theme. A single stopwatch times the session, and its elapsed seconds are stored with each saved
 * note. Note save, edit and delete go through the note store and then reload the history. Every
 * feature checks the premium edition first.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Navigation;
using FortuneKit.Presentation.Services;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// ライブ鑑定コックピット（プロプレミアム版機能）。鑑定中に最重要情報を画面一枚で読み、テーマからコアナンバー深掘りの要約を引き出し、所見を会話用の台本へ整えられる。
/// </summary>
public sealed partial class LiveCockpitViewModel : ObservableObject
{
    private readonly INumerologyCalculationEngine _engine;
    private readonly ICockpitNoteStore _noteStore;
    private NumerologyChart? _chart;
    private string _readingText = "";
    private string _customerId = "";
    private readonly Stopwatch _stopwatch = new();

    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _summaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
    [ObservableProperty] private string _birthLine = "";
    [ObservableProperty] private string _coreNumbersLine = "";
    [ObservableProperty] private string _milestoneLine = "";
    [ObservableProperty] private bool _isMilestoneYear;
    [ObservableProperty] private string _pinnacleLine = "";
    [ObservableProperty] private string _thisYearLine = "";
    [ObservableProperty] private string _thisMonthLine = "";
    [ObservableProperty] private string _todayLine = "";
    [ObservableProperty] private string _selectedTheme;
    [ObservableProperty] private string? _talkScriptText;
    [ObservableProperty] private string _talkScriptStatus = "「台本を生成」を押すと、表示中のコアナンバーから鑑定台本を作ります。";
    [ObservableProperty] private string _cycleNoteLine = "顧客を選び、鑑定を実行すると周期メモが表示されます。";
    [ObservableProperty] private string _noteText = "";
    [ObservableProperty] private string _noteStatus = "鑑定メモを入力し、「メモを履歴に保存」で保存できます。";
    [ObservableProperty] private CockpitNoteListItem? _selectedNote;
    [ObservableProperty] private string _editingEntryId = "";
    [ObservableProperty] private bool _isTimerRunning;
    [ObservableProperty] private string _elapsedLabel = "00:00";

    /// <summary>現在日付を返すプロバイダ（テストで固定する）。</summary>
    public Func<DateOnly> NowProvider { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);

    private readonly FortuneKit.Presentation.Services.IConfirmationDialog? _confirmationDialog;

    public LiveCockpitViewModel(INumerologyCalculationEngine engine, ICockpitNoteStore noteStore, FortuneKit.Presentation.Services.IConfirmationDialog? confirmationDialog = null)
    {
        _engine = engine;
        _noteStore = noteStore;
        _confirmationDialog = confirmationDialog;
        // ThemeLabels keeps the order of ThemeFilters, so index 0 ("総合鑑定") is the default theme.
        ThemeLabels = ThemeFilters.Select(t => t.Label).ToList();
        Sections = new ObservableCollection<CockpitReadingSection>();
        NoteHistory = new ObservableCollection<CockpitNoteListItem>();
        // Assigned to the field, not the property, so OnSelectedThemeChanged does not run before
        // any reading text exists.
        _selectedTheme = ThemeLabels[0];
    }

    public IReadOnlyList<string> ThemeLabels { get; }
    public ObservableCollection<CockpitReadingSection> Sections { get; }
    public ObservableCollection<CockpitNoteListItem> NoteHistory { get; }

    /// <summary>鑑定結果から一覧を更新する。</summary>
    public void SetChart(NumerologyChart? chart, string customerId, string? readingText)
    {
        // Customer IDs are compared ordinally, so a call for the same customer keeps the running
        // timer and any note being typed or edited.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            // 顧客の切り替わりでタイマーをリセットし、鑑定メモと編集状態をクリアする
            ResetTimer();
            NoteText = "";
            EditingEntryId = "";
            SelectedNote = null;
        }
        // Outside the premium edition, neither the chart nor the reading text is kept, so later
        // commands and section filtering have nothing to work from.
        _chart = AppEdition.IsPremium ? chart : null;
        _customerId = customerId;
        _readingText = AppEdition.IsPremium ? (readingText ?? "") : "";

        HasChart = chart is not null;
        if (chart is null || !AppEdition.IsPremium)
        {
            SummaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
            CustomerName = "";
            BirthLine = "";
            CoreNumbersLine = "";
            MilestoneLine = "";
            IsMilestoneYear = false;
            PinnacleLine = "";
            ThisYearLine = "";
            ThisMonthLine = "";
            TodayLine = "";
            TalkScriptText = null;
            TalkScriptStatus = "顧客を選び、鑑定を実行すると台本を生成できます。";
            CycleNoteLine = "顧客を選び、鑑定を実行すると周期メモが表示されます。";
            Sections.Clear();
        }
        else
        {
            CustomerName = chart.Input.DisplayName;
            BirthLine = $"{chart.Input.BirthDate:yyyy年M月d日}生まれ・つづり {chart.NormalizedSpelling}";
            CoreNumbersLine = $"ライフパス {chart.LifePath.Label}・ディスティニー {chart.Expression.Label}・" +
                              $"ソウル {chart.SoulUrge.Label}・パーソナリティ {chart.Personality.Label}";

            // One date from NowProvider is used for the snapshot, the cycle lines and the cycle
            // note, so all of them describe the same day.
            var asOf = NowProvider();
            var snapshot = NumerologyCockpitSnapshotBuilder.Build(_engine, chart, asOf);
            // パーソナルイヤー 1・9・11・22 は節目の年としてバッジ表示する
            IsMilestoneYear = snapshot.ThisYear.Value is 1 or 9 or 11 or 22;
            MilestoneLine = IsMilestoneYear
                ? $"今年はパーソナルイヤー{snapshot.ThisYear.Label}（節目の年）"
                : $"今年はパーソナルイヤー{snapshot.ThisYear.Label}";
            // The challenge part is appended only when a current pinnacle exists; without a
            // pinnacle the line reads that no pinnacle data is available.
            PinnacleLine = snapshot.CurrentPinnacle is null
                ? "ピナクルの情報がありません。"
                : $"第{snapshot.CurrentPinnacle.Index}ピナクル（{snapshot.CurrentPinnacle.PeriodLabel}・{snapshot.CurrentPinnacle.Number.Label}）" +
                  (snapshot.CurrentChallenge is null ? "" : $"・チャレンジ{snapshot.CurrentChallenge.Value}（{snapshot.CurrentChallenge.PeriodLabel}）");
            ThisYearLine = $"{asOf.Year}年　{snapshot.ThisYear.Label}（{NumberCatalog.Theme(snapshot.ThisYear.Value)}）";
            ThisMonthLine = $"{asOf.Year}年{asOf.Month}月　{snapshot.ThisMonth.Label}（{NumberCatalog.Theme(snapshot.ThisMonth.Value)}）";
            TodayLine = $"{snapshot.Today.Mark}　{asOf:M月d日}　{snapshot.Today.PersonalDayLabel}（{snapshot.Today.Keyword}）";
            SummaryLine = $"{CustomerName} 様　{CoreNumbersLine}";
            RefreshSections();
            RefreshCycleNote(chart, asOf);
        }

        // Runs on every call, including the empty-chart path, so the note list always matches the
        // current customer ID.
        RefreshNoteHistory();
    }

    [RelayCommand]
    private void SelectTheme(string? theme)
    {
        SelectedTheme = theme;
    }

    /// <summary>
    /// Every change of SelectedTheme, from the command or from loading a note for editing, rebuilds
    /// the section list at once.
    /// </summary>
    partial void OnSelectedThemeChanged(string value) => RefreshSections();

    private void RefreshSections()
    {
        // The list is cleared first, so an empty reading or a non-premium edition leaves no stale
        // sections.
        Sections.Clear();
        if (!AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            return;
        }
        // FirstOrDefault on this tuple array returns a default tuple with null Keywords when no
        // label matches, for example a null theme, so the first filter's keywords are used
        // instead.
        var keywords = ThemeFilters.FirstOrDefault(t => t.Label == SelectedTheme).Keywords ?? ThemeFilters[0].Keywords;
        foreach (var (heading, body) in ReadingTextSections.Split(_readingText))
        {
            if (string.IsNullOrWhiteSpace(body)) continue;
            // A section is kept when its heading contains any keyword as an ordinal substring; for
            // the theme "恋愛", a heading containing "ソウル" is kept even though it is not a
            // love-specific heading.
            if (keywords.Any(k => heading.Contains(k, StringComparison.Ordinal)))
            {
                Sections.Add(new CockpitReadingSection(heading, body));
            }
        }
    }

    private void RefreshCycleNote(NumerologyChart chart, DateOnly asOf)
    {
        // Computes the chart again for the same date next month and compares the personal month
        // labels to decide whether a month change should be announced.
        var nextMonth = asOf.AddMonths(1);
        var now = _engine.Compute(chart.Input, chart.Profile, asOf);
        var next = _engine.Compute(chart.Input, chart.Profile, nextMonth);
        var baseLine = $"今年PY {now.PersonalYear.Label}・今月PM {now.PersonalMonth.Label}（{NumberCatalog.Theme(now.PersonalMonth.Value)}）。";
        CycleNoteLine = now.PersonalMonth.Label == next.PersonalMonth.Label
            ? baseLine + "来月もパーソナルマンスは変わりません。"
            : baseLine + $"来月（{nextMonth.Year}年{nextMonth.Month}月）はパーソナルマンスが{next.PersonalMonth.Label}へ切り替わります（{NumberCatalog.Theme(next.PersonalMonth.Value)}）。";
    }

    [RelayCommand]
    private void GenerateTalkScript()
    {
        // Only the status text changes here; an earlier script stays in TalkScriptText.
        if (!AppEdition.IsPremium)
        {
            TalkScriptStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (_chart is null)
        {
            TalkScriptStatus = "顧客を選び、鑑定を実行すると台本を生成できます。";
            return;
        }
        // Uses the chart stored by SetChart, which is null unless the edition is premium.
        TalkScriptText = TalkScriptGenerator.Generate(_chart, SelectedTheme);
        TalkScriptStatus = $"{CustomerName}様の台本を生成しました（テーマ: {SelectedTheme}）。会話に合わせて言い換えてご利用ください。";
    }

    private void RefreshNoteHistory()
    {
        // Cleared before any check, so the non-premium, no-customer and load-failure paths all end
        // with an empty list.
        NoteHistory.Clear();
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "顧客を選ぶと、その方の鑑定メモ履歴を表示します。";
            return;
        }
        try
        {
            // Newest notes come first. Each list item keeps the raw entry fields for later edit or
            // delete, plus a display string with the save time shown in local time.
            foreach (var entry in _noteStore.Load(_customerId).OrderByDescending(e => e.SavedAt))
            {
                NoteHistory.Add(new CockpitNoteListItem(
                    entry.EntryId,
                    entry.SavedAt,
                    entry.Theme,
                    entry.ElapsedSeconds,
                    entry.Text,
                    $"{entry.SavedAt.ToLocalTime():yyyy/MM/dd HH:mm}（{entry.Theme}・{FormatElapsed(entry.ElapsedSeconds)}）\n{entry.Text}"));
            }
            NoteStatus = NoteHistory.Count == 0
                ? "この方の鑑定メモ履歴はまだありません。"
                : $"この方の鑑定メモ履歴 {NoteHistory.Count} 件。";
        }
        catch
        {
            NoteStatus = "鑑定メモ履歴を読み込めませんでした。";
        }
    }

    // ---- 面談タイマー ----
    [RelayCommand]
    private void StartTimer()
    {
        // A second start while running does nothing, so the elapsed time is not disturbed.
        if (_stopwatch.IsRunning) return;
        _stopwatch.Start();
        IsTimerRunning = true;
        // Updates the label right away instead of waiting for the next outside Tick call.
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        _stopwatch.Stop();
        IsTimerRunning = false;
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        // Sets the label directly, because Tick skips updating when the stopwatch is stopped at
        // zero.
        _stopwatch.Reset();
        IsTimerRunning = false;
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>表示（経過時間ラベル）を更新する。</summary>
    public void Tick()
    {
        // When the stopwatch is stopped at zero, Tick leaves the label alone, keeping the "00:00"
        // set by ResetTimer.
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    [RelayCommand]
    private void SaveNoteToHistory()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "メモを保存する顧客が選択されていません。";
            return;
        }
        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "保存するメモを入力してください。";
            return;
        }
        try
        {
            // Elapsed time is cut to whole seconds, for example 125.9 s is stored as 125. Each new
            // entry gets a fresh ID of "N-" plus 32 hex digits.
            var entry = new CockpitNoteEntry(DateTimeOffset.Now, SelectedTheme, (int)_stopwatch.Elapsed.TotalSeconds, NoteText.Trim(), $"N-{Guid.NewGuid():N}");
            _noteStore.Append(_customerId, entry);
            NoteText = "";
            EditingEntryId = "";
            // The timer is reset only after a successful append, so a failed save keeps both the
            // session time and the typed text.
            ResetTimer();
            RefreshNoteHistory();
            // Replaces the count message that RefreshNoteHistory just wrote.
            NoteStatus = $"{CustomerName} 様の鑑定メモを履歴に保存しました（{DateTime.Now:HH:mm}）。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの保存に失敗しました: " + ex.Message;
        }
    }

    /// <summary>履歴のメモを編集中本文に読み込む（保存は既存エントリー IDで上書き更新）。</summary>
    [RelayCommand]
    private void BeginEditSelectedNote()
    {
        if (SelectedNote is null)
        {
            NoteStatus = "編集するメモを履歴から選択してください。";
            return;
        }
        EditingEntryId = SelectedNote.EntryId;
        // Restores the note's theme, which also refreshes the sections, and the restored theme is
        // the one written back by UpdateSelectedNote.
        SelectedTheme = SelectedNote.Theme;
        NoteText = SelectedNote.Text;
        NoteStatus = "選択したメモを編集中です。修正後に「変更を保存」を押してください。";
    }

    [RelayCommand]
    private void UpdateSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId) || string.IsNullOrWhiteSpace(EditingEntryId))
        {
            NoteStatus = "先に履歴から編集するメモを選択してください。";
            return;
        }
        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "メモ本文を空にはできません。";
            return;
        }
        // The entry is found in the loaded history so its original save time, elapsed seconds and
        // ID are kept. Only the theme and the trimmed text change.
        var item = NoteHistory.FirstOrDefault(x => x.EntryId == EditingEntryId);
        if (item is null)
        {
            NoteStatus = "更新対象のメモが見つかりません。履歴を再読み込みしてください。";
            return;
        }
        try
        {
            _noteStore.Update(_customerId, new CockpitNoteEntry(item.SavedAt, SelectedTheme, item.ElapsedSeconds, NoteText.Trim(), item.EntryId));
            NoteText = "";
            EditingEntryId = "";
            // On success, the edit state is cleared and the list is reloaded; on failure, both
            // stay as they were so the edit can be tried again.
            RefreshNoteHistory();
            NoteStatus = "鑑定メモの変更を保存しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの更新に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (SelectedNote is null)
        {
            NoteStatus = "削除するメモを履歴から選択してください。";
            return;
        }
        // Asks for confirmation only when a dialog was given to the constructor. Without one, the
        // note is deleted right away, and a declined confirmation leaves everything unchanged.
        if (_confirmationDialog is not null && !_confirmationDialog.Confirm("鑑定メモの削除", "選択した鑑定メモを削除します。元に戻せません。"))
        {
            return;
        }
        try
        {
            _noteStore.Delete(_customerId, SelectedNote.EntryId);
            // Also ends any edit in progress, since the edited entry may be the one just deleted.
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "選択した鑑定メモを削除しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの削除に失敗しました: " + ex.Message;
        }
    }

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input is clamped to zero. Hours appear only when present: 125 s gives "02:05",
        // and 3725 s gives "1:02:05".
        var span = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return span.Hours > 0 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Each theme label maps to heading keywords. Several themes share generic keywords such as
    /// "ソウル" or "ディスティニー", so one section can show under more than one theme.
    /// </summary>
    private static readonly (string Label, string[] Keywords)[] ThemeFilters =
    {
        ("総合鑑定", new[] { "総合所見", "総合の深掘り", "開運の指針", "むすび", "パーソナルイヤー", "ピナクル" }),
        ("恋愛", new[] { "恋愛の深掘り", "ソウル", "パーソナリティ" }),
        ("結婚", new[] { "結婚の深掘り", "ソウル", "パーソナリティ" }),
        ("仕事", new[] { "仕事の深掘り", "ディスティニー", "ライフパス" }),
        ("転職", new[] { "転職の深掘り", "ディスティニー", "ライフパス" }),
        ("健康", new[] { "健康の深掘り", "バースデー" }),
        ("金運", new[] { "金運の深掘り", "ディスティニー", "ソウル" }),
    };
}
