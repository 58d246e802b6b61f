namespace NumerologyPro.Core.Domain;

/// <summary>人生を通じた大きな流れを表すピナクル（4期）の1項目。期間は年齢帯。</summary>
public sealed record PinnacleEntry(int Index, CoreNumber Number, int StartAge, int? EndAge)
{
    /// <summary>表示用の期間ラベル（例「0歳〜36歳」「37歳〜」）。</summary>
    public string PeriodLabel => EndAge is null ? $"{StartAge}歳〜" : $"{StartAge}歳〜{EndAge}歳";
}
