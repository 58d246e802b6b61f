/*
 * Holds the main screen's bindable state on top of FortuneShellViewModelBase, and this part has no
 * logic of its own. Each field marked ObservableProperty gets a generated public property whose
 * setter raises change notification, so the class must stay partial for the generator to add those
 * properties. Fields start with defaults, so bound controls show values before any user input.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.ViewModels;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Navigation;

namespace NumerologyPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    [ObservableProperty]
    private string _numberDayQuery = "11";

    [ObservableProperty]
    private string _numberDayMonths = "2106, 2204";

    [ObservableProperty]
    private string? _mailDraftText = string.Empty;

    [ObservableProperty]
    private string? _jsonExportStatus = string.Empty;

    [ObservableProperty]
    private string _groupSummary = string.Empty;

    [ObservableProperty]
    private string _revenueSummaryText = string.Empty;

    [ObservableProperty]
    private string _newAppointmentName = string.Empty;

    [ObservableProperty]
    private string _newAppointmentDate = string.Empty;

    /// <summary>
    /// The fee is stored as text, not a number, so a non-numeric entry is kept exactly as typed.
    /// </summary>
    [ObservableProperty]
    private string _newAppointmentFee = "30000";

    [ObservableProperty]
    private string _newAppointmentTheme = "졸업";

    [ObservableProperty]
    private string _luckyMonthText = string.Empty;

    [ObservableProperty]
    private string _namingMode = "이름짓기";

    [ObservableProperty]
    private string _namingInput = "으뜸수";

    [ObservableProperty]
    private string _namingTargetNumber = "1";

    /// <summary>
    /// Defaults to false, as do IsLearningMode and IsPreviewBusy.
    /// </summary>
    [ObservableProperty]
    private bool _namingUseOwnerLifePath;

    [ObservableProperty]
    private string _namingStatus = string.Empty;

    [ObservableProperty]
    private string _angelQuery = "011";

    [ObservableProperty]
    private string _angelResult = string.Empty;

    /// <summary>
    /// Stays null until assigned, so bindings must allow for no presenter, as with the selected nav
    /// item and dictionary entry.
    /// </summary>
    [ObservableProperty]
    private ChartPresenter? _presenter;

    [ObservableProperty]
    private NavItem? _selectedNavItem;

    [ObservableProperty]
    private string _userLetterMap = string.Empty;

    [ObservableProperty]
    private string _userMasterNumber = string.Empty;

    [ObservableProperty]
    private string _userYClassification = string.Empty;

    [ObservableProperty]
    private string _userLifePath = string.Empty;

    [ObservableProperty]
    private string _userKarmicDebt = string.Empty;

    [ObservableProperty]
    private string _userBirthdayNumber = string.Empty;

    [ObservableProperty]
    private string _userPersonalCycle = string.Empty;

    [ObservableProperty]
    private string _userRuleSetStatus = string.Empty;

    [ObservableProperty]
    private string _learningHeadline = string.Empty;

    [ObservableProperty]
    private bool _isLearningMode;

    [ObservableProperty]
    private bool _isPreviewBusy;

    [ObservableProperty]
    private string? _previewStatus = string.Empty;

    [ObservableProperty]
    private NumberDictionaryEntry? _selectedDictionaryEntry;

    [ObservableProperty]
    private string? _talkScriptText = string.Empty;
}
