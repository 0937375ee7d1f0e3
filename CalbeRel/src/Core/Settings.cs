using System;
using System.IO;
using System.Text.Json;

namespace CalbeRel.Core;

/// <summary>
/// settings.json in the program folder. An empty folder means the default one; a file that is
/// absent or unreadable gives the defaults.
/// </summary>
public sealed class Settings
{
    public string Pictures { get; set; } = "";
    public string Work { get; set; } = "";
    public string ReportFolder { get; set; } = "";

    /// <summary>The picture last chosen, by name.</summary>
    public string Picture { get; set; } = "";

    /// <summary>The run shown, by name.</summary>
    public string Run { get; set; } = "";

    /// <summary>The certainty threshold in percent, one of PicturesView.Leasts.</summary>
    public int Least { get; set; } = 20;

    private static string FilePath => Path.Combine(Paths.Root, "settings.json");

    public static Settings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Settings();
        }
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error(Lang.F("Настройки не сохранены: {0}", e.Message));
        }
    }
}
