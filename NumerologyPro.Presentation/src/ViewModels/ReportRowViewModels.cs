namespace NumerologyPro.Presentation.ViewModels;

// レポート行のビューモデル。

// コア数の行: 名前 / 解釈 / 数 / テーマ / キーワード / マスター数か / デット表示
public sealed record CoreNumberRow(string Name, string Reading, string NumberLabel, string Theme, string Keywords, bool IsMaster, string DebtMark);

// アルファベットの名前数表: 文字 / 数 / 母音
public sealed record LetterRow(string Letter, string Value, string VowelMark);

// 数字の分布: 数字 / 個数 / バー幅 / 説明
public sealed record DigitRow(string Digit, int Count, double BarWidth, string Note);

// ピナクルの行: 期間 / 数 / テーマ / 本文 / 現在か
public sealed record PinnacleRow(string Period, string NumberLabel, string Theme, string Guide, bool IsCurrent);

// チャレンジの行: 期間 / 値 / 本文 / 現在か
public sealed record ChallengeRow(string Period, string ValueLabel, string Guide, bool IsCurrent);

// パーソナルイヤーの行: 年 / 年齢 / 年の数 / テーマ / 本文 / 現在か
public sealed record YearRow(string Year, string Age, string NumberLabel, string Theme, string Guide, bool IsCurrent);
