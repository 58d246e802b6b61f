namespace NumerologyPro.Core.Services;

/// <summary>相性テーマ1件（要件 §3.12 相性計算）。</summary>
public sealed record CompatibilityTheme(string Theme, int Score, string Comment);
