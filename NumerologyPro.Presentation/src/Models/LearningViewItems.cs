/*
 * Immutable rows that feed the learning tab's calculation steps and FAQ.
 */
namespace NumerologyPro.Presentation.Models;

/// <summary>学べるタブの「計算手順とルール」1 段落（Issue Q3）。</summary>
public sealed record LearningStepRow(int Index, string Title, string Rule, string Derivation, string Result)
{
    /// <summary>
    /// Index 3 with title T renders as 手順3, a full-width space, then T.
    /// </summary>
    public string Heading => $"手順{Index}　{Title}";
}

/// <summary>学べるタブの「よくある質問」1 件（Issue Q1）。</summary>
public sealed record LearningFaqRow(string Question, string Answer);
