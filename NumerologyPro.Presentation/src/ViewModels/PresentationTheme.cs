namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// プレゼンテーション画面のテーマ（レイアウト）選択。
/// </summary>
public enum PresentationTheme
{
    /// <summary>① 核心数ボード（命数系）</summary>
    CoreNumberBoard,

    /// <summary>② 今年の運勢（年の運勢／周期系）</summary>
    ThisYearFortune,

    /// <summary>③ サイクルフロー</summary>
    CycleFlow,

    /// <summary>④ ユニバーサル現在</summary>
    UniversalNow
}
