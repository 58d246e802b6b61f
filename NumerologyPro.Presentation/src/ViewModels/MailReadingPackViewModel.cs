/*
 * The mail reading pack: a written reading sent by mail. For the chart the shell last computed,
 * the practitioner picks a consultation category and a length; the body is cut from the delivered
 * reading text of that category's theme, framed by the saved greeting, closing and disclaimer
 * (which may hold {customerName} and {category}), and can be saved as a PDF beside the mail.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using NumerologyPro.Application.Operations;
using NumerologyPro.Application.Readings;
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Presentation.ViewModels;

public sealed partial class MailReadingPackViewModel : ObservableObject
{
    private readonly ExecuteReadingUseCase _executeReading;
    private readonly IMailTemplateStore _templateStore;
    private readonly IMailReadingPdfExporter _pdfExporter;
    private readonly IPractitionerProfileStore _profileStore;
    /// <summary>
    /// Null until SetChart passes a chart; while it is null, GenerateDraft and ExportPdf only set
    /// Status and return.
    /// </summary>
    private NumerologyChart? _chart;
    private string _ruleSetId = string.Empty;

    public MailReadingPackViewModel(ExecuteReadingUseCase executeReading, IMailTemplateStore templateStore,
        IMailReadingPdfExporter pdfExporter, IPractitionerProfileStore profileStore)
    {
        _executeReading = executeReading;
        _templateStore = templateStore;
        _pdfExporter = pdfExporter;
        _profileStore = profileStore;
        // The templates are read once, here, and their values go straight into the backing fields,
        // so no change notifications fire. Later edits to Greeting, Closing and Disclaimer live
        // only in memory until SaveTemplates writes them.
        var templates = templateStore.Load();
        _greeting = templates.Greeting;
        _closing = templates.Closing;
        _disclaimer = templates.Disclaimer;
        // Needs MailDraftBuilder.Categories to hold at least one entry, because the first one
        // becomes the starting selection.
        _selectedCategory = Categories[0];
    }

    public IReadOnlyList<MailCategory> Categories => MailDraftBuilder.Categories;
    /// <summary>
    /// The body lengths offered in characters; TargetChars starts at 1600, the second option.
    /// </summary>
    public IReadOnlyList<int> CharOptions { get; } = [800, 1600, 3000, 6000];

    [ObservableProperty] private MailCategory _selectedCategory;
    [ObservableProperty] private int _targetChars = 1600;
    [ObservableProperty] private string _greeting;
    [ObservableProperty] private string _closing;
    [ObservableProperty] private string _disclaimer;
    [ObservableProperty] private string _customerId = string.Empty;
    [ObservableProperty] private string _bodyText = string.Empty;
    [ObservableProperty] private string _mailText = string.Empty;
    [ObservableProperty] private string _status = "鑑定を実行してから本文を作成できます。";
    [ObservableProperty] private string _outputFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NumerologyPro", "MailReading");

    /// <summary>
    /// Only stores the chart, rule set and customer. BodyText and MailText are not rebuilt, so an
    /// earlier draft stays on screen until GenerateDraft runs again.
    /// </summary>
    public void SetChart(NumerologyChart? chart, string ruleSetId, string customerId)
    {
        _chart = chart;
        _ruleSetId = ruleSetId;
        CustomerId = customerId;
    }

    private string Fill(string text) => (text ?? string.Empty)
        .Replace("{customerName}", _chart?.Input.DisplayName ?? string.Empty)
        .Replace("{category}", SelectedCategory.Label);

    [RelayCommand]
    private void GenerateDraft()
    {
        if (_chart is null) { Status = "鑑定を実行してから本文を作成できます。"; return; }
        // Runs the reading again for the stored input with the selected category's theme. The body
        // therefore follows the category picked here, not the theme the shell last used.
        var reading = _executeReading.Execute(_chart.Input, _ruleSetId, SelectedCategory.ReadingTheme);
        var draft = MailDraftBuilder.Build(reading.Text.DeliveryText, SelectedCategory.Id, TargetChars);
        BodyText = draft.Text;
        // The mail joins the filled greeting, the body, the filled closing and the filled
        // disclaimer with blank lines. BodyText keeps the body alone, and that body is what the
        // PDF receives.
        MailText = string.Join("\n\n", Fill(Greeting), draft.Text, Fill(Closing), Fill(Disclaimer));
        Status = $"本文 {draft.CharCount}文字（目標 {draft.TargetChars}文字・許容 {draft.LowerBound}〜{draft.UpperBound}）・見出し{draft.UsedHeadings.Count}件";
    }

    [RelayCommand]
    private void SaveTemplates()
    {
        _templateStore.Save(new MailTemplateSet { Greeting = Greeting, Closing = Closing, Disclaimer = Disclaimer });
        Status = "定型文を保存しました。";
    }

    [RelayCommand]
    private void ExportPdf()
    {
        // Both a chart and a generated body are needed. A blank body means GenerateDraft has not
        // run yet.
        if (_chart is null || string.IsNullOrWhiteSpace(BodyText)) { Status = "先に本文を作成してください。"; return; }
        try
        {
            // The framing texts are filled again at export, and the practitioner profile is loaded
            // now. Any exception from the exporter is caught, and its message is shown in Status.
            var result = _pdfExporter.Export(new MailReadingPdfRequest(_chart.Input.DisplayName, SelectedCategory.Label, TargetChars,
                BodyText, Fill(Greeting), Fill(Closing), Fill(Disclaimer), OutputFolder, _profileStore.Load()));
            Status = result.Message + "\n" + result.OutputPath;
        }
        catch (Exception ex) { Status = "PDF作成に失敗しました: " + ex.Message; }
    }
}
