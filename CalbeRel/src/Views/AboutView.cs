/*
 * Builds the about page as one vertically scrolling column of three cards. The first card holds
 * the logo, the version and two notes, the second lists keyboard shortcuts, and the third has
 * buttons that open folders in the system shell. The logo is not loaded in the constructor. It is
 * loaded when the control joins the visual tree and reloaded on every theme change, and each swap
 * disposes the previous bitmap. The version string is computed once for the type from the assembly
 * attribute.
 */
using System;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using CalbeRel.Core;

namespace CalbeRel.Views;

public sealed class AboutView : UserControl
{
    private readonly Image _lockup;

    /// <summary>
    /// Set once, in the static initializer, so every instance and every caller shares the same
    /// string.
    /// </summary>
    public static string Version { get; } = MakeVersion();

    /// <summary>
    /// Drops everything from the first '+', such as build metadata, leaving the plain version;
    /// empty when the attribute is absent.
    /// </summary>
    private static string MakeVersion()
    {
        var version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        // Example: "1.4.2+abc123" gives an index of 5, so the result is "1.4.2"; a string without
        // '+' is returned whole.
        var plus = version.IndexOf('+');
        return plus >= 0 ? version.Substring(0, plus) : version;
    }

    /// <summary>
    /// Called on attach and on theme change, so the logo matches the current light or dark theme.
    /// </summary>
    private void UpdateLockup()
    {
        // The old bitmap is held until the new source is set, so the Image never shows a disposed
        // bitmap. It is null before the first load or after a failed one.
        var old = _lockup.Source as Bitmap;
        _lockup.Source = Load(ActualThemeVariant == ThemeVariant.Light
            ? "Briterel_Lockup_Light_1800.png"
            : "Briterel_Lockup_Dark_1800.png");
        old?.Dispose();
    }

    /// <summary>
    /// A missing or unreadable asset gives no image rather than an exception, so the page still
    /// opens.
    /// </summary>
    private static Bitmap? Load(string name)
    {
        try
        {
            // The using closes the asset stream once the Bitmap has been constructed from it,
            // whether or not construction throws.
            using var stream = AssetLoader.Open(new Uri("avares://CalbeRel/Assets/brand/" + name));
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    public AboutView()
    {
        // The width is fixed and the stretch is Uniform, so the logo keeps its aspect and its
        // height follows from the 189-pixel width.
        _lockup = new Image
        {
            Width = 189,
            HorizontalAlignment = HorizontalAlignment.Left,
            Stretch = Stretch.Uniform,
        };
        ActualThemeVariantChanged += (_, _) => UpdateLockup();
        // Attaching again after a detach also reloads the logo; the bitmap it replaces is
        // disposed, so no bitmap is leaked.
        AttachedToVisualTree += (_, _) => UpdateLockup();

        // Builds one row of the key list: the key names in a box with the "kbd" style, then the
        // caption.
        Border Key(string keys, string what)
        {
            var kbd = new Border
            {
                Child = new TextBlock { Text = keys, VerticalAlignment = VerticalAlignment.Center },
            };
            // Style selectors for the "kbd" and "row" classes decide how the key box and the row
            // look.
            kbd.Classes.Add("kbd");
            var row = new Border
            {
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children = { kbd, Ui.Text(what, "caption") },
                },
            };
            row.Classes.Add("row");
            return row;
        }

        var about = Ui.Card("О ПРОГРАММЕ", Ui.VStack(8,
            _lockup,
            Ui.Text("CalbeRel " + Version, "big"),
            Ui.Note("Считает легковые машины на спутниковых изображениях города. Маленькая сеть, обученная на точках, расставленных глазом, отмечает середину каждой машины; машины считаются по каждому изображению и по всему набору."),
            Ui.Note("Счёт идёт на этой машине: изображения никуда не отправляются. Сеть — PyTorch, изображения — OpenCV. Значки — Lucide (ISC), шрифт — JetBrains Mono (SIL OFL).")),
            null, null);

        // The rows are text only; this view handles no keys itself.
        var keys = Ui.Card("КЛАВИШИ", Ui.VStack(0,
            Key("Ctrl+1 … Ctrl+6", "разделы по порядку"),
            Key("Ctrl+J", "журнал"),
            Key("F1", "документация"),
            Key("Esc", "из НАСТРОЕК и О ПРОГРАММЕ — назад к разделу работы"),
            Key("← → ↑ ↓", "ПРОСМОТР: на шаг в сторону"),
            Key("Page Up  Page Down", "ПРОСМОТР: предыдущий и следующий размеченный участок"),
            Key("A  M  L", "ПРОСМОТР: ответы сети, разметка, осветление"),
            Key("1 … 5", "ПРОСМОТР: смотреть, машина, грузовик, не разобрать, стереть"),
            Key("Ctrl+Z", "ПРОСМОТР: отменить последнюю правку разметки")),
            null, null);

        // The program and log buttons open fixed paths directly. The picture, work and label
        // buttons go through Open, because those session paths can be empty or absent before a set
        // is read.
        var folders = Ui.Card("ПАПКИ", Ui.VStack(8,
            Ui.Wrap(
                Ui.Btn("ПРОГРАММА", () => Shell.Open(Paths.Root), null,
                    "Папка программы: код, документы, настройки, журналы и сеть, если она идёт с этой копией.", "folder-open"),
                Ui.Btn("СНИМКИ", () => Open(Session.Set.PicturesFolder), null,
                    "Папка со снимками, которые считаются. Выбирается в НАСТРОЙКАХ.", "folder-open"),
                Ui.Btn("РАБОЧАЯ ПАПКА", () => Open(Session.Set.Work), null,
                    "Что сделано из этих снимков: разметка, итоги счёта, плитки просмотра. Выбирается в НАСТРОЙКАХ.", "folder-open"),
                Ui.Btn("РАЗМЕТКА", () => Open(Session.Set.Labels), null,
                    "Точки, расставленные глазом: по папке на изображение, по файлу на участок.", "folder-open"),
                Ui.Btn("ЖУРНАЛЫ", () => Shell.Open(Paths.Logs), null,
                    "Журнал программы, по файлу на день (logs).", "folder-open")),
            Ui.Note(Paths.Root)),
            "Программа — это код и то, чему она обучена: файл сети лежит в её папке или в рабочей папке набора, на котором сеть учили. Снимки, разметка и итоги счёта лежат отдельно — там, где сказано в НАСТРОЙКАХ; их можно скопировать и посчитать заново.",
            null);

        // With horizontal scrolling disabled, the cards are measured to the viewer's width, so
        // long notes wrap instead of widening the page.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(14, 12, 18, 14),
                Spacing = 10,
                Children = { about, keys, folders },
            },
        };
    }

    /// <summary>
    /// A folder that is empty or not yet on disk gives a notice instead of opening the shell.
    /// </summary>
    private static void Open(string folder)
    {
        // The length test comes first, so an empty path counts as unset and never reaches the disk
        // check.
        if (folder.Length > 0 && System.IO.Directory.Exists(folder))
        {
            Shell.Open(folder);
            return;
        }
        // Nothing is opened in this case; the user only sees a notice at Note level.
        Session.Notify("Папки ещё нет: набор не прочитан.", Level.Note);
    }
}
