/*
 * Takes the start without an engine through to a working install. Removing runtime/ makes the
 * window open the setup section with the install offered in an owned dialog. The environment
 * install must end with its output in the log. The Nvidia PyTorch install that follows ends with
 * code 1, and the test checks that this is reported.
 */
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using CalbeRel.Core;
using CalbeRel.Views;

namespace CalbeRel.Tests;

public class SetupTests
{
    [AvaloniaFact]
    public async Task Without_an_engine_the_start_offers_the_install_and_the_installers_run_with_their_output_in_the_journal()
    {
        await Folder.Reset();
        Directory.Delete(Path.Combine(Paths.Root, "runtime"), true);
        var window = new MainWindow();
        window.Show();
        // The missing engine makes the start open a single owned window, the install dialog.
        await Folder.Until(() => window.OwnedWindows.Count == 1);
        var setup = window.GetLogicalDescendants().OfType<SetupView>().Single();
        Assert.Equal(("setup", "Движок не установлен"), (window.Section, setup.SummaryText));
        Assert.Contains("Своего Python у программы ещё нет", User.Texts(setup));

        User.Press(window.OwnedWindows[0], "СКАЧАТЬ И УСТАНОВИТЬ");
        // Waits until the library check shows success, the session is known and no job is running.
        await Folder.Until(() => User.Texts(setup).Contains("Библиотеки на месте") && Session.Known && !Session.Busy);
        Assert.Contains(Log.Lines, l => l.EndsWith("Окружение готово"));

        User.Press(setup, "PYTORCH ДЛЯ NVIDIA");
        await Folder.Until(() => window.OwnedWindows.Count == 1);
        User.Press(window.OwnedWindows[0], "СКАЧАТЬ И УСТАНОВИТЬ");
        // This installer ends with code 1, and the window must show that message pointing to the
        // journal.
        await Folder.Until(() => User.Texts(window).Contains("Установка: PYTORCH ДЛЯ NVIDIA: установщик завершился с кодом 1, подробности в журнале"));
        // The setup view's check must end before the window closes.
        await Folder.Until(() => !Session.Busy && !setup.Checking);
        window.Close();
    }
}
