using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;

namespace CalbeRel;

/// <summary>--shots DIR: a PNG of each section is saved into DIR, then the program closes.</summary>
public static class DevShots
{
    public static string? Dir { get; set; }

    internal static async Task TakeAsync(MainWindow window, string[] sections)
    {
        Directory.CreateDirectory(Dir!);
        for (var i = 0; i < sections.Length; i++)
        {
            Session.Go?.Invoke(sections[i]);
            // Time for the section's own checks and for layout before the picture is taken.
            await Task.Delay(2500);
            var size = new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height);
            using var shot = new RenderTargetBitmap(size);
            shot.Render(window);
            shot.Save(Path.Combine(Dir!, $"{i + 1}-{sections[i]}.png"));
        }
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
    }
}
