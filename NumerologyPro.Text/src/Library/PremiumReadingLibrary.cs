/*
 * The premium reading library: the entry type shared by every passage table, the switch that
 * turns premium passages on, and the passage tables that are composed from NumberCatalog's texts
 * rather than written out (life path by domain, core positions, karmic items, pinnacles and
 * compatibility pairs). Each composed table is built once on first use, keyed like the written
 * ones ("lp-3-love", "pos-soul-11", …), and every body closes by quoting its own title.
 */
using NumerologyPro.Core.Services;

namespace NumerologyPro.Text.Library;

/// <summary>プレミアム鑑定文ライブラリの1項目（分類・検索キー・見出し・本文）。</summary>
public sealed class PremiumReadingEntry
{
    public PremiumReadingEntry(string category, string key, string title, string body)
    {
        Category = category;
        Key = key;
        Title = title;
        Body = body;
    }

    public string Category { get; }
    public string Key { get; }
    public string Title { get; }
    public string Body { get; }
}

/// <summary>プレミアム文章の有効化と、全ライブラリの一覧。</summary>
public static class PremiumReadingLibrary
{
    /// <summary>プレミアム版で true。オフのとき鑑定文はプレミアム節を含めない。</summary>
    public static bool Enabled { get; set; }

    /// <summary>全ライブラリの項目を収録順に連結する。</summary>
    public static IEnumerable<PremiumReadingEntry> AllEntries() =>
        LifePathDomainLibrary.Entries
            .Concat(CorePositionLibrary.Entries)
            .Concat(CompatibilityPairLibrary.Entries)
            .Concat(PersonalYearLibrary.Entries)
            .Concat(KarmicLibrary.Entries)
            .Concat(PinnacleChallengeLibrary.Entries)
            .Concat(EssenceLibrary.Entries)
            .Concat(InclusionPlanesLibrary.Entries);

    /// <summary>
    /// Appends a fixed closing sentence that quotes the title straight after the body, with no
    /// separator, so each body passed in must end with its own punctuation. For example, a title of
    /// 第2ピナクル5の深読み makes the body end with 「第2ピナクル5の深読み」を胸に留めておいてください。
    /// </summary>
    internal static PremiumReadingEntry Compose(string category, string key, string title, string body) =>
        new(category, key, title, $"{body}この視点として、「{title}」を胸に留めておいてください。");

    /// <summary>
    /// A linear scan with exact string comparison that returns null when no key matches. If two
    /// entries share a key, the one listed first wins.
    /// </summary>
    internal static PremiumReadingEntry? Find(IReadOnlyList<PremiumReadingEntry> entries, string key) =>
        entries.FirstOrDefault(e => e.Key == key);
}

/// <summary>ライフパス×分野（恋愛・仕事・金運・健康・対人）。</summary>
public static class LifePathDomainLibrary
{
    /// <summary>
    /// The array order fixes the order of the five entries for each number. Key goes into the
    /// lookup key and Hint opens the second sentence of the body, followed by 、.
    /// </summary>
    private static readonly (string Key, string Label, string Hint)[] Domains =
    [
        ("love", "恋愛", "大切な人との関係では"),
        ("work", "仕事・適職", "仕事や役割の選び方では"),
        ("money", "金運", "お金の使い方と育て方では"),
        ("health", "健康習慣", "体調と生活リズムの整え方では"),
        ("social", "対人関係", "人との距離の取り方では"),
    ];

    /// <summary>
    /// Numbers form the outer loop and domains the inner one, so the list is grouped by number: all
    /// five lp-3-… entries sit together, from love through social.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } =
        NumberCatalog.AllNumbers.SelectMany(n => Domains.Select(d => PremiumReadingLibrary.Compose("ライフパス×分野",
            $"lp-{n}-{d.Key}", $"ライフパス{n} × {d.Label}の深読み",
            $"ライフパス{n}の方は「{NumberCatalog.Theme(n)}」を人生の幹に持ちます。{d.Hint}、{NumberCatalog.Keywords(n)}といった持ち味が自然に表れます。{NumberCatalog.Meaning(n)}"))).ToList();

