/*
 * Stand-in for the maker's shared kit (FortuneKit.Wpf, not shipped): the save-location picker, WPF's
 * folder dialog opened on the initial folder when that folder exists.
 */
using System.IO;
using FortuneKit.Application.Operations;
using Microsoft.Win32;

namespace FortuneKit.Wpf.Services;

public sealed class WpfSaveLocationPicker : ISaveLocationPicker
{
    public string? PickFolder(string title, string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
        {
            dialog.InitialDirectory = initialFolder;
        }
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
