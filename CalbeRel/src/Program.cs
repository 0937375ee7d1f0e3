using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace CalbeRel;

internal class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Папка для снимков экрана программы задаётся ключом --shots
        for (var i = 0; i < args.Length - 1; i += 1)
        {
            if (args[i] == "--shots") DevShots.Dir = args[i + 1];
        }

        // Returns the exit code of the classic desktop lifetime, so the shell sees how the window
        // loop ended.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .ConfigureFonts(fonts => fonts.AddFontCollection(
            new Avalonia.Media.Fonts.EmbeddedFontCollection(
                new Uri("fonts:JetBrainsMono"), new Uri("avares://CalbeRel/Assets/Fonts/JetBrainsMono"))))
            // Всплывающие подсказки и списки только поверх окна: иначе система рисует их отдельным окном
            // поверх любого другого, и они ложатся на всё подряд, пока программа не закроется.
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .With(new X11PlatformOptions { OverlayPopups = true })
            .LogToTrace();
}
