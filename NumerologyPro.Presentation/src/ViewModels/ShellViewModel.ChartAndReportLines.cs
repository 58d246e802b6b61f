using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Licensing;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Models;
using NumerologyPro.Text;

namespace NumerologyPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    public void RecomputeChart()
    {
        var profile = BuildBirthProfileFromIntake(out var err);
        if (profile is null)
        {
            if (IsTrial && err == global::FortuneKit.Licensing.TrialInputPolicy.OutOfRangeMessage)
            {
                StatusMessage = err;
            }
            return;
        }

        try
        {
            var result = _executeReading.Execute(profile, SelectedRuleSetId, ReadingTheme);
            MonthlyCycles = result.MonthlyCycles;
            YearSeries = _engine.PersonalYearSeries(result.Chart, result.Chart.ReferenceDate.Year - 2, 12);
            LastChart = result.Chart;
            PreviewText = ApplyTrialTextNotice(result.Text.DraftText);

            // 入力プロフィール・ルールセット・テーマをキーに「現在入力している鑑定書」が何かを特定する。
            // 同じ人・同じテーマで再計算しても読み物を潰さず、別の人・別のルールセットに切り替わったときだけ
            // 既定の読み物で上書きする。
            var subjectKey = MakeReadingSubjectKey(profile, SelectedRuleSetId, ReadingTheme);
            if (string.IsNullOrEmpty(ReadingEditorText) || subjectKey != _readingSubjectKey)
            {
                ReadingEditorText = ApplyTrialTextNotice(result.Text.DeliveryText);
            }
            _readingSubjectKey = subjectKey;

            // ルールセットの比較は一度だけ並べ、切り替えで差し替えない。
            if (RuleSetComparisonRows.Count == 0)
            {
                foreach (var item in _executeReading.CompareAllRuleSets(profile))
                    RuleSetComparisonRows.Add(item);
            }

            RefreshCockpit();
        }
        catch
        {
            // 入力途中では例外を出さない
        }
    }

    private static string MakeReadingSubjectKey(
        BirthProfile profile,
        string ruleSetId,
        string theme)
        => $"{profile.DisplayName}|{profile.RomanSpelling}|{profile.AltSpelling}|{profile.BirthDate:yyyyMMdd}|{profile.Gender}|{ruleSetId}|{theme}";

    public BirthProfile BuildBirthProfileFromIntake(out string error)
    {
        error = null;
        if (!TryParseDate(IntakeBirthDateText, out var date))
        {
            error = "生年月日は yyyy/MM/dd 形式で入力してください。";
            return null;
        }

        if (IsTrial && !TrialInputPolicy.IsAllowed(date))
        {
            error = TrialInputPolicy.OutOfRangeMessage;
            return null;
        }

        var spelling = IntakeSpelling.Trim();
        if (string.IsNullOrWhiteSpace(spelling))
        {
            spelling = HepburnRomanizer.ToRomaji(IntakeKana);
        }

        if (string.IsNullOrWhiteSpace(spelling))
        {
            error = "数秘用つづり（ローマ字）を入力してください。「ふりがなから変換」で下書きを作れます。";
            return null;
        }

        var gender = IntakeGenderText.Trim() switch
        {
            "男" or "男性" => Gender.Male,
            "女" or "女性" => Gender.Female,
            _ => Gender.Unspecified
        };

        var displayName = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        var alt = string.IsNullOrWhiteSpace(IntakeAltSpelling) ? null : IntakeAltSpelling.Trim();

        return new BirthProfile(
            displayName,
            IntakeKana.Trim(),
            spelling,
            alt,
            date,
            gender);
    }

    private BirthProfile BuildProfileForCustomer(CustomerListItem customer)
    {
        var saved = _spellingStore.Load(customer.CustomerId);
        var spelling = saved?.RomanSpelling;
        if (string.IsNullOrWhiteSpace(spelling))
        {
            spelling = HepburnRomanizer.ToRomaji(customer.Kana);
        }

        return new BirthProfile(
            customer.DisplayName,
            customer.Kana,
            spelling ?? "",
            saved?.AltSpelling,
            customer.BirthDate,
            customer.GenderLabel == "男" ? Gender.Male : customer.GenderLabel == "女" ? Gender.Female : Gender.Unspecified);
    }

    private void SaveSpellingFor(string customerId)
    {
        try
        {
            var spelling = IntakeSpelling.Trim();
            if (string.IsNullOrWhiteSpace(spelling) == false)
            {
                _spellingStore.Save(customerId, new SpellingRecord(
                    spelling,
                    string.IsNullOrWhiteSpace(IntakeAltSpelling) ? null : IntakeAltSpelling.Trim()));
            }
        }
        catch
        {
        }
    }

    public static global::System.Collections.Generic.IReadOnlyList<ReadingLineDto> BuildReportLines(
        global::NumerologyPro.Core.Domain.NumerologyChart chart,
        global::System.Collections.Generic.IReadOnlyList<global::NumerologyPro.Application.Readings.CycleRowDto> monthlyCycles,
        global::System.Collections.Generic.IReadOnlyList<global::NumerologyPro.Core.Domain.PersonalYearPoint> yearSeries)
    {
        var lines = new global::System.Collections.Generic.List<global::FortuneKit.Application.Operations.ReadingLineDto>();

        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("入力", "数秘用つづり", chart.NormalizedSpelling, $"{chart.Letters.Count}文字・{(chart.Profile.LetterMap == global::NumerologyPro.Core.Domain.LetterMapMode.Chaldean ? "カルデア式" : "ピタゴラス式")}"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", "ライフパス", chart.LifePath.Label, "生年月日の合算。人生の幹"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", "ディスティニー", chart.Expression.Label, "名前の全文字。社会での表現"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", "ソウル", chart.SoulUrge.Label, "母音の合計。心の奥の欲求"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", "パーソナリティ", chart.Personality.Label, "子音の合計。周囲に映る顔"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", "バースデー", chart.Birthday.Label, "生まれ日。日々の武器"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", "マチュリティ", chart.Maturity.Label, "LP+ディスティニー。人生後半のテーマ"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("周期", $"パーソナルイヤー（{chart.ReferenceDate.Year}年）", chart.PersonalYear.Label, global::NumerologyPro.Core.Services.NumberCatalog.Theme(chart.PersonalYear.Value)));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("周期", $"パーソナルマンス（{chart.ReferenceDate.Month}月）", chart.PersonalMonth.Label, global::NumerologyPro.Core.Services.NumberCatalog.Theme(chart.PersonalMonth.Value)));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("周期", "パーソナルデー（基準日）", chart.PersonalDay.Label, global::NumerologyPro.Core.Services.NumberCatalog.Theme(chart.PersonalDay.Value)));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("数字分布", "ヒドゥンパッション", chart.HiddenPassions.Count == 0 ? "—" : string.Join("・", chart.HiddenPassions), "名前に最多の数"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("数字分布", "カルミックレッスン", chart.KarmicLessons.Count == 0 ? "なし" : string.Join("・", chart.KarmicLessons), "名前に無い数（欠落数）"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("数字分布", "カルミックデット", chart.KarmicDebts.Count == 0 ? "なし" : string.Join("・", chart.KarmicDebts.Select(k => $"{k.Source}{k.Debt}")), "13/14/16/19"));

        // サブコンシャスセルフ／優勢プレーン・四分野／架け橋／要石・冠石・第一母音／バランスナンバー
        var advanced = global::NumerologyPro.Core.Services.AdvancedNumerologyCalculator.Compute(chart);
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("詳細チャート", "サブコンシャスセルフ", advanced.SubconsciousSelf.ToString(), global::NumerologyPro.Core.Services.AdvancedNumberCatalog.SubconsciousSelfGuide(advanced.SubconsciousSelf)));
        var dominantPlaneLabel = advanced.Planes.First(p => p.Plane == advanced.DominantPlane).Label;
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("詳細チャート", "優勢プレーン（四分野）", dominantPlaneLabel, global::NumerologyPro.Core.Services.AdvancedNumberCatalog.PlaneGuide(advanced.DominantPlane)));
        foreach (var plane in advanced.Planes)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("詳細チャート", $"四分野 {plane.Label}", $"{plane.LetterCount}文字 / 数{plane.ReducedValue}", plane.Letters));
        }
        foreach (var bridge in advanced.Bridges)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("詳細チャート", $"架け橋 {bridge.Name}", bridge.Value.ToString(), global::NumerologyPro.Core.Services.AdvancedNumberCatalog.BridgeGuide(bridge.Value)));
        }
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("詳細チャート", "要石・冠石・第一母音", $"{advanced.Cornerstone.Letter}・{advanced.Capstone.Letter}・{advanced.FirstVowel.Letter}", $"最初/最後/最初の母音の文字（{advanced.Cornerstone.Value}・{advanced.Capstone.Value}・{advanced.FirstVowel.Value}）"));
        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("詳細チャート", "バランスナンバー", advanced.BalanceNumber == 0 ? "—" : advanced.BalanceNumber.ToString(), global::NumerologyPro.Core.Services.AdvancedNumberCatalog.BalanceGuide(advanced.BalanceNumber)));

        // エッセンスナンバー（前年から12年分）
        var currentAge = global::System.Math.Max(0, chart.ReferenceDate.Year - chart.Input.BirthDate.Year);
        foreach (var row in global::NumerologyPro.Core.Services.EssenceTransitCalculator.Timeline(chart, global::System.Math.Max(0, currentAge - 1), 12))
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("エッセンス", $"{row.Year}年（{row.Age}歳）", row.Essence.Label, $"トランジット{row.TransitLabel}・{(global::NumerologyPro.Core.Services.AdvancedNumberCatalog.EssenceGuide(row.Essence.Value))}" + (row.Age == currentAge ? "（今年）" : "")));
        }

        foreach (var pinnacle in chart.Pinnacles)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("ピナクル", $"第{pinnacle.Index}期（{pinnacle.PeriodLabel}）", pinnacle.Number.Label, global::NumerologyPro.Core.Services.NumberCatalog.Theme(pinnacle.Number.Value)));
        }
        foreach (var challenge in chart.Challenges)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("チャレンジ", $"第{challenge.Index}期（{challenge.PeriodLabel}）", challenge.Value.ToString(), challenge.Value == 0 ? "課題が固定されない期間" : global::NumerologyPro.Core.Services.NumberCatalog.Theme(challenge.Value)));
        }
        foreach (var point in yearSeries)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("年運", $"{point.Year}年（{point.Age}歳）", point.Number.Label, global::NumerologyPro.Core.Services.NumberCatalog.Theme(point.Number.Value) + (point.Year == chart.ReferenceDate.Year ? "・今年" : "")));
        }
        foreach (var cycle in monthlyCycles)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("月運", cycle.Period, cycle.NumberLabel, cycle.Theme));
        }

        return lines;
    }

    public static global::System.Collections.Generic.IReadOnlyList<global::FortuneKit.Application.Operations.ReadingLineDto> BuildLifetimeReportLines(
        global::NumerologyPro.Core.Domain.NumerologyChart chart,
        global::NumerologyPro.Core.Services.INumerologyCalculationEngine engine)
    {
        var lines = new global::System.Collections.Generic.List<global::FortuneKit.Application.Operations.ReadingLineDto>();

        lines.Add(new ReadingLineDto("人生周期概要", "ライフパス", chart.LifePath.Label, NumerologyPro.Core.Services.NumberCatalog.Meaning(chart.LifePath.Value)));
        lines.Add(new ReadingLineDto("人生周期概要", $"現在の9年周期（{chart.ReferenceDate.Year}年）", "パーソナルイヤー " + chart.PersonalYear.Label, NumerologyPro.Core.Services.NumberCatalog.PersonalYearGuide(chart.PersonalYear.Value)));

        foreach (var pinnacle in chart.Pinnacles)
        {
            lines.Add(new ReadingLineDto("生涯ピナクル総覧", pinnacle.PeriodLabel, pinnacle.Number.Label, NumerologyPro.Core.Services.NumberCatalog.PinnacleGuide(pinnacle.Number.Value)));
        }

        foreach (var challenge in chart.Challenges)
        {
            lines.Add(new ReadingLineDto("生涯チャレンジ総覧", challenge.PeriodLabel, challenge.Value.ToString(), NumerologyPro.Core.Services.NumberCatalog.ChallengeGuide(challenge.Value)));
        }

        var domains = new[] { "仕事", "恋愛", "健康", "金運" };
        foreach (var pinnacle in chart.Pinnacles)
        {
            foreach (var domain in domains)
            {
                lines.Add(new ReadingLineDto(
                    "生涯ピナクル分野傾向",
                    pinnacle.PeriodLabel + "｜" + domain,
                    NumerologyPro.Text.ReadingMaster.NumberForTheme(pinnacle.Number.Value, domain),
                    ""));
            }
        }

        var birthYear = chart.Input.BirthDate.Year;
        var yearPoints = engine.PersonalYearSeries(chart, birthYear, 101);
        var currentYear = chart.ReferenceDate.Year;
        foreach (var pin in chart.Pinnacles)
        {
            var endAge = pin.EndAge ?? 100;
            foreach (var point in yearPoints.Where(pt => pt.Age >= pin.StartAge && pt.Age <= endAge))
            {
                lines.Add(new ReadingLineDto(
                    "生涯ピナクル年運",
                    $"{pin.PeriodLabel}｜{point.Age}",
                    $"{point.Year}年",
                    point.Number.Label + "・" + NumerologyPro.Core.Services.NumberCatalog.Theme(point.Number.Value) + (point.Year == currentYear ? "・今年" : "")));
            }
        }

        foreach (var row in global::NumerologyPro.Core.Services.EssenceTransitCalculator.Timeline(chart, 0, 101))
        {
            lines.Add(new ReadingLineDto("生涯エッセンス年表", row.Age.ToString(global::System.Globalization.CultureInfo.InvariantCulture), $"{row.Year}年　{row.Essence.Label}", row.TransitLabel));
        }

        return lines;
    }

    public static global::System.Collections.Generic.IReadOnlyList<global::FortuneKit.Application.Operations.ReadingLineDto> BuildLifetimePremiumDeepDiveLines(
        global::NumerologyPro.Core.Domain.NumerologyChart chart)
    {
        var lines = new global::System.Collections.Generic.List<global::FortuneKit.Application.Operations.ReadingLineDto>();
        if (!global::NumerologyPro.Text.Library.PremiumReadingLibrary.Enabled) return lines;

        foreach (var pinnacle in chart.Pinnacles)
        {
            var entry = global::NumerologyPro.Text.Library.PinnacleChallengeLibrary.Find(pinnacle.Number.Value, pinnacle.Index);
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯ピナクル深読み", pinnacle.PeriodLabel, pinnacle.Number.Label, entry.Body));
            }
        }

        foreach (var challenge in chart.Challenges)
        {
            var entry = global::NumerologyPro.Text.Library.KarmicLibrary.FindChallenge(challenge.Value);
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯チャレンジ深読み", challenge.PeriodLabel, challenge.Value.ToString(global::System.Globalization.CultureInfo.InvariantCulture), entry.Body));
            }
        }

        foreach (var debt in chart.KarmicDebts.Select(d => d.Debt).Distinct())
        {
            var entry = global::NumerologyPro.Text.Library.KarmicLibrary.FindDebt(debt, "habit");
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯カルミック深読み", $"カルミックデット{debt}", entry.Title, entry.Body));
            }
        }

        foreach (var lesson in chart.KarmicLessons)
        {
            var entry = global::NumerologyPro.Text.Library.KarmicLibrary.FindLesson(lesson);
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯カルミック深読み", $"カルミックレッスン{lesson}", entry.Title, entry.Body));
            }
        }

        var advanced = global::NumerologyPro.Core.Services.AdvancedNumerologyCalculator.Compute(chart);
        foreach (var cell in advanced.Inclusion.Where(c => c.Intensity == "突出"))
        {
            var entry = global::NumerologyPro.Text.Library.InclusionPlanesLibrary.FindPeak(cell.Number);
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯包含・架け橋深読み", $"突出{cell.Number}", entry.Title, entry.Body));
            }
        }
        foreach (var cell in advanced.Inclusion.Where(c => c.Intensity == "欠落"))
        {
            var entry = global::NumerologyPro.Text.Library.InclusionPlanesLibrary.FindMissing(cell.Number);
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯包含・架け橋深読み", $"欠落{cell.Number}", entry.Title, entry.Body));
            }
        }
        var planeKey = advanced.DominantPlane switch
        {
            global::NumerologyPro.Core.Services.ExpressionPlane.Physical => "physical",
            global::NumerologyPro.Core.Services.ExpressionPlane.Mental => "mental",
            global::NumerologyPro.Core.Services.ExpressionPlane.Emotional => "emotional",
            _ => "intuitive",
        };
        foreach (var kind in new[] { "strength", "grow" })
        {
            var entry = global::NumerologyPro.Text.Library.InclusionPlanesLibrary.FindPlane(planeKey, kind);
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯包含・架け橋深読み", $"優勢プレーン（{kind}）", entry.Title, entry.Body));
            }
        }
        foreach (var bridge in advanced.Bridges)
        {
            var entry = global::NumerologyPro.Text.Library.InclusionPlanesLibrary.FindBridge(bridge.Value);
            if (entry is not null)
            {
                lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯包含・架け橋深読み", $"架け橋 {bridge.Value}", bridge.Name + "｜" + entry.Title, entry.Body));
            }
        }
        var subEntry = global::NumerologyPro.Text.Library.InclusionPlanesLibrary.FindSubconscious(advanced.SubconsciousSelf);
        if (subEntry is not null)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯包含・架け橋深読み", "サブコンシャスセルフ", subEntry.Title, subEntry.Body));
        }

        foreach (var pinnacle in chart.Pinnacles)
        {
            var essence = global::NumerologyPro.Core.Services.EssenceTransitCalculator.ForAge(chart, pinnacle.StartAge);
            foreach (var kind in new[] { "way", "caution" })
            {
                var entry = global::NumerologyPro.Text.Library.EssenceLibrary.Find(essence.Essence.Value, kind);
                if (entry is not null)
                {
                    lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("生涯エッセンス深読み", pinnacle.PeriodLabel, entry.Title + "（エッセンス" + essence.Essence.Label + "）", entry.Body));
                }
            }
        }

        return lines;
    }

    public static global::System.Collections.Generic.IReadOnlyList<global::FortuneKit.Application.Operations.ReadingLineDto> BuildCalculationGuideReportLines(
        global::NumerologyPro.Core.Domain.NumerologyChart chart)
    {
        var lines = new global::System.Collections.Generic.List<global::FortuneKit.Application.Operations.ReadingLineDto>();
        foreach (var step in global::NumerologyPro.Application.Learning.CalculationExplainer.Explain(chart))
        {
            var derivation = step.Derivation.Replace("\r\n", "\n").Replace("\n", "　／　");
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto(
                "計算ガイド",
                $"手順{step.Index}　{step.Title}",
                step.Rule,
                derivation + "　→　結果：" + step.Result));
        }
        return lines;
    }

    /// <summary>
    /// 相性レポートの行。二人それぞれの入力とコアナンバーを並べ、続けて相性の総合スコア・テーマ別スコア・所見を載せる。
    /// </summary>
    public static global::System.Collections.Generic.IReadOnlyList<global::FortuneKit.Application.Operations.ReadingLineDto> BuildCompatibilityReportLines(
        global::NumerologyPro.Core.Domain.NumerologyChart chartA,
        global::NumerologyPro.Core.Domain.NumerologyChart chartB,
        global::NumerologyPro.Core.Services.CompatibilityResult result)
    {
        var nameA = string.IsNullOrWhiteSpace(chartA.Input.DisplayName) ? result.NameA : chartA.Input.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(chartB.Input.DisplayName) ? result.NameB : chartB.Input.DisplayName;
        var lines = new global::System.Collections.Generic.List<global::FortuneKit.Application.Operations.ReadingLineDto>();

        void AddPerson(string label, global::NumerologyPro.Core.Domain.NumerologyChart c)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("入力", label + "の数秘用つづり", c.NormalizedSpelling, $"{c.Letters.Count}文字・{(c.Profile.LetterMap == global::NumerologyPro.Core.Domain.LetterMapMode.Chaldean ? "カルデア式" : "ピタゴラス式")}"));
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", label + "のライフパス", c.LifePath.Label, "生年月日の合算。人生の幹"));
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", label + "のディスティニー", c.Expression.Label, "名前の全文字。社会での表現"));
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", label + "のソウル", c.SoulUrge.Label, "母音の合計。心の奥の欲求"));
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", label + "のパーソナリティ", c.Personality.Label, "子音の合計。周囲に映る顔"));
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("コアナンバー", label + "のバースデー", c.Birthday.Label, "生まれ日。日々の武器"));
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("数字分布", label + "のヒドゥンパッション", c.HiddenPassions.Count == 0 ? "—" : string.Join("・", c.HiddenPassions), "名前に最多の数"));
        }

        AddPerson(nameA, chartA);
        AddPerson(nameB, chartB);

        lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("相性", "総合スコア", $"{result.TotalScore}点", result.Summary));
        foreach (var theme in result.Themes)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("相性", theme.Theme, $"{theme.Score}点", theme.Comment));
        }
        foreach (var finding in result.Findings)
        {
            lines.Add(new global::FortuneKit.Application.Operations.ReadingLineDto("相性", "所見", finding, ""));
        }

        return lines;
    }
}
