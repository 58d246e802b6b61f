/*
 * Rows of the advanced profile that AdvancedNumerologyCalculator fills: one inclusion cell per
 * number 1–9, one plane cell per expression plane, the bridge numbers and the special letters.
 */
namespace NumerologyPro.Core.Services;

/// <summary>包含表の1セル（数・出現数・期待値・判定・注記）。</summary>
public sealed record InclusionCell(int Number, int Count, double Expected, string Intensity, string Note);

/// <summary>表現プレーンの1行（文字数・値の合計の単数還元・該当文字）。</summary>
public sealed record PlaneCell(ExpressionPlane Plane, string Label, int LetterCount, int ReducedValue, string Letters);

/// <summary>ブリッジ数（2つの還元数の差）。</summary>
public sealed record BridgeNumber(string Name, int Value, string Description);

/// <summary>要石・冠石・第一母音の1文字。</summary>
public sealed record SpecialLetter(string Role, char Letter, int Value, string Trait);
