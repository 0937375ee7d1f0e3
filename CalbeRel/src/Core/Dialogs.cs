using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using CalbeRel.Views;

namespace CalbeRel.Core;

/// <summary>Dialogs over the main window: each waits until it is answered.</summary>
public static class Dialogs
{
    /// <summary>The chosen folder, or null when the dialog was cancelled.</summary>
    public static async Task<string?> PickFolder(Window owner, string title)
    {
        var chosen = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // A cancel gives an empty list, so the result is null; a folder with no local path also
        // gives null.
        return chosen.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Info has no yes button, so it always ends in false.
    /// </summary>
    public static Task Info(Window owner, string text) => Ask(owner, text, null, "ПОНЯТНО", false);

    /// <summary>True when the user pressed the yes button; danger paints it as a warning.</summary>
    public static Task<bool> Confirm(Window owner, string text, string yes, bool danger) => Ask(owner, text, yes, "ОТМЕНА", danger);

    /// <summary>
    /// Each button closes the dialog with its own bool. Closing it any other way gives ShowDialog's
    /// default, false, so that counts as no.
    /// </summary>
    private static Task<bool> Ask(Window owner, string text, string? yes, string no, bool danger)
    {
        var dialog = new Window
        {
            Title = "CalbeRel",
            Width = 540,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = Ui.HStack(8);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        if (yes != null)
        {
            var ok = Ui.Btn(yes, () => dialog.Close(true), "act");
            if (danger) Ui.Paint(ok, Button.BackgroundProperty, "Tangerine");
            else ok.Classes.Add("run");
            buttons.Children.Add(ok);
        }
        buttons.Children.Add(Ui.Btn(no, () => dialog.Close(false), "act"));
        var words = Ui.Text(text);
        dialog.Content = Ui.VStack(16, words, buttons);
        ((Control)dialog.Content).Margin = new Thickness(20);
        // The dialog is modal to the owner, and the task completes only when the dialog closes.
        return dialog.ShowDialog<bool>(owner);
    }
}
