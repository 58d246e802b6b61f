/*
 * Pairs each calculation-rule option with a display label in fixed arrays, and offers generic
 * helpers that list the labels, find the label for a value, and map a label back to its value.
 * Both lookups fall back to entry 0 when nothing matches, so each array's first item acts as the
 * default, and every array must be non-empty or `axis[0]` throws.
 */
using System.Collections.Generic;
using System.Linq;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Presentation.Models;

/// <summary>
/// ルールセットの各軸について、表示ラベルと値の組を一元管理する。
/// ルール比較・保存ルールセット編集の双方から参照される。
/// </summary>
public static class RuleSetAxisLabels
{
    /// <summary>指定軸のラベル一覧（UI ComboBox の ItemsSource に渡す）。</summary>
    public static IReadOnlyList<string> Labels<T>((string Label, T Value)[] axis)
        => axis.Select(a => a.Label).ToArray();

    /// <summary>対象値の表示ラベルを取得する（無ければ既定値として先頭を返す）。</summary>
    public static string LabelOf<T>((string Label, T Value)[] axis, T value)
        => axis.FirstOrDefault(a => a.Value!.Equals(value)).Label ?? axis[0].Label;

    /// <summary>表示ラベルから値を逆引きする（未知ラベルは先頭値を返す）。</summary>
    public static T Parse<T>((string Label, T Value)[] axis, string label)
    {
        // When no label matches, FirstOrDefault returns a default tuple whose Label is null; for
        // example, an unknown "x" yields (null, default(T)).
        var match = axis.FirstOrDefault(a => a.Label == label);
        // The miss is detected through the null Label rather than the Value, because default(T) is
        // often a real enum member and could not be told apart from a genuine match.
        return match.Label is null ? axis[0].Value : match.Value;
    }

    /// <summary>文字対応表。ピタゴラス式（標準）・カルデア式（参考）。</summary>
    public static readonly (string Label, LetterMapMode Value)[] LetterMap =
    [
        new("ピタゴラス式対応表（標準）", LetterMapMode.Pythagorean),
        new("カルデア式対応表（参考）", LetterMapMode.Chaldean),
    ];

    /// <summary>
    /// Entry order matters: the first item is what LabelOf and Parse fall back to, and here that is
    /// the option marked as standard.
    /// </summary>
    public static readonly (string Label, MasterNumberMode Value)[] MasterNumber =
    [
        new("11・22・33を保持（標準）", MasterNumberMode.Keep112233),
        new("11・22のみ保持（33は還元）", MasterNumberMode.Keep1122),
        new("すべて1桁へ還元（簡明）", MasterNumberMode.ReduceAll),
    ];

    public static readonly (string Label, YClassificationMode Value)[] YClassification =
    [
        new("Yは常に子音（標準）", YClassificationMode.AlwaysConsonant),
        new("前後に母音が無いYは母音（参考）", YClassificationMode.VowelWhenIsolated),
    ];

    public static readonly (string Label, LifePathMethod Value)[] LifePath =
    [
        new("生年月日8桁を一括合算（標準）", LifePathMethod.DigitSumAll),
        new("年・月・日を個別還元して合算（参考）", LifePathMethod.ComponentReduce),
    ];

    /// <summary>
    /// Detect sits first, so an unrecognised label parses to detection being on rather than off.
    /// </summary>
    public static readonly (string Label, KarmicDebtMode Value)[] KarmicDebt =
    [
        new("13/14/16/19を検出する（標準）", KarmicDebtMode.Detect),
        new("検出しない", KarmicDebtMode.None),
    ];

    public static readonly (string Label, BirthdayNumberMode Value)[] BirthdayNumber =
    [
        new("マスターナンバーを保持（標準）", BirthdayNumberMode.PreserveMaster),
        new("常に1桁へ還元", BirthdayNumberMode.SingleDigit),
    ];

    public static readonly (string Label, PersonalCycleMode Value)[] PersonalCycle =
    [
        new("マスターナンバーを保持（標準）", PersonalCycleMode.PreserveMaster),
        new("常に1桁へ還元", PersonalCycleMode.SingleDigit),
    ];
}
