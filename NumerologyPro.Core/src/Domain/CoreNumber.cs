namespace NumerologyPro.Core.Domain;

/// <summary>
/// 縮約済みの数値です。<see cref="ReductionChain"/> には各段階の値、
/// <see cref="KarmicDebt"/> にはカルマ・デットの元の合計値などを保持します。
/// </summary>
public sealed record CoreNumber(long Total, int Value, IReadOnlyList<long> ReductionChain, int? KarmicDebt)
{
    /// <summary>マスター数（11・22・33）か。</summary>
    public bool IsMaster => Value is 11 or 22 or 33;

    /// <summary>表示ラベル。合計と値が異なる場合は「合計/値」（例 29/11）。</summary>
    public string Label => Total == Value ? Value.ToString() : $"{Total}/{Value}";

    /// <summary>カルマ・デットが見つかった場合は、注記付き表示。</summary>
    public string LabelWithDebt => KarmicDebt is null ? Label : $"{Label} (KD{KarmicDebt})";
}
