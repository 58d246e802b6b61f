/*
 * Tests of NumerologyPro.Core on made-up clients under the Pythagorean defaults (the same choices
 * as the STANDARD_JP rule set). Every expected value was worked out by hand from the rules in the
 * code. The main client is 掲示 太郎 / KEIJI TARO / 1990-05-12: K2 E5 I9 J1 I9 T2 A1 R9 O6 give
 * 44/8, the vowels 30/3, the consonants 14/5 (karmic debt 14); the date gives 19+5+3 = 27/9.
 */
using FortuneKit.Domain;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Tests;

public class CoreTests
{
    private static readonly NumerologyCalculationEngine Engine = new();
    private static readonly CalculationProfile Pyth = new("PYTHAGOREAN_BASE", "ピタゴラス式");
    private static readonly BirthProfile Taro = new("掲示 太郎", "けいじ たろう", "KEIJI TARO", "", new(1990, 5, 12), Gender.Male);
    private static readonly DateOnly Ref = new(2025, 3, 20);

    private static NumerologyChart TaroChart() => Engine.Compute(Taro, Pyth, Ref);

    private static NumerologyChart Chart(string name, string roman, DateOnly birth) =>
        Engine.Compute(new BirthProfile(name, "", roman, "", birth, Gender.Female), Pyth, Ref);

    [Fact]
    public void Compute_gives_core_numbers_cycles_pinnacles_debts_and_lessons()
    {
        var c = TaroChart();
        Assert.Equal("KEIJITARO", c.NormalizedSpelling);
        // Birthday 12/3; maturity 9 + 8 = 17/8.
        Assert.Equal(new[] { "27/9", "44/8", "30/3", "14/5", "12/3", "17/8" },
            new[] { c.LifePath, c.Expression, c.SoulUrge, c.Personality, c.Birthday, c.Maturity }.Select(n => n.Label));
        // 2025-03-20: year 5+3+9 = 17/8, month 8+3 = 11 (kept), day 11+20 = 31/4.
        Assert.Equal(new[] { "17/8", "11", "31/4" }, new[] { c.PersonalYear, c.PersonalMonth, c.PersonalDay }.Select(n => n.Label));
        // Month 5, day 3, year 19→1: pinnacles 8, 4, 12/3, 6; the first ends at 36-9 = 27.
        Assert.Equal(new[] { "8", "4", "12/3", "6" }, c.Pinnacles.Select(p => p.Number.Label));
        Assert.Equal(new[] { "0歳〜27歳", "28歳〜36歳", "37歳〜45歳", "46歳〜" }, c.Pinnacles.Select(p => p.PeriodLabel));
        // |5-3| = 2, |3-1| = 2, |2-2| = 0, |5-1| = 4.
        Assert.Equal(new[] { 2, 2, 0, 4 }, c.Challenges.Select(x => x.Value));
        Assert.Equal("46歳〜", c.Challenges[3].PeriodLabel);
        Assert.Equal(new KarmicDebtHit("パーソナリティ", 14), Assert.Single(c.KarmicDebts));
        // Values present: 1 (J A), 2 (K T), 5 (E), 6 (O), 9 (I I R).
        Assert.Equal(new[] { 3, 4, 7, 8 }, c.KarmicLessons);
        Assert.Equal(new[] { 9 }, c.HiddenPassions);
        Assert.Null(c.AltSpelling);

        // 5+3+8 = 16/7, 17/8, 18/9; the age is the plain year difference.
        Assert.Equal(new[] { (2024, 34, "16/7"), (2025, 35, "17/8"), (2026, 36, "18/9") },
            Engine.PersonalYearSeries(c, 2024, 3).Select(p => (p.Year, p.Age, p.Number.Label)));
    }

    [Fact]
    public void Advanced_profile_gives_inclusion_planes_bridges_and_special_letters()
    {
        var a = AdvancedNumerologyCalculator.Compute(TaroChart());
        // 9 counted letters, so 1.0 expected per number; 9 (three times) is the standout.
        Assert.Equal(new[] { 2, 2, 0, 0, 1, 1, 0, 0, 3 }, a.Inclusion.Select(x => x.Count));
        Assert.Equal(new[] { "多い", "多い", "欠落", "欠落", "標準", "標準", "欠落", "欠落", "突出" }, a.Inclusion.Select(x => x.Intensity));
        Assert.Equal(1.0, a.ExpectedPerNumber);
        Assert.Equal(5, a.SubconsciousSelf);
        // Physical EO 11→2, mental JA 2, emotional IITR 29→2, intuitive K 2.
        Assert.Equal(new[] { (2, 2, "EO"), (2, 2, "JA"), (4, 2, "IITR"), (1, 2, "K") },
            a.Planes.Select(p => (p.LetterCount, p.ReducedValue, p.Letters)));
        Assert.Equal(ExpressionPlane.Emotional, a.DominantPlane);
        Assert.Equal(new[] { 1, 2 }, a.Bridges.Select(b => b.Value)); // |9-8|, |3-5|
        Assert.Equal(new[] { ('K', 2), ('O', 6), ('E', 5) },
            new[] { a.Cornerstone, a.Capstone, a.FirstVowel }.Select(s => (s.Letter, s.Value)));
        Assert.Equal(4, a.BalanceNumber); // initials K2 + T2
    }

