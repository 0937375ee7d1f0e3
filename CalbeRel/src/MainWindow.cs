using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CalbeRel.Core;
using CalbeRel.Views;

namespace CalbeRel;

/// <summary>
/// The sections of the program, the busy line with СТОП, the notices and the journal. On start the
/// set is read and missing thumbnails are made; with no engine УСТАНОВКА offers the install.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Position i is Ctrl+(i+1): OnKey indexes this array with e.Key - Key.D1 and accepts only D1
    /// to D5, so a sixth section also needs that range widened.
    /// </summary>
    private static readonly (string Id, string Title)[] Sections =
    {
        ("pictures", "СНИМКИ"), ("view", "ПРОСМОТР"), ("setup", "УСТАНОВКА"), ("settings", "НАСТРОЙКИ"), ("about", "О ПРОГРАММЕ"),
    };

    private readonly Dictionary<string, Control> _views = new();
    private readonly SetupView _setup = new();
    private readonly ViewerView _viewer = new();
    private readonly Ui.ChipGroup _tabs;
    private readonly Border _journal;
    private readonly SelectableTextBlock _journalText = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap };
    private readonly ScrollViewer _journalScroll;
    private readonly StackPanel _busy;
    private readonly TextBlock _busyText = Ui.Text("", "caption");
    private readonly ProgressBar _progress = new() { Width = 160, Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>The section shown, and the last work section, where Esc goes back from НАСТРОЙКИ and О ПРОГРАММЕ.</summary>
    public string Section { get; private set; } = "";
    private string _work = "pictures";

    public MainWindow()
    {
        Title = "CalbeRel";
        Width = 1360;
        Height = 860;
        MinWidth = 960;
        MinHeight = 600;

        _views["pictures"] = new PicturesView();
        _views["view"] = _viewer;
        _views["setup"] = _setup;
        _views["settings"] = new SettingsView();
        _views["about"] = new AboutView();
        var pages = new Panel();
        // Every view stays in one panel, and Go only switches visibility, so each view keeps its
        // state across sections.
        foreach (var view in _views.Values) pages.Children.Add(view);

        // The hint numbers here match the Ctrl+digit keys in OnKey.
        _tabs = new Ui.ChipGroup(Sections.Select((s, i) => (s.Id, s.Title, Lang.F("Ctrl+{0}", i + 1))), "pictures", false);
        _tabs.Changed += Go;
        _tabs.Panel.Margin = new Thickness(14, 10, 14, 0);

        var stop = Ui.Btn("СТОП", Session.CancelOperation, "small", "Остановить то, что идёт сейчас.");
        _busy = Ui.HStack(10, _busyText, _progress, stop);
        _busyText.VerticalAlignment = VerticalAlignment.Center;
        var status = new DockPanel { Margin = new Thickness(14, 0, 14, 8) };
        DockPanel.SetDock(_busy, Dock.Right);
        status.Children.Add(_busy);
        status.Children.Add(_notice);

        _journalScroll = new ScrollViewer { Content = _journalText, Height = 190 };
        _journal = new Border { Child = _journalScroll, Margin = new Thickness(14, 0, 14, 10), IsVisible = false };
        _journal.Classes.Add("card");
        // Lines logged before the window existed are replayed here; later lines arrive through
        // Log.Added.
        foreach (var line in Log.Lines) AddLine(line);

        var root = new DockPanel();
        DockPanel.SetDock(_tabs.Panel, Dock.Top);
        DockPanel.SetDock(_journal, Dock.Bottom);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(_tabs.Panel);
        root.Children.Add(_journal);
        root.Children.Add(status);
        // Pages go last so they fill what is left. Of the two bottom docks, the journal comes
        // first and so sits below the status line.
        root.Children.Add(pages);
        Content = root;

        Session.Go = Go;
        Session.BusyChanged += ShowBusy;
        Session.ProgressChanged += ShowBusy;
        Session.Notice += (text, level) =>
        {
            _notice.Text = text;
            Ui.Paint(_notice, TextBlock.ForegroundProperty, Ui.LevelInk(level));
        };
        // The line goes through Session.UI before it touches the journal text.
        Log.Added += line => Session.UI(() => AddLine(line));
        // Tunnel routing lets the window see keys before the focused control does, so the section
        // keys work from anywhere.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        Opened += async (_, _) => await StartAsync();
        Go("pictures");
        ShowBusy();
    }

    public void Go(string section)
    {
        if (!_views.ContainsKey(section)) return;
        foreach (var (id, view) in _views) view.IsVisible = id == section;
        Section = section;
        // НАСТРОЙКИ and О ПРОГРАММЕ are never stored as the work section, so Esc from either one
        // returns to the last other section.
        if (section is not ("settings" or "about")) _work = section;
        _tabs.Select(section, false);
    }

    public void ShowJournal(bool show) => _journal.IsVisible = show;

    private async Task StartAsync()
    {
        Session.Owner = this;
        await Session.ReloadAsync();
        // Thumbnails are made only when an engine exists. With DevShots.Dir set, the install offer
        // is skipped even without an engine.
        if (Engine.Installed) await Session.EnsureThumbsAsync();
        if (DevShots.Dir != null)
        {
            await DevShots.TakeAsync(this, Sections.Select(s => s.Id).ToArray());
        }
        else if (!Engine.Installed)
        {
            Go("setup");
            await _setup.OfferAsync();
        }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.KeyModifiers == KeyModifiers.Control && e.Key is >= Key.D1 and <= Key.D5)
            Go(Sections[e.Key - Key.D1].Id);
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.J)
            ShowJournal(!_journal.IsVisible);
        else if (e.Key == Key.Escape && Section is "settings" or "about")
            Go(_work);
        else if (Section == "view" && _viewer.Key(e.Key, e.KeyModifiers)) { }
        else return;
        e.Handled = true;
    }

    private void ShowBusy()
    {
        _busy.IsVisible = Session.Busy;
        _busyText.Text = Session.BusyText;
        // A negative Progress means the amount is unknown, so the bar runs indeterminate and its
        // value is held at 0. Otherwise Progress is a fraction from 0 to 1.
        _progress.IsIndeterminate = Session.Progress < 0;
        _progress.Value = System.Math.Max(0, Session.Progress);
    }

    private void AddLine(string line)
    {
        // The whole text is rebuilt for every line, and it then scrolls to the end so the newest
        // line stays in view.
        _journalText.Text = _journalText.Text + line + "\n";
        _journalScroll.ScrollToEnd();
    }
}
