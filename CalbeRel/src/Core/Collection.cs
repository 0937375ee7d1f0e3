using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CalbeRel.Core;

/// <summary>A point set by hand: x, y in picture pixels; kind 'c' car, 't' truck, 'q' doubtful.</summary>
public sealed record Mark(double X, double Y, char Kind);

/// <summary>An answer of the network: a point and its certainty from 0 to 1.</summary>
public sealed record Answer(float X, float Y, float Sure);

/// <summary>A 240-pixel square marked by hand, given by its corner, with its marks.</summary>
public sealed class Patch
{
    public int X { get; init; }
    public int Y { get; init; }
    public List<Mark> Marks { get; init; } = new();
}

public sealed class Picture
{
    public string Name { get; init; } = "";
    public string File { get; init; } = "";
    /// <summary>The thumbnail file; empty until the engine has made it.</summary>
    public string Thumb { get; init; } = "";
    /// <summary>The folder of the tiles ПРОСМОТР reads; empty until the engine has made them.</summary>
    public string Pyramid { get; init; } = "";
    public int Column { get; init; }
    public int Row { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double Megabytes { get; init; }
    /// <summary>Metres in a pixel; 0 when the picture has no control points.</summary>
    public double GroundPerPixel { get; init; }
    public List<Patch> Labels { get; init; } = new();

    public int Patches => Labels.Count;
    public int Cars => Count('c');
    public int Trucks => Count('t');
    public int Doubtful => Count('q');

    private int Count(char kind) => Labels.Sum(p => p.Marks.Count(m => m.Kind == kind));
}

/// <summary>A count of whole pictures by one network, with every answer from its lowest certainty up.</summary>
public sealed class CountRun
{
    public string Name { get; init; } = "";
    public string Net { get; init; } = "";
    /// <summary>The lowest certainty the run recorded.</summary>
    public float Least { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<Answer>> Pictures { get; init; } = new Dictionary<string, IReadOnlyList<Answer>>();

    /// <summary>
    /// The answers at or above least percent; null when the picture was not counted or the run
    /// recorded no answers that low.
    /// </summary>
    public int? Cars(string picture, int least)
    {
        var sure = least / 100f;
        if (!Pictures.TryGetValue(picture, out var answers) || sure < Least) return null;
        return answers.Count(a => a.Sure >= sure);
    }
}

/// <summary>The set of pictures as the engine's info tells it.</summary>
public sealed class Collection
{
    public IReadOnlyList<Picture> Pictures { get; init; } = Array.Empty<Picture>();
    public IReadOnlyList<CountRun> Runs { get; init; } = Array.Empty<CountRun>();
    public IReadOnlyList<string> Nets { get; init; } = Array.Empty<string>();
    /// <summary>Empty, or why the work folder does not fit these pictures.</summary>
    public string Problem { get; init; } = "";
    public string PicturesFolder { get; init; } = "";
    public string Work { get; init; } = "";
    public string Labels { get; init; } = "";

    public Picture? Find(string? name) => Pictures.FirstOrDefault(p => p.Name == name);

    /// <summary>The run of that name, else the first run, else an empty one.</summary>
    public CountRun Run(string name) => Runs.FirstOrDefault(r => r.Name == name) ?? Runs.FirstOrDefault() ?? new CountRun();

    public static Collection Parse(JsonElement info) => new()
    {
        PicturesFolder = Text(info, "pictures_folder"),
        Work = Text(info, "work"),
        Labels = Text(info, "labels"),
        Problem = Text(info, "problem"),
        Nets = Items(info, "nets").Select(n => n.GetString() ?? "").ToList(),
        Pictures = Items(info, "pictures").Select(p => new Picture
        {
            Name = Text(p, "name"),
            File = Text(p, "file"),
            Thumb = Text(p, "thumb"),
            Pyramid = Text(p, "pyramid"),
            Column = (int)Number(p, "column"),
            Row = (int)Number(p, "row"),
            Width = (int)Number(p, "width"),
            Height = (int)Number(p, "height"),
            Megabytes = Number(p, "megabytes"),
            GroundPerPixel = Number(p, "ground_per_pixel"),
            Labels = Items(p, "patches").Select(l => new Patch
            {
                X = (int)Number(l, "x"),
                Y = (int)Number(l, "y"),
                Marks = Items(l, "marks").Select(m => new Mark(Number(m, "x"), Number(m, "y"), Text(m, "kind") is { Length: > 0 } k ? k[0] : 'c')).ToList(),
            }).ToList(),
        }).ToList(),
        Runs = Items(info, "runs").Select(r => new CountRun
        {
            Name = Text(r, "name"),
            Net = Text(r, "net"),
            Least = (float)Number(r, "least"),
            Pictures = r.TryGetProperty("pictures", out var pictures) && pictures.ValueKind == JsonValueKind.Object
                ? pictures.EnumerateObject().ToDictionary(p => p.Name, p => (IReadOnlyList<Answer>)p.Value.EnumerateArray()
                    .Select(a => new Answer(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle())).ToList())
                : new Dictionary<string, IReadOnlyList<Answer>>(),
        }).ToList(),
    };

    private static string Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double Number(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private static IEnumerable<JsonElement> Items(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
