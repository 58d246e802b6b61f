using System;

namespace NumerologyPro.Presentation.Models;

/// <param name="BirthTime">設定している場合のみ（否定・自緩和の判定に使用する現地時刻）。</param>
public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    string GenderLabel,
    string LastReading);
