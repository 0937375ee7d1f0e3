/*
 * Sets up the program as the headless tests see it and gives them helpers to wait and to reset.
 * The assembly attributes make Folder the test application, so BuildAvaloniaApp lays out the
 * folders before the app is built. They also run the tests one at a time, because every test
 * shares Session and the same folders. BuildAvaloniaApp points Paths.Root at a temporary program
 * folder, copies the scripts and the engine, runs the installer, then writes pictures, labels and
 * runs into Data. Tests call Reset and Until between their steps.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using CalbeRel.Core;
using SkiaSharp;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(CalbeRel.Tests.Folder))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalbeRel.Tests;

/// <summary>
/// The program as the tests run it: a program folder in a temporary place with the stand-ins of
/// stubs/ and a runtime made by the environment installer, and a data folder beside it with two
/// sets of pictures (Alpha with four, Beta with one), labels on two pictures of Alpha and two runs.
/// </summary>
public static class Folder
{
    /// <summary>
    /// Walks up from the test binaries to the first folder that holds stubs/.
    /// </summary>
    public static readonly string Repo = Up(AppContext.BaseDirectory);
    /// <summary>
    /// Eight hex characters of a new GUID keep each test run in its own temporary folder;
    /// Paths.Root is set beside Data, in the same parent.
    /// </summary>
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "calberel-" + Guid.NewGuid().ToString("N")[..8], "Cars Counter");
    public static string Alpha => Path.Combine(Data, "Pictures", "Alpha");
    public static string Beta => Path.Combine(Data, "Pictures", "Beta");
    public static string Work => Path.Combine(Data, "Work");

    public static AppBuilder BuildAvaloniaApp()
    {
        Paths.Root = Path.Combine(Path.GetDirectoryName(Data)!, "CalbeRel");
        Directory.CreateDirectory(Paths.Root);
        // Only the .sh scripts are copied; engine.py goes separately into system_core, which has
        // to exist first.
        foreach (var file in Directory.GetFiles(Path.Combine(Repo, "stubs"), "*.sh")) File.Copy(file, Path.Combine(Paths.Root, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(Paths.Root, "system_core"));
        File.Copy(Path.Combine(Repo, "stubs", "system_core", "engine.py"), Paths.EngineMain);
        Install();
        // For i from 0 to 3 the names are alpha_1-1, alpha_2-1, alpha_1-2 and alpha_2-2, each 1000
        // by 700.
        for (var i = 0; i < 4; i++) Jpeg(Alpha, $"alpha_{i % 2 + 1}-{i / 2 + 1}", 1000, 700);
        Jpeg(Beta, "beta_1-1", 600, 400);
        File.WriteAllText(Path.Combine(Alpha, "alpha_1-1.tab"), "Definition Table\n (500000,6000000) (0,0) Label \"1\",\n (500500,6000000) (1000,0) Label \"2\"\n");
        // Each label file is named by its patch corner "x_y" and holds one mark a line as "x y
        // kind". alpha_1-1 gets one mark of each kind at patch 240,240, and alpha_2-2 gets two "c"
        // marks at patch 0,0.
        Text(Path.Combine(Work, "labels", "alpha_1-1", "240_240.txt"), "250 260 c\n300 300 t\n400 420 q\n");
        Text(Path.Combine(Work, "labels", "alpha_2-2", "0_0.txt"), "10 10 c\n20 20 c\n");
        // Each run folder has a run.json with its net and least score, then a file for each
        // picture with answers. r1 (least 0.1) answers on alpha_1-1 and alpha_1-2; r2 (least 0.3)
        // answers only on alpha_1-1.
        Text(Path.Combine(Work, "runs", "r1", "run.json"), "{\"net\": \"alpha\", \"least\": 0.1}");
        Text(Path.Combine(Work, "runs", "r1", "alpha_1-1.txt"), "10 10 0.15\n20 20 0.2\n30 30 0.5\n40 40 0.9\n");
        Text(Path.Combine(Work, "runs", "r1", "alpha_1-2.txt"), "10 10 0.4\n");
        Text(Path.Combine(Work, "runs", "r2", "run.json"), "{\"net\": \"beta\", \"least\": 0.3}");
        Text(Path.Combine(Work, "runs", "r2", "alpha_1-1.txt"), "10 10 0.35\n");
        // Headless drawing is turned off while Skia stays on, so bitmaps such as the viewer's
        // composed cell are really rendered.
        return Program.BuildAvaloniaApp().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>Builds runtime/ with the environment installer, as УСТАНОВКА does.</summary>
    public static void Install()
    {
        // Runs the environment script with sh in Paths.Root and waits; its exit code is not
        // checked here.
        using var installer = Process.Start("sh", Path.Combine(Paths.Root, "Build_Portable_Env.sh"));
        installer.WaitForExit();
    }

    /// <summary>Default settings, the set read again and no job running.</summary>
    public static async Task Reset()
    {
        // Waits for any running job first, so nothing writes the settings while they are reset.
        await Until(() => !Session.Busy);
        // Empty paths and run, with a threshold of 20 percent; then the selection is cleared and
        // the reload must succeed.
        Session.Settings.Pictures = Session.Settings.Work = Session.Settings.Run = "";
        Session.Settings.Least = 20;
        Session.Settings.Save();
        Session.Select(null);
        Assert.True(await Session.ReloadAsync());
    }

    public static async Task Until(Func<bool> done, int seconds = 60)
    {
        // Checks every 20 ms and pumps the UI dispatcher between checks, so work posted to the UI
        // thread goes on while a test waits. On timeout it throws with the session's busy text.
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(20))
        {
            if (DateTime.Now > end) throw new TimeoutException(Session.BusyText);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static void Jpeg(string folder, string name, int width, int height)
    {
        // A flat fill with small white rectangles every 97 pixels across; each one's y is x * 7
        // modulo the height, so it stays inside the picture. Saved as JPEG at quality 85.
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(90, 100, 80));
            using var paint = new SKPaint { Color = SKColors.White };
            for (var x = 13; x < width; x += 97) canvas.DrawRect(x, x * 7 % height, 9, 5, paint);
        }
        Directory.CreateDirectory(folder);
        using var file = File.Create(Path.Combine(folder, name + ".jpg"));
        bitmap.Encode(file, SKEncodedImageFormat.Jpeg, 85);
    }

    private static void Text(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// TrimEnd('/') stops the trailing slash of the base directory from giving back the same
    /// folder.
    /// </summary>
    private static string Up(string from) => Directory.Exists(Path.Combine(from, "stubs")) ? from : Up(Path.GetDirectoryName(from.TrimEnd('/'))!);
}

/// <summary>What the tests do as a user would: open the window, press a button or a chip, read the texts.</summary>
public static class User
{
    /// <summary>
    /// Returns once the session belongs to this window, no job is running and every picture of the
    /// set has its thumbnail.
    /// </summary>
    public static async Task<MainWindow> OpenAsync()
    {
        var window = new MainWindow();
        window.Show();
        await Folder.Until(() => Session.Owner == window && !Session.Busy && Session.Set.Pictures.All(p => p.Thumb.Length > 0));
        return window;
    }

    /// <summary>
    /// Searches toggle buttons first, then buttons, by automation name, which the Ui helpers set to
    /// the untranslated text. Then it raises Click directly.
    /// </summary>
    public static void Press(Avalonia.Controls.Control root, string name)
        => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<Avalonia.Controls.Primitives.ToggleButton>().Cast<Avalonia.Controls.Control>()
            .Concat(Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<Avalonia.Controls.Button>())
            .First(b => Avalonia.Automation.AutomationProperties.GetName(b) == name)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// Every TextBlock's text in the logical tree, with null as "".
    /// </summary>
    public static List<string> Texts(Avalonia.Controls.Control root)
        => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<Avalonia.Controls.TextBlock>().Select(t => t.Text ?? "").ToList();
}
