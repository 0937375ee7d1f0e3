using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace CalbeRel.Core;

/// <summary>
/// The program's words. Russian is the one language shipped, so a text is given back as it is
/// written; <see cref="Changed"/> is there for the views that rebuild when a language is switched.
/// </summary>
public static class Lang
{
#pragma warning disable CS0067 // no second language is shipped to switch to
    public static event Action? Changed;
#pragma warning restore CS0067

    public static string T(string text) => text;

    public static string F(string format, params object?[] args) => string.Format(T(format), args);

    /// <summary>Puts every text under the control into the current language.</summary>
    public static void Walk(Control root)
    {
        foreach (var text in root.GetLogicalDescendants().OfType<TextBlock>())
            if (text.Text is { Length: > 0 } words) text.Text = T(words);
    }

    /// <summary>Keeps a text in the current language when the language changes.</summary>
    public static void Follow(TextBlock text) => Changed += () => text.Text = T(text.Text ?? "");
}
