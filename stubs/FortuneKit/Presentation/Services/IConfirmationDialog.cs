/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): asks the user to confirm an action
 * that cannot be undone. The WPF kit shows a message box; tests hand in their own answer.
 */
namespace FortuneKit.Presentation.Services;

public interface IConfirmationDialog
{
    bool Confirm(string title, string message);
}
