/*
 * Headless Avalonia tests of the main window and the About view, run against shared static state
 * in Session. Every test starts with Folder.Reset, so one test's settings and files do not carry
 * into the next. The tests check that opening the window builds thumbnails, that keys switch
 * sections, that the busy line can cancel a job, and that a missing labels folder raises a notice
 * instead of opening.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using CalbeRel.Core;
using CalbeRel.Views;

namespace CalbeRel.Tests;

public class ShellTests
{
    [AvaloniaFact]
    public async Task Start_reads_the_set_and_makes_the_missing_thumbnails()
    {
        await Folder.Reset();
        var thumbs = Path.Combine(Folder.Work, "thumbs");
        // The thumbs folder is removed before the reload so that every picture starts with an
        // empty Thumb, which the next assert depends on.
        if (Directory.Exists(thumbs)) Directory.Delete(thumbs, true);
        Assert.True(await Session.ReloadAsync());
        Assert.All(Session.Set.Pictures, p => Assert.Empty(p.Thumb));

        var window = await User.OpenAsync();
        Assert.Equal("pictures", window.Section);
        // Only opening the window runs between the two asserts, so it is the window opening that
        // fills in Thumb with files that exist.
        Assert.All(Session.Set.Pictures, p => Assert.True(File.Exists(p.Thumb)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Keys_switch_the_sections_and_СТОП_stops_the_job_in_the_busy_line()
    {
        await Folder.Reset();
        var window = await User.OpenAsync();
        window.KeyPressQwerty(PhysicalKey.Digit2, RawInputModifiers.Control);
        Assert.Equal("view", window.Section);
        window.KeyPressQwerty(PhysicalKey.Digit4, RawInputModifiers.Control);
        Assert.Equal("settings", window.Section);
        // Escape from settings lands on view here, the section that was shown just before.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal("view", window.Section);
        // Single requires exactly one SelectableTextBlock in the window, and that block is taken
        // as the journal that Ctrl+J shows.
        var journal = window.GetLogicalDescendants().OfType<SelectableTextBlock>().Single();
        window.KeyPressQwerty(PhysicalKey.J, RawInputModifiers.Control);
        Assert.True(journal.IsEffectivelyVisible);

        // Task.Delay(-1, cancel) never finishes by itself, so the job can end only through
        // cancellation, and RunAsync then returns false.
        var job = Session.RunAsync("Проба", (_, cancel) => Task.Delay(-1, cancel));
        Assert.Contains("Проба", User.Texts(window));
        User.Press(window, "СТОП");
        Assert.False(await job);
        Assert.Contains("Остановлено: Проба", User.Texts(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task About_shows_the_version_and_a_folder_not_there_gives_a_notice()
    {
        await Folder.Reset();
        // Pointing the settings at the Beta pictures and reloading gives a set whose Labels folder
        // does not exist, which the assert below checks, with the path as its message.
        Session.Settings.Pictures = Folder.Beta;
        Session.Settings.Save();
        Assert.True(await Session.ReloadAsync());
        var about = new AboutView();
        Assert.Contains("CalbeRel 1.0.0", User.Texts(about));
        string? said = null;
        // The handler keeps only the first argument of the last Notice raised.
        Session.Notice += (text, _) => said = text;
        Assert.False(Directory.Exists(Session.Set.Labels), Session.Set.Labels);
        User.Press(about, "РАЗМЕТКА");
        Assert.Equal("Папки ещё нет: набор не прочитан.", said);
    }
}
