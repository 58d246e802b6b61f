/*
 * Compares a person's current chart with one recomputed for a new romanized spelling, keeping the
 * same input, profile and reference date so only name-driven numbers can differ. Simulate builds
 * display rows through NumberRow and ListRow, then hands both whole charts to Evaluate, which
 * starts from 50 and adjusts the score for life-path harmony, karmic-lesson count, master numbers
 * and name-side karmic debts. The score, verdict and notes go into NameChangeResult together with
 * the cleaned spelling. All methods are stateless; only the static Concords table is shared.
 */
using System;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services
{
    /// <summary>
    /// 改名前後の名前系の数の比較とおすすめ度評価。
    /// </summary>
    public static class NameChangeSimulator
    {
        /// <summary>単一数（1-9）に還元した値。マスターは還元して比較する。</summary>
        private static int Digit(CoreNumber n) => NumberReducer.ReduceToSingleDigit(n.Value);

        /// <summary>
        /// Three fixed groups of single digits; two different digits in the same group, such as 1
        /// and 7, count as harmonious.
        /// </summary>
        private static readonly int[][] Concords = { new[] { 1, 5, 7 }, new[] { 2, 4, 8 }, new[] { 3, 6, 9 } };

        /// <summary>
        /// Equal digits return false, so a perfect match is handled only by the exact-match branch;
        /// a digit outside 1-9 belongs to no group and never matches.
        /// </summary>
        private static bool SameConcord(int a, int b)
            => a != b && Array.Exists(Concords, g => g.Contains(a) && g.Contains(b));

        public static NameChangeResult Simulate(
            INumerologyCalculationEngine engine,
            NumerologyChart current,
            string candidateSpelling,
            int? ownerLifePath)
        {
            // 改名後の名前でエンジンを通し直す（ライフパスは本人のまま）
            var candidateInput = current.Input with { RomanSpelling = candidateSpelling };
            // The with expression copies the input record and changes only RomanSpelling, so the
            // candidate chart differs from the current one only through the name.
            var candidate = engine.Compute(candidateInput, current.Profile, current.ReferenceDate);

            var rows = new List<NameComparisonRow>
            {
                NumberRow("ディスティニー（社会での表現）", current.Expression, candidate.Expression),
                NumberRow("ソウル（心の奥の欲求）", current.SoulUrge, candidate.SoulUrge),
                NumberRow("パーソナリティ（外面）", current.Personality, candidate.Personality),
                NumberRow("マチュリティ（人生後半）", current.Maturity, candidate.Maturity),
                new NameComparisonRow("文字数", $"{current.Letters.Count}", $"{candidate.Letters.Count}",
                    current.Letters.Count == candidate.Letters.Count ? "変化なし" : "—"),
                ListRow("欠落数（カルミックレッスン）", current.KarmicLessons, candidate.KarmicLessons, fewerIsBetter: true),
                ListRow("ヒドゥンパッション", current.HiddenPassions, candidate.HiddenPassions, fewerIsBetter: false),
            };

            // Evaluate reads the charts directly, not the rows, so the rows only serve display and
            // do not affect the score.
            var (score, verdict, notes) = Evaluate(current, candidate, ownerLifePath);
            // CandidateSpelling holds the cleaned letters rather than the raw input.
            return new NameChangeResult(
                CandidateSpelling: LetterValueTable.CleanLetters(candidateSpelling),
                Rows: rows,
                Recommendation: score,
                Verdict: verdict,
                Notes: notes);
        }

        private static NameComparisonRow NumberRow(string item, CoreNumber before, CoreNumber after)
        {
            string remark;
            // The master check comes before the theme text, so going from 2 to 11 reports gaining
            // master 11; losing a master, such as 11 to 2, falls through to the theme of the new
            // value.
            if (before.Label == after.Label)
                remark = "変化なし";
            else if (after.IsMaster && !before.IsMaster)
                remark = $"マスターナンバー{after.Value}を獲得";
            else
                remark = NumberCatalog.Theme(after.Value) + "へ";
            return new NameComparisonRow(item, before.Label, after.Label, remark);
        }

        private static NameComparisonRow ListRow(string item, IReadOnlyList<int> before,
            IReadOnlyList<int> after, bool fewerIsBetter)
        {
            // Except gives distinct set differences, which are then sorted, so duplicates
            // collapse; for example, before {2,5} and after {5,7} give removed [2] and added [7].
            var removed = before.Except(after).OrderBy(n => n).ToList();
            var added = after.Except(before).OrderBy(n => n).ToList();
            string remark;
            // fewerIsBetter picks the wording and the order: resolved lessons come before new
            // gaps, while passions list increases first; null parts are dropped, so a one-sided
            // change shows a single phrase.
            if (removed.Count == 0 && added.Count == 0) remark = "変化なし";
            else if (fewerIsBetter)
                remark = string.Join("／", Enumerable.Where(
                    new[]
                    {
                        removed.Count > 0 ? "解消:" + string.Join("・", removed) : null,
                        added.Count > 0 ? "新たな欠落:" + string.Join("・", added) : null,
                    },
                    s => s is not null));
            else
                remark = string.Join("／", Enumerable.Where(
                    new[]
                    {
                        added.Count > 0 ? "増:" + string.Join("・", added) : null,
                        removed.Count > 0 ? "減:" + string.Join("・", removed) : null,
                    },
                    s => s is not null));
            // Empty lists are shown as なし rather than as a blank cell.
            return new NameComparisonRow(item,
                before.Count == 0 ? "なし" : string.Join("・", before),
                after.Count == 0 ? "なし" : string.Join("・", after),
                remark);
        }

        private static (int score, string verdict, IReadOnlyList<string> notes)
            Evaluate(NumerologyChart current, NumerologyChart candidate, int? ownerLifePath)
        {
            // 改名後の名前から算出可能なのは名前ベースの数（ディスティニー・ソウル・
            // パーソナリティ・カルミックデット）。ライフパスは誕生日に依存する数で
            // 改名の影響を受けないため、ディスティニー×ライフパスの調和で評価する。
            // ownerLifePath が渡された場合はそちらを、それ以外は現在のチャートの
            // ライフパスを使う。
            var notes = new List<string>();
            int score = 50;
            bool hasOwnerLifePath = ownerLifePath.HasValue;
            // An explicit life path is reduced the same way Digit reduces chart numbers, so 11
            // compares as 2.
            int owner = hasOwnerLifePath ? NumberReducer.ReduceToSingleDigit(ownerLifePath!.Value) : Digit(current.LifePath);
            int candDest = Digit(candidate.Expression);

            // ① 改名後のディスティニーが（誕生日由来の）ライフパスと一致（最強）
            if (candDest == owner)
            {
                // The three harmony branches are exclusive and checked from strongest to weakest;
                // digits 2 and 8 both sum to 10 and share a group, so they earn the concord +12,
                // while 3 and 7 earn only the complement +8.
                score += 20;
                notes.Add($"改名後のディスティニー（{candDest}）が本人のライフパス（{owner}）と一致し、生き方と表現がそろいます");
            }
            else if (SameConcord(candDest, owner))
            {
                score += 12;
                notes.Add($"改名後のディスティニー（{candDest}）が本人のライフパス（{owner}）と同じ仲間グループで調和します");
            }
            else if (candDest + owner == 10)
            {
                score += 8;
                notes.Add($"改名後のディスティニー（{candDest}）が本人のライフパス（{owner}）と補完の関係になります");
            }

            // ② 欠落数（カルミックレッスン）の増減
            int delta = candidate.KarmicLessons.Count - current.KarmicLessons.Count;
            if (delta < 0)
            {
                // The bonus is 6 per removed lesson, capped at 15; two fewer gives +12, and three
                // fewer gives 15 instead of 18.
                score += Math.Min(15, -delta * 6);
                notes.Add($"名前に含まれる数の種類が増え、欠落数（カルミックレッスン）が{-delta}つ減ってバランスが向上します");
            }
            else if (delta > 0)
            {
                // The penalty is 5 per added lesson, capped at 12; three more gives -12 instead of
                // -15.
                score -= Math.Min(12, delta * 5);
                notes.Add($"欠落数（カルミックレッスン）が{delta}つ増えます。補いたいテーマが増える点に留意してください");
            }

            // ③ マスターナンバーの獲得／喪失（名前系のみ）
            bool candMaster = candidate.Expression.IsMaster || candidate.SoulUrge.IsMaster;
            // Only Expression and SoulUrge are checked for masters; Personality is ignored here.
            bool curMaster = current.Expression.IsMaster || current.SoulUrge.IsMaster;
            if (candMaster && !curMaster)
            {
                score += 8;
                notes.Add("改名後に名前系のマスターナンバー（11/22/33）を得ます（感受性・使命感が強まる一方、振れ幅も大きくなります）");
            }
            else if (!candMaster && curMaster)
            {
                score -= 4;
                notes.Add("改名後に名前系のマスターナンバーが外れ、より地に足のついた数になります");
            }

            // ④ 名前系のカルミックデット増減
            static bool IsNameSide(KarmicDebtHit d)
                => d.Source is "ディスティニー" or "ソウル" or "パーソナリティ";
            // Only the difference in counts matters, for a fixed ±6, so swapping one name-side
            // debt for another scores nothing.
            int candDebt = candidate.KarmicDebts.Count(d => IsNameSide(d));
            int curDebt = current.KarmicDebts.Count(d => IsNameSide(d));
            if (candDebt < curDebt) { score += 6; notes.Add("名前系のカルミックデットが減ります"); }
            else if (candDebt > curDebt) { score -= 6; notes.Add("名前系のカルミックデットが増えます（過去から持ち越す学びのテーマが増えるとされます）"); }

            // Notes are empty only when no rule fired, which leaves the score at exactly 50.
            if (notes.Count == 0)
                notes.Add("名前系の数に大きな変化はありません。響き・画数・印象など数秘術以外の観点でもご検討ください。");

            // The raw score spans 28 (50-12-4-6) to 99 (50+20+15+8+6), so with these weights only
            // the upper bound of 95 can take effect.
            score = Math.Clamp(score, 5, 95);   // 上下限ガード
            // Examples: no change gives 50 and the standard verdict; concord alone gives 62, still
            // standard; an exact match plus one fewer lesson gives 76, which is recommended.
            string verdict = score >= 70 ? "おすすめ" : score >= 50 ? "標準（好みで選んで可）" : "慎重に検討";
            return (score, verdict, notes);
        }
    }

    /// <summary>改名比較の計算結果。</summary>
    public sealed record NameChangeResult(
        string CandidateSpelling,
        IReadOnlyList<NameComparisonRow> Rows,
        int Recommendation,
        string Verdict,
        IReadOnlyList<string> Notes);
}