    [Fact]
    public void Compatibility_scores_two_charts_and_a_group_of_three()
    {
        var taro = TaroChart();
        // YAMADA HANAKO: 41/5, vowels 11, consonants 30/3; 1992-08-21: 21+8+3 = 32/5, birthday 21/3.
        var hanako = Chart("山田 花子", "YAMADA HANAKO", new(1992, 8, 21));
        // SUZUKI ICHIRO: 70/7, vowels 39/3, consonants 31/4; 1988-10-04: 26+1+4 = 31/4, birthday 4.
        var ichiro = Chart("鈴木 一郎", "SUZUKI ICHIRO", new(1988, 10, 4));

        // Life paths 9 and 5: even sum +4; birthdays 3 and 3: +4. Nothing else fires.
        var r = CompatibilityAnalyzer.Analyze(taro, hanako);
        Assert.Equal(58, r.TotalScore);
        Assert.Equal(new[] { 58, 58, 56, 63 }, r.Themes.Select(t => t.Score));
        Assert.Equal("掲示 太郎 と 山田 花子 の相性は 58 点（コアナンバー比較の参考値）。ライフパスが同じ気質系統（9と5）。歩調は合わせやすい。", r.Summary);
        Assert.Equal(2, r.Findings.Count);

        // 太郎×一郎: 9 and 4 odd -3, souls 3 and 3 +10 → 57; 花子×一郎: 5 and 4 odd -3, destinies 5 and 7 +5 → 52.
        var g = GroupCompatibilityAnalyzer.Analyze(new[] { ("太郎", taro), ("花子", hanako), ("一郎", ichiro) });
        Assert.Equal(new[] { ("太郎", "花子", 58), ("太郎", "一郎", 57), ("花子", "一郎", 52) }, g.Pairs.Select(p => (p.NameA, p.NameB, p.Score)));
        Assert.All(g.Pairs, p => Assert.Equal("標準", p.Label));
        Assert.Equal("3名・3組の平均 55 点。最も結びつきが強いのは 太郎×花子（58点）。", g.Summary);
    }

    [Fact]
    public void Lucky_days_mark_a_month_group_into_weeks_and_find_personal_days()
    {
        var chart = TaroChart();
        // March 2025 is personal month 11, so day d gives 11+d: 3/7 is 18/9 (the life path), 3/11 is 22.
        var days = LuckyDayCalculator.ForMonth(Engine, chart, 2025, 3);
        Assert.Equal("○△◎○△◎◎◎○○☆◎○△◎◎◎☆○△◎☆△◎◎◎☆○△◎○", string.Concat(days.Select(d => d.Mark)));
        Assert.Equal(("18/9", "ライフパス（9）と共鳴する日。自分らしく動ける"), (days[6].PersonalDayLabel, days[6].Note));
        Assert.Equal(("22", true), (days[10].PersonalDayLabel, days[10].IsMasterDay));

        // 2025-03-01 is a Saturday, so the first week holds one day.
        var weeks = MonthlyWeekGrouper.GroupByWeek(days);
        Assert.Equal(new[] { "第1週（3/1）", "第2週（3/2〜3/8）", "第3週（3/9〜3/15）", "第4週（3/16〜3/22）", "第5週（3/23〜3/29）", "第6週（3/30〜3/31）" },
            weeks.Select(w => w.Label));
        Assert.Equal(new[] { 1, 5, 5, 4, 4, 2 }, weeks.Select(w => w.GoodDayCount));
        Assert.Equal(new[] { 18, 22 }, weeks[3].MasterDays);

        // Day 11s: March 29/11 and 38/11 (3/18 lies before the start); April (month 3) 3+8 = 11 and 3+26 = 29/11.
        var hits = LuckyDayCalculator.FindPersonalDays(Engine, chart, 11, new DateOnly(2025, 3, 20), 2);
        Assert.Equal(new DateOnly[] { new(2025, 3, 27), new(2025, 4, 8), new(2025, 4, 26) }, hits.Select(h => h.Date));
    }

