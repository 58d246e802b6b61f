using NumerologyPro.Core.Services;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>エンジェルナンバー一覧の1行（スピリチュアル参考・UIドメイン非依存）</summary>
public sealed record AngelRow(string Number, string Title, string Meaning);
