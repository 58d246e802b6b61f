/*
 * Builds a filterable, premium-only list of reading articles for a library screen. The constructor
 * snapshots every entry once, then derives totals and per-category counts from that snapshot.
 * SetChart collects the articles tied to the user's chart numbers into a set. Changing the
 * category, the search text or the related-only flag re-runs RefreshEntries, which chains the
 * active filters over the snapshot in its stored order and rebuilds the bound Entries collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NumerologyPro.Core.Domain;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Text.Library;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// ライブラリビューワのカテゴリ一覧に出す表示用の値レコード。
/// </summary>
/// <param name="Name">カテゴリキー（日本語見出し）。</param>
/// <param name="DisplayName">画面表示用の日本語ラベル。</param>
/// <param name="Count">カテゴリ内の記事数。</param>
public sealed record LibraryCategoryItem(string Name, string DisplayName, int Count);

/// <summary>
/// ライブラリビューワの状態（カテゴリ・本文検索・本人の天命に関連する記事での絞り込み）。
/// </summary>
public sealed partial class LibraryViewerViewModel : ObservableObject
{
    /// <summary>「すべて」カテゴリを表す番兵（実カテゴリ名と衝突しない文字列）。</summary>
    public const string AllCategoryKey = "__ALL__";

    /// <summary>
    /// Fixed snapshot taken in the constructor; it is empty when the edition is not premium, so
    /// every count becomes zero and only the all-articles category is listed.
    /// </summary>
    private readonly IReadOnlyList<PremiumReadingEntry> _allEntries;
    /// <summary>
    /// Null when no chart is set or the edition is not premium; in that case RefreshEntries ignores
    /// RelatedOnly.
    /// </summary>
    private HashSet<PremiumReadingEntry>? _relatedEntries;

    /// <summary>本文検索の入力欄値。</summary>
    [ObservableProperty]
    private string _searchText = "";

    /// <summary>カテゴリ絞り込み（<see cref="AllCategoryKey"/> で全件）。</summary>
    [ObservableProperty]
    private LibraryCategoryItem _selectedCategory;

    /// <summary>一覧の選択記事。</summary>
    [ObservableProperty]
    private PremiumReadingEntry? _selectedEntry;

    /// <summary>鑑定データが設定済みか（本人の天命に関連する絞り込みの可否）。</summary>
    [ObservableProperty]
    private bool _hasChart;

    /// <summary>「本人の天命に関連する所」絞り込み（true ＝本人の数字に紐付く記事のみ）。</summary>
    [ObservableProperty]
    private bool _relatedOnly;

    /// <summary>本人の天命に関連する所の記事数（ラベル用、鑑定データが無ければ０）。</summary>
    [ObservableProperty]
    private int _relatedCount;

    /// <summary>ヘッダー行（全記事数・総文字数の収録統計見出し）。</summary>
    public string HeaderStats { get; }

    /// <summary>全記事数。</summary>
    public int TotalCount { get; }

    /// <summary>全記事の総文字数。</summary>
    public int TotalCharCount { get; }

    /// <summary>カテゴリ一覧（「すべて」を先頭に、以降は <see cref="CategoryOrder"/> の順）。</summary>
    public IReadOnlyList<LibraryCategoryItem> Categories { get; }

    /// <summary>絞り込み済みの一覧（表示順は収録順を保つ）。</summary>
    public ObservableCollection<PremiumReadingEntry> Entries { get; }

    /// <summary>絞り込み後の件数。</summary>
    [ObservableProperty]
    private int _hitCount;

    public LibraryViewerViewModel()
    {
        _allEntries = AppEdition.IsPremium ? PremiumReadingLibrary.AllEntries().ToList() : [];
        TotalCount = _allEntries.Count;
        // Counts UTF-16 code units through string.Length, not visible glyphs.
        TotalCharCount = _allEntries.Sum(e => e.Body.Length);
        // N0 adds the current culture's digit grouping, so 12345 characters shows as 12,345 in an
        // English culture.
        HeaderStats = $"収録：全{TotalCount}本・{TotalCharCount:N0}字";
        var categories = new List<LibraryCategoryItem>
        {
            new(AllCategoryKey, "すべて", TotalCount),
        };
        // Categories missing from CategoryOrder sort last; OrderBy is stable, so those keep the
        // order in which they first appear.
        categories.AddRange(_allEntries
            .GroupBy(e => e.Category, StringComparer.Ordinal)
            .Select(g => new LibraryCategoryItem(g.Key, DisplayName(g.Key), g.Count()))
            .OrderBy(c => CategoryIndex(c.Name)));
        Categories = categories;
        Entries = [];
        // Assigns the backing field directly, so neither the change notification nor
        // OnSelectedCategoryChanged fires; the explicit call below fills Entries once.
        _selectedCategory = Categories[0];
        RefreshEntries();
    }

    private static string DisplayName(string category) =>
        CategoryDisplayNames.TryGetValue(category, out var display) ? display : category;

    /// <summary>
    /// Position in CategoryOrder: for example, 相性ペア gives 2, and an unlisted name gives
    /// int.MaxValue.
    /// </summary>
    private static int CategoryIndex(string category)
    {
        int index = Array.IndexOf(CategoryOrder, category);
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>
    /// 鑑定データを差し替えたときの再構築。
    /// 鑑定データ無しなら本人の天命に関連する絞り込みは自動解除する。
    /// </summary>
    public void SetChart(NumerologyChart? chart)
    {
        HasChart = chart is not null;
        // With a chart but no premium edition, the set stays null, so the related-only filter has
        // no effect.
        _relatedEntries = chart is not null && AppEdition.IsPremium ? BuildRelatedEntries(chart) : null;
        RelatedCount = _relatedEntries?.Count ?? 0;
        if (!HasChart)
        {
            // If the flag was true, this fires OnRelatedOnlyChanged and refreshes before the
            // unconditional refresh below; the repeated refresh yields the same list.
            RelatedOnly = false;
        }
        RefreshEntries();
    }

    partial void OnSelectedCategoryChanged(LibraryCategoryItem value) => RefreshEntries();

    partial void OnSearchTextChanged(string value) => RefreshEntries();

    partial void OnRelatedOnlyChanged(bool value) => RefreshEntries();

    private void RefreshEntries()
    {
        IEnumerable<PremiumReadingEntry> filtered = _allEntries;
        // A null category or the sentinel key skips category filtering; the match uses ordinal
        // string equality.
        if (SelectedCategory is { Name: not AllCategoryKey })
        {
            filtered = filtered.Where(e => e.Category == SelectedCategory.Name);
        }
        if (RelatedOnly && _relatedEntries is not null) // 「本人の天命に関連する所」に限る
        {
            filtered = filtered.Where(e => _relatedEntries.Contains(e));
        }
        // Leading and trailing spaces are trimmed, so " love " searches for "love", and input made
        // only of spaces turns the keyword filter off.
        string keyword = SearchText?.Trim() ?? "";
        if (keyword.Length > 0)
        {
            // Ordinal, case-insensitive substring match against the title or the body, so "Love"
            // also finds "love".
            filtered = filtered.Where(e => e.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase) || e.Body.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }

        // Evaluates the deferred filters once, so the clear-and-refill and the hit count both work
        // from the same result.
        var matched = filtered.ToList();
        Entries.Clear();
        foreach (var entry in matched)
        {
            Entries.Add(entry);
        }
        HitCount = matched.Count;
        // Keeps the current selection while it is still among the results; otherwise selects the
        // first match, or null when nothing matches.
        if (SelectedEntry is null || !matched.Contains(SelectedEntry))
        {
            SelectedEntry = matched.FirstOrDefault();
        }
    }

    /// <summary>
    /// 「本人の天命に関連する所」の記事を、鑑定データの各数字に紐付くライブラリ記事から集める。
    /// </summary>
    private static HashSet<PremiumReadingEntry> BuildRelatedEntries(NumerologyChart chart)
    {
        var set = new HashSet<PremiumReadingEntry>();
        // Skips lookups that return null, so a number with no article adds nothing. Because the
        // set removes duplicates, RelatedCount can be lower than the number of lookups.
        static void Add(PremiumReadingEntry? entry, HashSet<PremiumReadingEntry> target)
        {
            if (entry is not null) { target.Add(entry); }
        }
        // ライフパス×分野（全５分野）
        foreach (string domain in LifePathDomains)
        {
            Add(LifePathDomainLibrary.Find(chart.LifePath.Value, domain), set);
        }
        // 天命・ソウルアージ・パーソナリティ・誕生日・成熟数の位置別
        Add(CorePositionLibrary.Find("destiny", chart.Expression.Value), set);
        Add(CorePositionLibrary.Find("soul", chart.SoulUrge.Value), set);
        Add(CorePositionLibrary.Find("personality", chart.Personality.Value), set);
        Add(CorePositionLibrary.Find("birthday", chart.Birthday.Value), set);
        Add(CorePositionLibrary.Find("maturity", chart.Maturity.Value), set);
        // パーソナルイヤー×テーマ
        foreach (string theme in PersonalYearThemes)
        {
            Add(PersonalYearLibrary.Find(chart.PersonalYear.Value, theme), set);
        }
        // カルミック・デット（該当する数ごとに全４分野）
        foreach (int debt in chart.KarmicDebts.Select(d => d.Debt).Distinct())
        {
            // Distinct ensures each debt number is looked up once across the four domains, even
            // when the chart lists it more than once.
            foreach (string domain in KarmicDebtDomains)
            {
                Add(KarmicLibrary.FindDebt(debt, domain), set);
            }
        }
        // 隠れた情熱数・欠けている数
        foreach (int n in chart.HiddenPassions)
        {
            Add(InclusionPlanesLibrary.FindPeak(n), set);
        }
        foreach (int n in chart.KarmicLessons)
        {
            Add(InclusionPlanesLibrary.FindMissing(n), set);
        }
        return set;
    }

    /// <summary>
    /// Maps a category key to its on-screen label; DisplayName falls back to the key itself when a
    /// category is absent.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryDisplayNames = new(StringComparer.Ordinal)
    {
        ["ライフパス×分野"] = "ライフパス×分野",
        ["コアナンバー位置別"] = "コアナンバー位置別",
        ["相性ペア"] = "相性ペア",
        ["パーソナルイヤー×テーマ"] = "パーソナルイヤー×テーマ",
        ["ピナクル×期"] = "ピナクル×期",
        ["エッセンス"] = "エッセンス",
        ["カルミック・チャレンジ"] = "カルミック・チャレンジ",
        ["包含・四分野・架け橋"] = "包含・四分野・架け橋",
    };
    /// <summary>
    /// Array position sets the category list order after the leading all-articles entry.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "ライフパス×分野", "コアナンバー位置別", "相性ペア",
        "パーソナルイヤー×テーマ", "ピナクル×期", "エッセンス",
        "カルミック・チャレンジ", "包含・四分野・架け橋",
    ];

    private static readonly string[] LifePathDomains = ["love", "work", "money", "health", "social"];

    private static readonly string[] CorePositionKeys = ["destiny", "soul", "personality", "birthday", "maturity"];

    private static readonly string[] PersonalYearThemes = ["love", "work", "money", "life"];

    private static readonly string[] KarmicDebtDomains = ["love", "work", "money", "habit"];
}