    [Fact]
    public void Naming_ranks_candidates_and_name_change_scores_a_new_spelling()
    {
        // Target 8, owner life path 9: KEIJI TARO 44/8 matches; Nana 12/3 harmonises (3,6,9);
        // Mirai 32/5 and Hikari 38/11 follow by value; kana and blank entries drop out.
        var ranked = NamingAnalyzer.Evaluate(new[] { "Hikari", " Mirai ", "ひかり", "", "Nana", "KEIJI TARO" }, Pyth, 8, 9, false);
        Assert.Equal(new[] { ("KEIJI TARO", "44/8"), ("Nana", "12/3"), ("Mirai", "32/5"), ("Hikari", "38/11") },
            ranked.Select(r => (r.Input, r.Expression.Label)));
        Assert.EndsWith("／狙った数と一致／本人のライフパスとは異質（新しい個性を足す）", ranked[0].Comment);
        Assert.EndsWith("／本人のライフパスと調和", ranked[1].Comment);
        Assert.Equal(19, ranked[3].SoulUrge.KarmicDebt); // I9 A1 I9 = 19 → 10 → 1

        // Adding U (3) gives 47/11, vowels 33, maturity 9+11 = 20/2 and resolves lesson 3.
        var sim = NameChangeSimulator.Simulate(Engine, TaroChart(), "KEIJI TAROU", 9);
        Assert.Equal("KEIJITAROU", sim.CandidateSpelling);
        Assert.Equal(new[] { ("44/8", "47/11", "マスターナンバー11を獲得"), ("30/3", "33", "マスターナンバー33を獲得"), ("14/5", "14/5", "変化なし") },
            sim.Rows.Take(3).Select(r => (r.Before, r.After, r.Change)));
        Assert.Equal(("17/8", "20/2"), (sim.Rows[3].Before, sim.Rows[3].After));
        Assert.Equal(("3・4・7・8", "4・7・8", "解消:3"), (sim.Rows[5].Before, sim.Rows[5].After, sim.Rows[5].Change));
        Assert.Equal("変化なし", sim.Rows[6].Change);
        // 50 + 6 (one lesson fewer) + 8 (name masters gained); 11→2 is no harmony with 9.
        Assert.Equal((64, "標準（好みで選んで可）", 2), (sim.Recommendation, sim.Verdict, sim.Notes.Count));
    }

    [Fact]
    public void Follow_up_detector_reports_pinnacle_challenge_and_birthday_in_window()
    {
        // Age 37 on 2027-05-12 starts pinnacle 3 (8+4 = 12/3) and challenge 3 (0).
        var events = NumerologyFollowUpDetector.Detect(Engine, "c1", "掲示 太郎", Taro.BirthDate, Gender.Male, new DateOnly(2027, 3, 1), 3, Pyth);
        Assert.Equal(new[] { ("ピナクル", "ピナクルが第3期（12/3）へ切り替わり"), ("チャレンジ", "チャレンジが第3期（0）へ切り替わり"), ("誕生日", "37歳の誕生日") },
            events.Select(e => (e.Kind, e.Title)));
        Assert.All(events, e => Assert.Equal(new DateOnly(2027, 5, 12), e.Date));
    }

    [Fact]
    public void Change_timeline_lists_year_month_universal_and_essence_changes()
    {
        // 2026: year 5+3+10 = 18/9, months 10/1, 11, 12/3, 13/4, 14/5 (December 2025: 20/2);
        // universal year 10/1. Essence at 36: KEIJI 36%26 = 10 → I (9), TARO 36%18 = 0 → T (2),
        // 11, where 35 gave I and O (15/6).
        var t = NumerologyChangeTimelineBuilder.Build(Engine, TaroChart(), new(2025, 12, 15), new(2026, 5, 31));
        Assert.Equal(new[]
        {
            ("2026-01-01", "パーソナルイヤーが18/9へ切り替わり"),
            ("2026-01-01", "パーソナルマンスが10/1へ切り替わり"),
            ("2026-01-01", "世界年（UY）が10/1へ切り替わり"),
            ("2026-02-01", "パーソナルマンスが11へ切り替わり"),
            ("2026-03-01", "パーソナルマンスが12/3へ切り替わり"),
            ("2026-04-01", "パーソナルマンスが13/4へ切り替わり"),
            ("2026-05-01", "パーソナルマンスが14/5へ切り替わり"),
            ("2026-05-12", "エッセンスが11へ切り替わり"),
        }, t.Select(e => (e.Date.ToString("yyyy-MM-dd"), e.Title)));
        Assert.StartsWith("36歳・トランジット I・T・", t[^1].Detail);
    }

