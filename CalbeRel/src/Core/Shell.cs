using System;
using System.Diagnostics;

namespace CalbeRel.Core;

public static class Shell
{
    /// <summary>Opens a folder in the system's file manager.</summary>
    public static void Open(string path)
    {
        try
        {
            // The path goes in as a single argument, so spaces need no quoting. Start may return
            // null; Dispose only frees the handle and does not wait for the file manager.
            Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "explorer" : "xdg-open", new[] { path }))?.Dispose();
        }
        catch (Exception e)
        {
            // A missing file manager becomes a warning notice instead of an exception.
            Session.Notify(Lang.F("Папка {0} не открылась: {1}", path, e.Message), Level.Warn);
        }
    }
}
