namespace NumerologyPro.Application.Readings;

// 有料本文（draft / delivery）の取得契約（DTO）。
public sealed record ReadingTextDto(string DraftText, string DeliveryText, IReadOnlyList<string> QualityWarnings);
