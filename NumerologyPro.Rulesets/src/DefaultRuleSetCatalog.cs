/*
 * Builds a fixed, in-memory list of numerology rule sets and answers lookups over it. Each entry
 * pairs a display name, category, editability flag and description with the calculation profile
 * that drives the arithmetic. The list is filled once in the constructor. When a user rule set
 * store is given, its saved profile replaces only the profile of the USER_DEFINED entry, so that
 * entry's text and Editable flag stay as built here. Nothing changes the list after construction,
 * so a profile saved later is picked up only by a newly built catalog.
 */
using System.Linq;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Rulesets;

/// <summary>
/// Keeps every rule set in one list built at construction, so lookups need no file access
/// afterwards.
/// </summary>
public sealed class DefaultRuleSetCatalog : IRuleSetCatalog
{
    /// <summary>
    /// Holds thirteen descriptors, and only the constructor writes to it, replacing at most the
    /// USER_DEFINED element. KABBALAH, MODERN, CHINESE and SYMBOLIC_KEI carry exactly the
    /// STANDARD_JP settings and differ only in their text, so they calculate identically. The
    /// USER_DEFINED defaults are those same settings too.
    /// </summary>
    private readonly List<RuleSetDescriptor> _ruleSets;

    // userStore を渡すとユーザー定義の流派を保存値から上書きし、
    // 編集結果をアプリを跨いで保持する（未保存なら初期値のまま）。
    public DefaultRuleSetCatalog(IUserRuleSetStore? userStore = null)
    {
        // Each entry repeats its RuleSetId and DisplayName inside its profile, and nothing here
        // checks that the two copies match, so edit both together. Only USER_DEFINED is Editable.
        // The presets that depart from STANDARD_JP do so narrowly: COMPONENT_KEI changes the life
        // path method, VOWEL_Y_KEI the Y rule, MASTER_1122 the master-number mode, and
        // CHALDEAN_REF and VEDIC the letter map. NINE_TYPE uses ReduceAll, and
        // CLASSIC_SINGLE uses it as well while also disabling karmic debt and changing the
        // birthday and personal cycle modes.
        _ruleSets = new List<RuleSetDescriptor>
        {
            new(
                RuleSetId: "STANDARD_JP",
                DisplayName: "ピタゴラス式標準",
                Category: "標準",
                Editable: false,
                Description: "ピタゴラス式の標準プロファイル。生年月日8桁一括合算・Yは常に子音・マスターナンバー11/22/33保持・カルミックデット検出。既存Excel版と同一結果になる基準。",
                Profile: new CalculationProfile(
                    RuleSetId: "STANDARD_JP",
                    DisplayName: "ピタゴラス式標準",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "COMPONENT_KEI",
                DisplayName: "個別還元系",
                Category: "参考",
                Editable: false,
                Description: "ライフパスを年・月・日それぞれ還元してから合算する系統。誕生日にマスターナンバーが含まれる人の判定が変わることがある（流派差）。",
                Profile: new CalculationProfile(
                    RuleSetId: "COMPONENT_KEI",
                    DisplayName: "個別還元系",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.ComponentReduce,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "VOWEL_Y_KEI",
                DisplayName: "Y母音判定系",
                Category: "参考",
                Editable: false,
                Description: "前後に母音が無い Y を母音として扱う系統（英語名・欧米式のつづりで差が出る）。ソウル／パーソナリティの値が変わることがある（簡易判定）。",
                Profile: new CalculationProfile(
                    RuleSetId: "VOWEL_Y_KEI",
                    DisplayName: "Y母音判定系",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.VowelWhenIsolated,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "MASTER_1122",
                DisplayName: "マスター11・22系",
                Category: "参考",
                Editable: false,
                Description: "マスターナンバーを11・22のみとし、33は6へ還元する系統（古めの文献に多い）。",
                Profile: new CalculationProfile(
                    RuleSetId: "MASTER_1122",
                    DisplayName: "マスター11・22系",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep1122,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "CLASSIC_SINGLE",
                DisplayName: "古典1桁簡明",
                Category: "簡明",
                Editable: false,
                Description: "マスターナンバーを使わず全て1桁へ還元する簡明法。スピード鑑定・入門説明向け。",
                Profile: new CalculationProfile(
                    RuleSetId: "CLASSIC_SINGLE",
                    DisplayName: "古典1桁簡明",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.ReduceAll,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.None,
                    BirthdayNumber: BirthdayNumberMode.SingleDigit,
                    PersonalCycle: PersonalCycleMode.SingleDigit
                )
            ),
            new(
                RuleSetId: "CHALDEAN_REF",
                DisplayName: "カルデア式参考",
                Category: "研究",
                Editable: false,
                Description: "文字対応表をカルデア式（1〜8・9は割り当てない）に替えた研究用プロファイル。名前系ナンバーの比較検証に使う。",
                Profile: new CalculationProfile(
                    RuleSetId: "CHALDEAN_REF",
                    DisplayName: "カルデア式参考",
                    LetterMap: LetterMapMode.Chaldean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "KABBALAH",
                DisplayName: "カバラ数秘術",
                Category: "系統",
                Editable: false,
                Description: "生年月日中心の運命数を西洋式（ピタゴラス式）で算出し、各数を生命の樹（セフィロト）の象意で読む系統。計算体系は標準と同等で、解釈の枠組みが異なる。ヘブライ文字の対応は本ソフトでは扱わない。",
                Profile: new CalculationProfile(
                    RuleSetId: "KABBALAH",
                    DisplayName: "カバラ数秘術",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "MODERN",
                DisplayName: "モダン・ヌメロロジー（現代数秘術）",
                Category: "系統",
                Editable: false,
                Description: "現代西洋数秘術。ピタゴラス式標準と同じ計算体系（コアナンバー一式・マスターナンバー保持）で、呼称・解釈の系統を示すためのプリセット。標準との計算差はない。",
                Profile: new CalculationProfile(
                    RuleSetId: "MODERN",
                    DisplayName: "モダン・ヌメロロジー（現代数秘術）",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "VEDIC",
                DisplayName: "ヴェーディック数秘術",
                Category: "系統",
                Editable: false,
                Description: "インド発祥の数秘術。文字→数字をカルデア式に近い対応表で扱い、生まれ日（サイキック数）と生年月日合計（運命数）を重視する系統。本ソフトはカルデア式対応表で算出する（9の扱い・対応表は系統により差がある）。",
                Profile: new CalculationProfile(
                    RuleSetId: "VEDIC",
                    DisplayName: "ヴェーディック数秘術",
                    LetterMap: LetterMapMode.Chaldean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "CHINESE",
                DisplayName: "中国数秘術",
                Category: "系統",
                Editable: false,
                Description: "中国式の数秘術。本来は洛書（ロ・シュウ）グリッドへ生年月日の数字を配置して読む別体系で、4・8などの数の吉凶も重視する。本ソフトでは数値計算を標準に寄せ、数字分布（カルミック・数字分布タブ）で確認できる（洛書グリッドの9マス配置は別途）。",
                Profile: new CalculationProfile(
                    RuleSetId: "CHINESE",
                    DisplayName: "中国数秘術",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "SYMBOLIC_KEI",
                DisplayName: "象意リーディング系",
                Category: "系統",
                Editable: false,
                Description: "コアナンバーをピタゴラス式で算出（マスターナンバー11/22/33を扱う）し、独自の象意・キーワードで読む系統。計算体系は標準と同等で、解釈・命名が異なる。",
                Profile: new CalculationProfile(
                    RuleSetId: "SYMBOLIC_KEI",
                    DisplayName: "象意リーディング系",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "NINE_TYPE",
                DisplayName: "9タイプ数秘（1桁還元）",
                Category: "系統",
                Editable: false,
                Description: "生年月日を合計して1桁まで還元した運命ナンバーを9タイプで読む系統。マスターナンバーを使わず、すべて1桁へ還元する。",
                Profile: new CalculationProfile(
                    RuleSetId: "NINE_TYPE",
                    DisplayName: "9タイプ数秘（1桁還元）",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.ReduceAll,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            ),
            new(
                RuleSetId: "USER_DEFINED",
                DisplayName: "ユーザー定義",
                Category: "カスタム",
                Editable: true,
                Description: "各計算条件（対応表・マスターナンバー・Y判定・ライフパス算法・カルミックデット・バースデー・周期）を自分で組み合わせる流派。「流派・マスタ」画面で編集できます。",
                Profile: new CalculationProfile(
                    RuleSetId: "USER_DEFINED",
                    DisplayName: "ユーザー定義",
                    LetterMap: LetterMapMode.Pythagorean,
                    MasterNumber: MasterNumberMode.Keep112233,
                    YClassification: YClassificationMode.AlwaysConsonant,
                    LifePath: LifePathMethod.DigitSumAll,
                    KarmicDebt: KarmicDebtMode.Detect,
                    BirthdayNumber: BirthdayNumberMode.PreserveMaster,
                    PersonalCycle: PersonalCycleMode.PreserveMaster
                )
            )
        };

        // With no store, the null-conditional call yields null and the built-in USER_DEFINED
        // defaults stay. The store's Load also returns null for a missing or unreadable file, so a
        // bad file never stops construction.
        var savedUser = userStore?.Load();
        if (savedUser is not null)
        {
            // Finds the entry by the store's RuleSetId constant, which must equal the USER_DEFINED
            // literal above. If no entry had that id, FindIndex would return -1 and the indexer on
            // the next line would throw ArgumentOutOfRangeException.
            var i = _ruleSets.FindIndex(r => r.RuleSetId == JsonUserRuleSetStore.RuleSetId);
            // The with expression builds a new descriptor that copies id, name, category, Editable
            // and description and swaps only Profile. A saved file can therefore change
            // calculation settings but never the entry's text or editability.
            _ruleSets[i] = _ruleSets[i] with { Profile = savedUser };
        }
    }

    /// <summary>
    /// Returns the list itself typed as read-only, so every call sees the same thirteen entries.
    /// </summary>
    public IReadOnlyList<RuleSetDescriptor> GetAll() => _ruleSets;

    /// <summary>
    /// Linear search with case-sensitive ordinal equality. For example, "standard_jp" finds nothing
    /// and throws InvalidOperationException naming the id, while "STANDARD_JP" returns the first
    /// entry. A null id also matches nothing and throws. Ids here are unique, so FirstOrDefault
    /// never chooses among duplicates.
    /// </summary>
    public RuleSetDescriptor GetRequired(string ruleSetId) =>
        _ruleSets.FirstOrDefault(x => x.RuleSetId == ruleSetId)
            ?? throw new InvalidOperationException($"RuleSet not found: {ruleSetId}");
}
