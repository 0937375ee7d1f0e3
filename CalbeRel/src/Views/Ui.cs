using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using CalbeRel.Core;

namespace CalbeRel.Views;

/// <summary>The building blocks the views are made of, styled by the classes App gives.</summary>
public static class Ui
{
    public static TextBlock Text(string text, string? style = null)
    {
        var block = new TextBlock { Text = Lang.T(text), TextWrapping = TextWrapping.Wrap };
        if (style != null) block.Classes.Add(style);
        return block;
    }

    /// <summary>A quiet line of explanation.</summary>
    public static TextBlock Note(string text)
    {
        var note = Text(text, "hint");
        note.FontSize = 12;
        return note;
    }

    /// <summary>A titled card; the tip shows over the title, the side control right of it.</summary>
    public static Border Card(string title, Control content, string? tip, Control? side = null)
    {
        var head = new DockPanel();
        if (side != null)
        {
            DockPanel.SetDock(side, Dock.Right);
            head.Children.Add(side);
        }
        var name = Text(title, "cardtitle");
        if (tip != null) ToolTip.SetTip(name, Lang.T(tip));
        head.Children.Add(name);
        var card = new Border { Child = VStack(10, head, content) };
        card.Classes.Add("card");
        return card;
    }

    public static StackPanel VStack(double spacing, params Control[] children)
    {
        var stack = new StackPanel { Spacing = spacing };
        stack.Children.AddRange(children);
        return stack;
    }

    public static StackPanel HStack(double spacing, params Control[] children)
    {
        var stack = VStack(spacing, children);
        stack.Orientation = Orientation.Horizontal;
        return stack;
    }

    /// <summary>Controls in a row that wraps onto further rows.</summary>
    public static WrapPanel Wrap(params Control[] children)
    {
        var wrap = new WrapPanel();
        foreach (var child in children)
        {
            child.Margin = new Thickness(0, 0, 8, 8);
            wrap.Children.Add(child);
        }
        return wrap;
    }

    public static Button Btn(string text, Action onClick, string? style, string? tip = null, string? icon = null)
    {
        var button = new Button { Content = BuildContent(text, icon, 12) };
        if (style != null) button.Classes.Add(style);
        if (tip != null) ToolTip.SetTip(button, Lang.T(tip));
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A button's content: the text alone, or with an icon in front. The icons are missing art: each
    /// is an empty square of its size.
    /// </summary>
    public static object BuildContent(string text, string? icon, double size)
    {
        if (icon == null) return Lang.T(text);
        return HStack(6,
            new Border { Width = size, Height = size, Tag = icon },
            new TextBlock { Text = Lang.T(text), VerticalAlignment = VerticalAlignment.Center });
    }

    /// <summary>A thin line between the parts of a card.</summary>
    public static Control Rule()
    {
        var line = new Border { Height = 1 };
        Paint(line, Border.BackgroundProperty, "SwitchBorder");
        return line;
    }

    public static void Ink(TextBlock text, string brush) => Paint(text, TextBlock.ForegroundProperty, brush);

    /// <summary>Sets a property to a brush of the theme, found by its key.</summary>
    public static void Paint(AvaloniaObject target, AvaloniaProperty property, string brush)
    {
        if (Application.Current?.TryGetResource(brush, Application.Current.ActualThemeVariant, out var value) == true)
            target.SetValue(property, value);
    }

    public static Ellipse Dot(string brush, double size)
    {
        var dot = new Ellipse { Width = size, Height = size };
        Paint(dot, Shape.FillProperty, brush);
        return dot;
    }

    /// <summary>The brush a level is shown in.</summary>
    public static string LevelInk(Level level) => level switch
    {
        Level.Ok => "Run",
        Level.Warn => "AmberInk",
        Level.Bad => "Tangerine",
        Level.Done => "Quasar",
        _ => "TextMuted",
    };

    /// <summary>Chips of which one is chosen; a click chooses one and tells Changed, even when it was chosen already.</summary>
    public sealed class ChipGroup
    {
        private readonly List<(string Id, ToggleButton Chip)> _chips = new();

        public Panel Panel { get; }

        public event Action<string>? Changed;

        public ChipGroup(IEnumerable<(string Id, string Label, string Tip)> chips, string selected, bool wrap)
        {
            Panel = wrap ? new WrapPanel() : new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var (id, label, tip) in chips)
            {
                var chip = new ToggleButton { Content = Lang.T(label), Margin = new Thickness(0, 0, 4, 4) };
                chip.Classes.Add("small");
                ToolTip.SetTip(chip, Lang.T(tip));
                AutomationProperties.SetName(chip, label);
                chip.Click += (_, _) => Select(id, true);
                _chips.Add((id, chip));
                Panel.Children.Add(chip);
            }
            Select(selected, false);
        }

        public void Select(string id, bool notify)
        {
            foreach (var (chipId, chip) in _chips) chip.IsChecked = chipId == id;
            if (notify) Changed?.Invoke(id);
        }
    }
}