    /// <summary>
    /// domainKey must be one of the Key values in Domains. For example, Find(3, "money") looks up
    /// "lp-3-money", and an unknown domain or number returns null.
    /// </summary>
    public static PremiumReadingEntry? Find(int lifePath, string domainKey) => PremiumReadingLibrary.Find(Entries, $"lp-{lifePath}-{domainKey}");
}

/// <summary>コアナンバーの位置別（ディスティニー・ソウル・パーソナリティ・バースデー・マチュリティ）。</summary>
public static class CorePositionLibrary
{
    /// <summary>
    /// The position keys here are the middle part of the "pos-{key}-{n}" lookup keys, so callers
    /// must pass exactly these strings.
    /// </summary>
    private static readonly (string Key, string Label, string Role)[] Positions =
    [
        ("destiny", "ディスティニー", "社会で果たす役割として"),
        ("soul", "ソウル", "心の奥の願いとして"),
        ("personality", "パーソナリティ", "周囲に映る第一印象として"),
        ("birthday", "バースデー", "生まれ持った得意分野として"),
        ("maturity", "マチュリティ", "人生後半に実る目標として"),
    ];

    /// <summary>
    /// Unlike the life path table, positions form the outer loop here, so the list is grouped by
    /// position, with every number's soul entry together.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } =
        Positions.SelectMany(p => NumberCatalog.AllNumbers.Select(n => PremiumReadingLibrary.Compose("コアナンバー位置別",
            $"pos-{p.Key}-{n}", $"{p.Label}{n}の深読み",
            $"{p.Label}が{n}の方は、{p.Role}「{NumberCatalog.Theme(n)}」が表れます。キーワードは{NumberCatalog.Keywords(n)}です。{NumberCatalog.Meaning(n)}"))).ToList();

    public static PremiumReadingEntry? Find(string positionKey, int number) => PremiumReadingLibrary.Find(Entries, $"pos-{positionKey}-{number}");
}

/// <summary>カルミックデット×分野・カルミックレッスン・チャレンジ。</summary>
public static class KarmicLibrary
{
    /// <summary>
    /// The same four domains apply to every karmic debt number; "habit" is a domain key used only
    /// in this table.
    /// </summary>
    private static readonly (string Key, string Label)[] DebtDomains = [("love", "恋愛"), ("work", "仕事"), ("money", "金運"), ("habit", "暮らしの習慣")];

    /// <summary>
    /// Three blocks in a fixed order: debt entries (debt outer, domain inner), then one lesson per
    /// base number, then challenges. Range(0, 9) yields 0 through 8. Lesson and challenge bodies
    /// are NumberCatalog's text unchanged apart from the closing sentence Compose adds.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } =
        NumberCatalog.KarmicDebtNumbers.SelectMany(d => DebtDomains.Select(x => PremiumReadingLibrary.Compose("カルミック・チャレンジ",
                $"debt-{d}-{x.Key}", $"カルミックデット{d} × {x.Label}の深読み",
                $"{x.Label}の場面でカルミックデット{d}が表れやすい方へ。{NumberCatalog.KarmicDebtMeaning(d)}")))
            .Concat(NumberCatalog.BaseNumbers.Select(n => PremiumReadingLibrary.Compose("カルミック・チャレンジ",
                $"lesson-{n}", $"カルミックレッスン{n}の深読み", NumberCatalog.KarmicLessonMeaning(n))))
            .Concat(Enumerable.Range(0, 9).Select(n => PremiumReadingLibrary.Compose("カルミック・チャレンジ",
                $"challenge-{n}", $"チャレンジ{n}の深読み", NumberCatalog.ChallengeGuide(n))))
            .ToList();

