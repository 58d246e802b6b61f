namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// 鑑定画面の解釈表示の１単位（見出しと本文）。表示専用の値レコード。
/// </summary>
/// <param name="Heading">見出し（利用者向けの日本語ラベル）。</param>
/// <param name="Body">解釈の本文。</param>
public sealed record CockpitReadingSection(string Heading, string Body);
