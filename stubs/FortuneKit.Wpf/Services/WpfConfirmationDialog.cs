/*
 * Stand-in for the maker's shared kit (FortuneKit.Wpf, not shipped): the confirmation dialog, a
 * Yes/No message box whose default is No.
 */
using System.Windows;
using FortuneKit.Presentation.Services;

namespace FortuneKit.Wpf.Services;

public sealed class WpfConfirmationDialog : IConfirmationDialog
{
    public bool Confirm(string title, string message)
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
           == MessageBoxResult.Yes;
}