    public static PremiumReadingEntry? FindDebt(int debt, string domainKey) => PremiumReadingLibrary.Find(Entries, $"debt-{debt}-{domainKey}");
    public static PremiumReadingEntry? FindLesson(int number) => PremiumReadingLibrary.Find(Entries, $"lesson-{number}");
    /// <summary>
    /// Only numbers 0 through 8 were built, so FindChallenge(9) returns null.
    /// </summary>
    public static PremiumReadingEntry? FindChallenge(int number) => PremiumReadingLibrary.Find(Entries, $"challenge-{number}");
}

/// <summary>ピナクル（第1〜4期 × 数）。</summary>
public static class PinnacleChallengeLibrary
{
    /// <summary>
    /// Indexed by pinnacle number minus one, so these four stages line up with periods 1 to 4.
    /// </summary>
    private static readonly string[] Stages = ["土台をつくる", "伸ばしていく", "実りを受け取る", "次へ手渡す"];

    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } =
        Enumerable.Range(1, 4).SelectMany(i => NumberCatalog.AllNumbers.Select(n => PremiumReadingLibrary.Compose("ピナクル×期",
            $"pin-{i}-{n}", $"第{i}ピナクル{n}の深読み",
            $"第{i}期は人生の「{Stages[i - 1]}」時期です。この期間のテーマは「{NumberCatalog.Theme(n)}」。{NumberCatalog.PinnacleGuide(n)}"))).ToList();

    /// <summary>
    /// The arguments come as number, then period, but the key puts the period first. For example,
    /// Find(5, 2) looks up "pin-2-5".
    /// </summary>
    public static PremiumReadingEntry? Find(int number, int index) => PremiumReadingLibrary.Find(Entries, $"pin-{index}-{number}");
}

/// <summary>相性ペア（ライフパス1〜9の組合せ）とマスターナンバーの相手像。</summary>
public static class CompatibilityPairLibrary
{
    /// <summary>
    /// Pairs are ordered, so both pair-3-7 and pair-7-3 exist, each written from the first number's
    /// side. The closing sentence is chosen by testing equality before the sum. So (5,5), whose sum
    /// is 10, gets the same-number text, (3,7) gets the sum-of-10 text, and (2,4) gets the general
    /// text. The master-number entries follow all the pairs.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } =
        NumberCatalog.BaseNumbers.SelectMany(a => NumberCatalog.BaseNumbers.Select(b => PremiumReadingLibrary.Compose("相性ペア",
                $"pair-{a}-{b}", $"ライフパス{a}から見たライフパス{b}",
                $"「{NumberCatalog.Theme(a)}」を軸に生きるライフパス{a}の方にとって、ライフパス{b}の相手は「{NumberCatalog.Theme(b)}」を運んでくれる存在です。" +
                (a == b ? "同じ数同士は価値観が通じやすい反面、弱点も重なりやすいので、役割を分け合う工夫が関係を長持ちさせます。"
                    : a + b == 10 ? "合計が10になる補完の組合せで、互いの足りないところを自然に補い合えます。"
                    : "違いを面白がり、相手の得意分野を任せるほど、二人の可能性が広がります。"))))
            .Concat(NumberCatalog.MasterNumbers.Select(m => PremiumReadingLibrary.Compose("相性ペア",
                $"pair-master-{m}", $"マスターナンバー{m}の相手との関係",
                $"ライフパス{m}の相手は「{NumberCatalog.Theme(m)}」という大きな使命を抱えています。{NumberCatalog.Meaning(m)}相手の理想の高さを否定せず、日々の現実面を支えることが、信頼を深める近道です。")))
            .ToList();

    /// <summary>
    /// Argument order matters: Find(3, 7) and Find(7, 3) return different entries.
    /// </summary>
    public static PremiumReadingEntry? Find(int lifePathA, int lifePathB) => PremiumReadingLibrary.Find(Entries, $"pair-{lifePathA}-{lifePathB}");
    /// <summary>
    /// Takes a single master number and looks up "pair-master-{n}", one entry per master number,
    /// independent of the other person's number.
    /// </summary>
    public static PremiumReadingEntry? FindMasterOverview(int masterNumber) => PremiumReadingLibrary.Find(Entries, $"pair-master-{masterNumber}");
}
