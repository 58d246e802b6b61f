/*
 * Contracts for the text generators that turn computed charts into reading texts. The generators
 * themselves live in NumerologyPro.Text; the use cases here only call them.
 */
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Application.Readings;

/// <summary>個人鑑定の本文（下書き・納品用・品質警告）を作る。</summary>
public interface IProfessionalReadingTextGenerator
{
    ReadingTextDto Generate(NumerologyChart chart, string theme);
}

/// <summary>2人の相性鑑定文を作る。</summary>
public interface ICompatibilityReadingTextGenerator
{
    string Generate(NumerologyChart chartA, NumerologyChart chartB, CompatibilityResult result);
}