    [Fact]
    public void Cockpit_snapshot_and_talk_script_read_the_computed_chart()
    {
        var chart = TaroChart();
        // Age 35 lies in the second period (28–36): pinnacle 4, challenge 2; 3/18 is day 29/11.
        var s = NumerologyCockpitSnapshotBuilder.Build(Engine, chart, new DateOnly(2025, 3, 18));
        Assert.Equal((35, 2, "4", 2, "17/8", "11"),
            (s.Age, s.CurrentPinnacle.Index, s.CurrentPinnacle.Number.Label, s.CurrentChallenge.Value, s.ThisYear.Label, s.ThisMonth.Label));
        Assert.Equal(("29/11", "☆"), (s.Today.PersonalDayLabel, s.Today.Mark));

        var script = TalkScriptGenerator.Generate(chart, "仕事");
        foreach (var part in new[]
                 {
                     "（掲示 太郎様 / テーマ：仕事）", "（ライフパス）は27/9。", "（ディスティニー）は44/8、", "（ソウル）は30/3です",
                     "ソウル3＝", "パーソナリティ5＝", "最も多い数は9。", "今年（2025年）の掲示 太郎様は、9年周期でいうとパーソナルイヤー17/8の年",
                     "パーソナルマンス11（", "いまは第2期（4＝",
                 })
            Assert.Contains(part, script);
    }

    [Theory]
    [InlineData(29, MasterNumberMode.Keep112233, KarmicDebtMode.Detect, new long[] { 29, 11 }, null)]
    [InlineData(29, MasterNumberMode.ReduceAll, KarmicDebtMode.Detect, new long[] { 29, 11, 2 }, null)]
    [InlineData(33, MasterNumberMode.Keep112233, KarmicDebtMode.Detect, new long[] { 33 }, null)]
    [InlineData(33, MasterNumberMode.Keep1122, KarmicDebtMode.Detect, new long[] { 33, 6 }, null)]
    [InlineData(49, MasterNumberMode.Keep112233, KarmicDebtMode.Detect, new long[] { 49, 13, 4 }, 13)]
    [InlineData(49, MasterNumberMode.Keep112233, KarmicDebtMode.None, new long[] { 49, 13, 4 }, null)]
    public void Reducer_keeps_masters_by_mode_and_marks_karmic_debt(long total, MasterNumberMode mode, KarmicDebtMode debtMode, long[] chain, int? debt)
    {
        var n = NumberReducer.Reduce(total, mode, debtMode);
        Assert.Equal(chain, n.ReductionChain);
        Assert.Equal((int)chain[^1], n.Value);
        Assert.Equal(debt, n.KarmicDebt);
    }

    [Fact]
    public void Kana_only_spelling_leaves_name_numbers_empty_and_full_width_alt_is_folded()
    {
        var chart = Engine.Compute(Taro with { RomanSpelling = "けいじ たろう", AltSpelling = "ＫＥＩＪＩ　ＴＡＲＯ" }, Pyth, Ref);
        Assert.Equal("", chart.NormalizedSpelling);
        // No letters: name numbers 0, maturity 9+0 = 9, every base number a lesson.
        Assert.Equal(new[] { 0, 0, 0, 9 }, new[] { chart.Expression, chart.SoulUrge, chart.Personality, chart.Maturity }.Select(n => n.Value));
        Assert.Empty(chart.HiddenPassions);
        Assert.Equal(Enumerable.Range(1, 9), chart.KarmicLessons);
        Assert.Equal(("KEIJITARO", "44/8"), (chart.AltSpelling.Spelling, chart.AltSpelling.Expression.Label));

        var a = AdvancedNumerologyCalculator.Compute(chart);
        Assert.All(a.Inclusion, c => Assert.Equal("欠落", c.Intensity));
        Assert.Equal(('—', 0, "対応表の範囲外"), (a.Cornerstone.Letter, a.Cornerstone.Value, a.Cornerstone.Trait));
        Assert.Equal(("母音がありません", 0), (a.FirstVowel.Trait, a.BalanceNumber));

        // Against a chart with letters only the dates count: life paths 9 and 9 +18, birthdays +4.
        var r = CompatibilityAnalyzer.Analyze(TaroChart(), chart);
        Assert.Equal((72, 3), (r.TotalScore, r.Findings.Count));
        Assert.Equal(new[] { 72, 72, 70, 77 }, r.Themes.Select(t => t.Score));
    }
}
