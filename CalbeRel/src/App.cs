using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace CalbeRel;

/// <summary>The dark Fluent theme, the brushes and the font the views look up, and the style classes they set.</summary>
public sealed class App : Application
{
    /// <summary>
    /// The dark variant is set before the Fluent theme is added, and the brushes go into Resources
    /// before any style below, because Find reads a brush once, when the style is built.
    /// </summary>
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());

        Brush("PanelBg", "#161B22");
        Brush("Quasar", "#4FC3F7");
        Brush("Run", "#7BD88F");
        Brush("Tangerine", "#FF8C42");
        Brush("TextMuted", "#8B949E");
        Brush("AmberInk", "#F2C94C");
        Brush("SwitchBorder", "#30363D");
        // The "fonts:" scheme names a font collection registered outside this class; the window
        // style below makes this font the default for every window.
        var font = new FontFamily("fonts:JetBrainsMono#JetBrains Mono");
        Resources["FontUi"] = font;

        // With no class, this style applies to every Window, the dialogs included.
        Style<Window>(null, (TemplatedControl.FontFamilyProperty, font), (Window.BackgroundProperty, Color("#0D1117")));
        Style<Border>("card", (Border.BackgroundProperty, Find("PanelBg")), (Border.BorderBrushProperty, Find("SwitchBorder")),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(6)), (Border.PaddingProperty, new Thickness(14, 12)));
        Style<Border>("kbd", (Border.BorderBrushProperty, Find("SwitchBorder")), (Border.BorderThicknessProperty, new Thickness(1, 1, 1, 2)),
            (Border.CornerRadiusProperty, new CornerRadius(4)), (Border.PaddingProperty, new Thickness(7, 2)), (Layoutable.MinWidthProperty, 150.0));
        Style<Border>("row", (Border.PaddingProperty, new Thickness(0, 6)));
        Style<TextBlock>("caption", (TextBlock.ForegroundProperty, Find("TextMuted")), (TextBlock.FontSizeProperty, 12.0));
        Style<TextBlock>("hint", (TextBlock.ForegroundProperty, Find("TextMuted")), (TextBlock.FontSizeProperty, 11.0));
        Style<TextBlock>("big", (TextBlock.FontSizeProperty, 22.0), (TextBlock.FontWeightProperty, FontWeight.SemiBold));
        Style<TextBlock>("cardtitle", (TextBlock.FontSizeProperty, 13.0), (TextBlock.FontWeightProperty, FontWeight.Bold), (TextBlock.ForegroundProperty, Find("Quasar")));
        Style<Button>("act", (TemplatedControl.PaddingProperty, new Thickness(16, 9)), (TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        Style<Button>("run", (TemplatedControl.BackgroundProperty, Color("#2E6B3F")));
        Style<Button>("small", (TemplatedControl.PaddingProperty, new Thickness(9, 4)), (TemplatedControl.FontSizeProperty, 11.0));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a desktop lifetime gets a main window here; other hosts, such as the headless
        // tests, make their own.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Color.Parse throws on a string that is not a colour.
    /// </summary>
    private static IBrush Color(string colour) => new SolidColorBrush(Avalonia.Media.Color.Parse(colour));

    private void Brush(string key, string colour) => Resources[key] = Color(colour);

    private object Find(string key) => Resources[key]!;

    /// <summary>
    /// A null style matches every T; otherwise only a T carrying that class. A button with both
    /// "act" and "run" gets the setters of both.
    /// </summary>
    private void Style<T>(string? style, params (AvaloniaProperty Property, object Value)[] setters) where T : Control
    {
        var rule = new Style(s => style == null ? s.Is<T>() : s.Is<T>().Class(style));
        foreach (var (property, value) in setters) rule.Setters.Add(new Setter(property, value));
        Styles.Add(rule);
    }
}
