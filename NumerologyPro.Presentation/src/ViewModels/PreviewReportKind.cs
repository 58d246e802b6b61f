/*
 * Report ids the preview and the AI use for the reading report; anything unmapped, Composite
 * included, previews the full standard report.
 */
namespace NumerologyPro.Presentation.ViewModels;

public static class PreviewReportKind
{
    public const string Composite = "composite";
}
