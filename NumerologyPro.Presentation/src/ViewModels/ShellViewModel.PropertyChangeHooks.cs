/*
 * Property-change hooks of the main window's view model. They keep the chart, the selected screen
 * and the navigation list in step: a change to the selected customer, the rule set or any intake
 * field ends in RecomputeChart. Each screen change passes a lock check and a policy check, and
 * either one can send the app to another screen.
 */
namespace NumerologyPro.Presentation.ViewModels;

using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Core.Services;
using NumerologyPro.Presentation.Models;

public partial class ShellViewModel
{
    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // A locked app may only show ManualActivation. Assigning SelectedScreen here re-enters
        // this hook with that value, so the title and nav sync happen on that pass. The return
        // keeps the rejected value from doing them a second time.
        if (IsLocked && value != AppScreen.ManualActivation)
        {
            SelectedScreen = AppScreen.ManualActivation;
            return;
        }

        // A screen the policy rejects falls back to Dashboard through the same re-entry.
        if (!AppScreenPolicy.IsAllowed(value))
        {
            SelectedScreen = AppScreen.Dashboard;
            return;
        }

        OnPropertyChanged(nameof(CurrentScreenTitle));
        SyncNavSelection();
    }

    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        // The delete command depends on having a selection, so its enabled state is refreshed
        // first. Then the intake form is refilled from the new customer, the chart is recomputed
        // and the reading history is reloaded.
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
        ApplyCustomerToIntake(value);
        RecomputeChart();
        RefreshReadingHistory();
    }

    partial void OnSelectedRuleSetIdChanged(string? value)
    {
        OnPropertyChanged(nameof(SelectedRuleSetName));
        RecomputeChart();
    }

    partial void OnIntakeDisplayNameChanged(string? value) => RecomputeChart();

    partial void OnIntakeKanaChanged(string? value)
    {
        // 読みを変えたとき、つづりが空ならヘボン式の案を入れます。
        // お客様が自分でつづりを直したら、そこで止めて邪魔しません。
        if (string.IsNullOrWhiteSpace(IntakeSpelling))
        {
            // Setting IntakeSpelling raises OnIntakeSpellingChanged, which recomputes the chart.
            IntakeSpelling = HepburnRomanizer.ToRomaji(value);
        }
    }

    partial void OnIntakeSpellingChanged(string? value) => RecomputeChart();

    partial void OnIntakeAltSpellingChanged(string? value) => RecomputeChart();

    partial void OnIntakeBirthDateTextChanged(string? value) => RecomputeChart();

    partial void OnIntakeGenderTextChanged(string? value) => RecomputeChart();

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // A change made while _isSyncingNav is set, or one that clears the selection, is ignored.
        // This stops a nav change caused by syncing from setting the screen again.
        if (_isSyncingNav || value is null) return;
        SelectedScreen = value.Screen;
    }

    partial void OnIsLearningModeChanged(bool value)
    {
        StatusMessage = value
            ? "学習モード（教えてモード）をオンにしました。AIが根拠（式・ルール）を示して段階的に説明します。"
            : "学習モードをオフにしました。";
    }
}
