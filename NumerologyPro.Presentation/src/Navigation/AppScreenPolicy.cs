/*
 * Lists the screens the app can navigate to, and separately the product editions. Both are plain
 * enums whose members carry no explicit numbers, so each value comes from declaration order.
 */
namespace NumerologyPro.Presentation.Navigation;

/// <summary>
/// 画面識別子。
/// </summary>
public enum AppScreen
{
    /// <summary>
    /// Values follow position, so inserting or reordering members changes the number of every later
    /// screen.
    /// </summary>
    FirstRunDiagnostics,  // 初回起動環境診断
    ManualActivation,     // 手動アクティベーション
    Dashboard,            // ホーム
    CustomerManagement,   // 顧客管理
    IntakeExecution,      // 鑑定実行
    ChartWorkbench,       // 命式チャート
    ChartDetails,         // 算出根拠
    FortuneCycles,        // 運勢周期
    RuleSetComparison,    // ルール比較
    Compatibility,        // 相性鑑定
    ReadingTextEditor,    // 占い文
    PdfReport,            // PDF出力
    RuleSetSettings,      // 保存ルールセット
    MasterDataManagement, // マスターデータ
    Practice,             // 鑑定実務
    Naming,               // 命名支援
    TalkScript,           // セッショントーク
    NumberDictionary,     // 数秘数辞典
    Learning,             // 学習・教材
    AiAssistant,           // AI相談補助
    SocialPost,            // SNS投稿文生成
    Settings,              // 設定
    ReportStudio,          // PDFスタジオ
    UniversalCalendar,     // ユニバーサル・カレンダー
    LiveCockpit,           // ライブ・コックピット
    MailReadingPack,       // メール鑑定書セット
    PresentationMode,      // プレゼンテーション表示モード
    LibraryViewer          // 文書閲覧
}

/// <summary>製品エディションの種別。</summary>
public enum FortuneEditionKind
{
    /// <summary>
    /// Pro is the zero value, so an unassigned FortuneEditionKind reads as Pro.
    /// </summary>
    Pro,
    Standard,
    Learning,
    Trial,
    Premium,
}
