using System;

namespace NumerologyPro.Presentation.Models;

/// <param name="BirthTime">出生時刻（現地時刻）。設定している場合のみ。</param>
public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    string GenderLabel,
    string LastReading);
