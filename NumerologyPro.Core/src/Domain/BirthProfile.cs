using FortuneKit.Domain;

namespace NumerologyPro.Core.Domain;

/// <summary>
/// 命数学（ニューメロロジー）の入力基礎データです。
/// ひらがな・かたかなは変更しない <see cref="Kana"/> として分離し、
/// ローマ字綴り <see cref="RomanSpelling"/> と代替綴り <see cref="AltSpelling"/> を別保持します。
/// </summary>
public sealed record BirthProfile(
    string DisplayName,
    string Kana,
    string RomanSpelling,
    string AltSpelling,
    DateOnly BirthDate,
    Gender Gender);
