namespace NumerologyPro.Presentation.ViewModels;

/// <summary>テーマ切替メニュー項目</summary>
public sealed record PresentationThemeOption(PresentationTheme Theme, string Label);
