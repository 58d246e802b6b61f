/*
 * The lecturer kit's teaching content for one sample chart: the calculation steps (taken from
 * CalculationExplainer) and a short quiz whose answers are read from the chart. The kit is handed
 * to students, so the sample person's name never appears: the steps that work on the name's
 * letters keep their rule and result but mask the derivation. Beginner covers the letters, life
 * path, destiny and personal year and three questions on the birth date; Intermediate covers all
 * seven steps and adds the pinnacle, challenge and master-number questions.
 */
using NumerologyPro.Application.Operations;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Application.Learning;

public static class LecturerKitContentBuilder
{
    /// <summary>Steps working on the name's letters (letters, destiny, soul and personality, distribution).</summary>
    private static readonly int[] NameSteps = [1, 3, 4, 7];

    private static readonly int[] BeginnerSteps = [1, 2, 3, 6];

    public const string MaskedDerivation = "（受講者の氏名にかかわるため、つづりと文字ごとの数値は伏せています。ご自身のお名前で同じ手順を練習してください。）";

    public static IReadOnlyList<LecturerKitStepDto> BuildSteps(NumerologyChart chart, LecturerKitLevel level) =>
        CalculationExplainer.Explain(chart)
            .Where(s => level != LecturerKitLevel.Beginner || BeginnerSteps.Contains(s.Index))
            .Select(s => NameSteps.Contains(s.Index)
                ? new LecturerKitStepDto(s.Index, s.Title, s.Rule, MaskedDerivation, s.Result, true)
                : new LecturerKitStepDto(s.Index, s.Title, s.Rule, s.Derivation, s.Result, false))
            .ToList();

    public static IReadOnlyList<LecturerKitQuizDto> BuildQuiz(NumerologyChart chart, LecturerKitLevel level)
    {
        var birth = chart.Input.BirthDate;
        static string Chain(CoreNumber n) => string.Join(" → ", n.ReductionChain);
        var quiz = new List<(string Q, string A, string Why)>
        {
            ($"{birth:yyyy年M月d日}生まれの方のライフパスナンバーは？", chart.LifePath.Label, $"生年月日の数字を足して還元します：{Chain(chart.LifePath)}"),
            ($"{birth.Day}日生まれの方のバースデーナンバーは？", chart.Birthday.Label, $"生まれた日の数字を還元します：{Chain(chart.Birthday)}"),
            ($"{chart.ReferenceDate.Year}年のパーソナルイヤーは？", chart.PersonalYear.Label, $"誕生月・誕生日と今年の数字を足して還元します：{Chain(chart.PersonalYear)}"),
        };
        if (level == LecturerKitLevel.Intermediate)
        {
            var p = chart.Pinnacles.FirstOrDefault();
            var c = chart.Challenges.FirstOrDefault();
            if (p is not null) quiz.Add(("第1ピナクルの数と期間は？", $"{p.Number.Label}（{p.PeriodLabel}）", "誕生月と誕生日の数を足して還元し、期間は「36 − ライフパス（一桁）」歳までです。"));
            if (c is not null) quiz.Add(("第1チャレンジの数は？", c.Value.ToString(), "誕生月と誕生日の数の差（大きい方から小さい方を引く）です。"));
            quiz.Add(("このライフパスはマスターナンバーですか？", chart.LifePath.IsMaster ? "はい" : "いいえ",
                "還元の途中で 11・22・33 になったときだけマスターナンバーとして保持します。"));
        }
        return quiz.Select((x, i) => new LecturerKitQuizDto(i + 1, x.Q, x.A, x.Why)).ToList();
    }
}
