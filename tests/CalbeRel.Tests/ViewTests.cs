/*
 * Headless tests for the pictures, settings and viewer views. Each test resets the fixture folder
 * through Folder.Reset and then drives controls by their visible text with User.Press. Chip and
 * button presses are checked by reloading Settings from disk, not only by what is on screen.
 * Viewer clicks are checked through label files under Work/labels/<picture>/<x>_<y>.txt, where
 * each line holds "x y class".
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using CalbeRel.Core;
using CalbeRel.Views;

namespace CalbeRel.Tests;

public class ViewTests
{
    [AvaloniaFact]
    public async Task Pictures_show_the_set_and_follow_the_run_and_threshold_chips()
    {
        await Folder.Reset();
        var view = new PicturesView();
        // Tile keys are sorted before comparing, so the order in which the view adds tiles does
        // not matter.
        Assert.Equal(new[] { "alpha_1-1", "alpha_1-2", "alpha_2-1", "alpha_2-2" }, view.Tiles.Keys.Order());
        var texts = User.Texts(view);
        // The total is read from the text that directly follows the "машин" label, so it depends
        // on the order of texts in the view: three cars over all tiles, of which alpha_1-1 has
        // one.
        Assert.Equal("3", texts[texts.IndexOf("машин") + 1]);
        Assert.Equal(new[] { "alpha_1-1", "участков 1", "машин 1", "сеть: 3" }, User.Texts(view.Tiles["alpha_1-1"]));

        // The 0.55 chip is stored as Least 55, and the "сеть" count on alpha_1-1 falls from 3 to
        // 1.
        User.Press(view, "0.55");
        Assert.Equal(55, Settings.Load().Least);
        Assert.Contains("сеть: 1", User.Texts(view.Tiles["alpha_1-1"]));
        User.Press(view, "BETA");
        Assert.Equal("r2", Settings.Load().Run);
        Assert.Contains("сеть: 0", User.Texts(view.Tiles["alpha_1-1"]));
        User.Press(view, "0.15");
        // In this state the "сеть" line is gone from the tile, not shown as zero.
        Assert.DoesNotContain(User.Texts(view.Tiles["alpha_1-1"]), t => t.StartsWith("сеть"));

        string? went = null;
        // Session.Go is replaced with a recorder, so Open reports that it asks for the "view"
        // section but no navigation happens.
        Session.Go = section => went = section;
        view.Open("alpha_2-1");
        Assert.Equal(("alpha_2-1", "view"), (Session.Current?.Name, went));
        // Open starts background work, and waiting here keeps that work from running into the next
        // test.
        await Folder.Until(() => !Session.Busy);
    }

    [AvaloniaFact]
    public async Task Settings_warn_of_a_work_folder_of_other_pictures_and_go_back_to_the_defaults()
    {
        await Folder.Reset();
        Assert.Equal((Folder.Alpha, Folder.Work), (Session.Set.PicturesFolder, Session.Set.Work));
        // The Beta pictures are paired with the work folder made for Alpha, so the reload sets
        // Problem and the settings view shows the warning.
        Session.Settings.Pictures = Folder.Beta;
        Session.Settings.Work = Folder.Work;
        Session.Settings.Save();
        Assert.True(await Session.ReloadAsync());
        var view = new SettingsView();
        Assert.NotEmpty(Session.Set.Problem);
        Assert.Contains(Folder.Work + " — сделана на других снимках: этому набору нужна своя рабочая папка", User.Texts(view));

        // Two buttons read "ПО УМОЛЧАНИЮ", so the press is limited to the Border that holds
        // "РАБОЧАЯ ПАПКА". It stores an empty Work and lets the set derive a folder ending in
        // Work-Beta, which clears Problem.
        User.Press(view.GetLogicalDescendants().OfType<Avalonia.Controls.Border>().First(b => User.Texts(b).Contains("РАБОЧАЯ ПАПКА")), "ПО УМОЛЧАНИЮ");
        await Folder.Until(() => Session.Set.Work.EndsWith("Work-Beta"));
        Assert.Equal("", Settings.Load().Work);
        Assert.Empty(Session.Set.Problem);
        // The first "ПО УМОЛЧАНИЮ" left in the view resets the pictures folder: the set goes back
        // to Alpha, and Work is Folder.Work again.
        User.Press(view, "ПО УМОЛЧАНИЮ");
        await Folder.Until(() => Session.Set.PicturesFolder == Folder.Alpha);
        Assert.Equal(Folder.Work, Session.Set.Work);

        var window = await User.OpenAsync();
        User.Press(view, "ПРОВЕРИТЬ");
        // The check reports through Log, so the test waits for the engine reply line and then
        // looks for the logged work folder.
        await Folder.Until(() => Log.Lines.Any(l => l.Contains("Движок ответил: смотрите журнал.")));
        Assert.Contains(Log.Lines, l => l.EndsWith("Рабочая папка: " + Folder.Work));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Viewer_opens_the_picture_and_writes_a_mark_set_in_the_cell()
    {
        await Folder.Reset();
        var view = new ViewerView();
        Session.Select(Session.Set.Find("alpha_1-1"));
        await Folder.Until(() => Session.Current!.Pyramid.Length > 0 && !Session.Busy);
        var cell = view.GetLogicalDescendants().OfType<CellCanvas>().Single();
        // The loaded image is 360 px square, 120 px larger than the 240 px inner square at 240,240
        // whose origin names the label file.
        Assert.Equal(new PixelRect(240, 240, 240, 240), cell.Inner);
        Assert.Equal(new PixelSize(360, 360), ((Avalonia.Media.Imaging.Bitmap)cell.Image!).PixelSize);

        var patch = Path.Combine(Folder.Work, "labels", "alpha_1-1", "240_240.txt");
        view.Key(Key.D2, KeyModifiers.None);
        cell.Click(300, 350);
        // Key 2 picks class c, and the click adds "300 350 c" after the three existing lines. With
        // the c already there, alpha_1-1 counts 2 cars.
        Assert.Equal("250 260 c\n300 300 t\n400 420 q\n300 350 c\n", File.ReadAllText(patch));
        Assert.Equal(2, Session.Set.Find("alpha_1-1")!.Cars);
        view.Key(Key.Z, KeyModifiers.Control);
        Assert.Equal("250 260 c\n300 300 t\n400 420 q\n", File.ReadAllText(patch));
    }

    [AvaloniaFact]
    public async Task Viewer_marks_go_to_the_patch_under_them_erase_the_nearest_and_undo_in_turn()
    {
        await Folder.Reset();
        var view = new ViewerView();
        Session.Select(Session.Set.Find("alpha_1-1"));
        await Folder.Until(() => !Session.Busy);
        var cell = view.GetLogicalDescendants().OfType<CellCanvas>().Single();
        var labels = Path.Combine(Folder.Work, "labels", "alpha_1-1");
        string Read(string patch) => File.Exists(Path.Combine(labels, patch)) ? File.ReadAllText(Path.Combine(labels, patch)) : "none";

        view.Key(Key.Right, KeyModifiers.None);
        // Right moves the inner square one width, 240 px, to the right.
        Assert.Equal(new PixelRect(480, 240, 240, 240), cell.Inner);
        cell.Click(500, 300);
        // No class has been chosen yet in this test, so the click writes no file.
        Assert.Equal("none", Read("480_240.txt"));
        view.Key(Key.D3, KeyModifiers.None);
        cell.Click(470, 300);
        cell.Click(500, 300);
        cell.Click(505, 300);
        Assert.DoesNotContain("470", Read("240_240.txt"));
        Assert.Equal("500 300 t\n505 300 t\n", Read("480_240.txt"));

        // A right click at 504 removes the nearest mark, 505 at distance 1 rather than 500 at
        // distance 4. A right click at 600 is near no mark and changes nothing.
        cell.Click(504, 300, right: true);
        cell.Click(600, 300, right: true);
        Assert.Equal("500 300 t\n", Read("480_240.txt"));
        view.Key(Key.Z, KeyModifiers.Control);
        Assert.Equal("500 300 t\n505 300 t\n", Read("480_240.txt"));
        view.Key(Key.Z, KeyModifiers.Control);
        view.Key(Key.Z, KeyModifiers.Control);
        // The undos run in reverse order: the erase, then 505, then 500. When no marks are left,
        // the file is gone, and only the fixture's original patch remains in Labels.
        Assert.Equal("none", Read("480_240.txt"));
        Assert.Single(Session.Set.Find("alpha_1-1")!.Labels);
    }
}
