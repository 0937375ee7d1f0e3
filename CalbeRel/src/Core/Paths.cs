using System;
using System.IO;

namespace CalbeRel.Core;

/// <summary>The program folder and what lies in it.</summary>
public static class Paths
{
    /// <summary>The program folder: the one above App/, where CalbeRel.exe is.</summary>
    public static string Root { get; set; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));

    public static string Logs => Path.Combine(Root, "logs");

    /// <summary>The engine's own Python, made by the environment installer.</summary>
    public static string Python => OperatingSystem.IsWindows()
        ? Path.Combine(Root, "runtime", "python.exe")
        : Path.Combine(Root, "runtime", "bin", "python3");

    public static string EngineMain => Path.Combine(Root, "system_core", "engine.py");
}
