/*
 * Display rows of the reference screens that MasterCatalog builds: the letter/number master list,
 * the lucky-number table and the glossary.
 */
namespace NumerologyPro.Presentation.ViewModels;

/// <summary>参考一覧の1行（区分・項目・値・補足）。</summary>
public sealed record MasterRow(string Section, string Item, string Value, string Note);

/// <summary>ラッキーナンバー一覧の1行（数・色・曜日・アイテム・相性）。</summary>
public sealed record LuckyRow(string Number, string Color, string Weekday, string Item, string Compatible);

/// <summary>用語辞書の1件（用語と補説）。</summary>
public sealed record GlossaryEntry(string Label, string Value);
