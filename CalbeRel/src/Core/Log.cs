using System;
using System.Collections.Generic;
using System.IO;

namespace CalbeRel.Core;

/// <summary>How a notice or a row reads: plain, good, a warning, a fault, or a job finished.</summary>
public enum Level
{
    Note,
    Ok,
    Warn,
    Bad,
    Done,
}

/// <summary>
/// The program's journal: each line goes to the file of the day in logs/ and to the lines that the
/// journal of the main window shows. Lines may come from any thread.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly List<string> All = new();

    /// <summary>Raised on the thread that wrote the line.</summary>
    public static event Action<string>? Added;

    public static IReadOnlyList<string> Lines
    {
        get { lock (Gate) return All.ToArray(); }
    }

    public static void Info(string text) => Write(" ", text);

    public static void Ok(string text) => Write("+", text);

    public static void Warn(string text) => Write("!", text);

    public static void Error(string text) => Write("×", text);

    private static void Write(string mark, string text)
    {
        var now = DateTime.Now;
        var line = $"{now:HH:mm:ss} {mark} {text}";
        lock (Gate)
        {
            All.Add(line);
            try
            {
                Directory.CreateDirectory(Paths.Logs);
                File.AppendAllText(Path.Combine(Paths.Logs, $"{now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A journal file that cannot be written leaves the line in the window only.
            }
        }
        Added?.Invoke(line);
    }
}
