using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CalbeRel.Core;

namespace CalbeRel.Views;

/// <summary>
/// ПРОСМОТР: the chosen picture whole on the left and one 240-pixel cell of it on the right, with
/// the network's answers and the marks set by hand. Marks are added and erased in the cell and
/// written at once into the labels files.
/// </summary>
public sealed class ViewerView : UserControl
{
    /// <summary>The side of a cell and of a patch, in picture pixels.</summary>
    internal const int Side = 240;
    /// <summary>How much of the picture around the cell is shown, dimmed.</summary>
    private const int Around = 60;
    /// <summary>The side of the engine's tiles.</summary>
    private const int TileSide = 512;
    /// <summary>How near a mark must be to be erased, in picture pixels.</summary>
    private const double Reach = 6;

    private static readonly string[] Tools = { "look", "c", "t", "q", "erase" };

    private readonly OverviewCanvas _overview = new();
    private readonly CellCanvas _cell = new();
    private readonly Overlay _overlay = new();
    private readonly Ui.ChipGroup _tools;
    private readonly TextBlock _title = Ui.Text("", "cardtitle");
    private readonly TextBlock _where = Ui.Text("", "caption");
    private readonly TextBlock _empty = Ui.Note("Изображение не выбрано: откройте его щелчком в разделе СНИМКИ.");
    private readonly Grid _body;
    private readonly Dictionary<(int, int), Bitmap?> _tiles = new();
    private readonly Stack<Action> _undo = new();
    private Picture? _picture;
    private string _tool = "look";
    private int _column, _row;
    private bool _light;

    public ViewerView()
    {
        _overview.Overlay = _overlay;
        _cell.Overlay = _overlay;
        _tools = new Ui.ChipGroup(new[]
        {
            ("look", "СМОТРЕТЬ", "1: щелчок ничего не меняет."),
            ("c", "МАШИНА", "2: щелчок ставит машину."),
            ("t", "ГРУЗОВИК", "3: щелчок ставит грузовик или автобус."),
            ("q", "НЕ РАЗОБРАТЬ", "4: щелчок ставит то, что не разобрать."),
            ("erase", "СТЕРЕТЬ", "5: щелчок стирает ближнюю отметку; правая кнопка стирает с любым инструментом."),
        }, "look", true);
        _tools.Changed += id => _tool = id;
        _overview.Picked += (x, y) => MoveTo((int)(x / Side), (int)(y / Side));
        _cell.Clicked += Edit;
        _cell.Hovered += at => _where.Text = at is { } p ? Lang.F("x {0:0}, y {1:0}", p.X, p.Y) : "";

        var overview = new Border { Child = _overview };
        overview.Classes.Add("card");
        var cell = new Border { Child = _cell };
        cell.Classes.Add("card");
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_tools.Panel, Dock.Right);
        head.Children.Add(_tools.Panel);
        head.Children.Add(Ui.VStack(2, _title, _where));
        _body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,3*"),
            RowDefinitions = new RowDefinitions("Auto,*"),
            ColumnSpacing = 10,
        };
        Grid.SetColumnSpan(head, 2);
        Grid.SetRow(overview, 1);
        Grid.SetRow(cell, 1);
        Grid.SetColumn(cell, 1);
        _body.Children.Add(head);
        _body.Children.Add(overview);
        _body.Children.Add(cell);
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        Content = new Panel { Margin = new Thickness(14, 12, 14, 12), Children = { _body, _empty } };

        // The tiles are asked for when the view is shown with a picture, not at every refresh.
        Session.CurrentChanged += () => _ = OpenAsync();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible) _ = OpenAsync();
        };
        Session.Refresh += Show;
        Show();
    }

    private async Task OpenAsync()
    {
        Show();
        if (!IsVisible || Session.Current is not { Pyramid.Length: 0 } picture) return;
        await Session.EnsurePyramidAsync(picture);
        Show();
    }

    /// <summary>Follows the current picture, the shown run and the threshold.</summary>
    private void Show()
    {
        var picture = Session.Current;
        _empty.IsVisible = picture == null;
        _body.IsVisible = picture != null;
        if (picture == null) return;
        if (picture.Name != _picture?.Name)
        {
            // A new picture opens on its first marked patch.
            _tiles.Clear();
            var first = picture.Labels.FirstOrDefault();
            _column = first == null ? 0 : (first.X + Side / 2) / Side;
            _row = first == null ? 0 : (first.Y + Side / 2) / Side;
            _overview.Image = null;
        }
        // A reread set brings new objects: the undo steps hold the old ones.
        if (!ReferenceEquals(picture, _picture)) _undo.Clear();
        if (picture.Pyramid != _picture?.Pyramid) _tiles.Clear();
        _picture = picture;
        if (_overview.Image == null && picture.Thumb.Length > 0)
        {
            try { _overview.Image = new Bitmap(picture.Thumb); } catch (Exception) { _overview.Image = null; }
        }
        _overview.FullWidth = picture.Width;
        _overview.FullHeight = picture.Height;
        _overlay.Patches = picture.Labels;
        _overlay.Answers = Session.Run.Pictures.TryGetValue(picture.Name, out var answers) ? answers : Array.Empty<Answer>();
        _overlay.Least = Session.Settings.Least / 100f;
        _title.Text = Lang.F("{0}: участков {1}, машин {2}, грузовиков {3}, не разобрать {4}",
            picture.Name, picture.Patches, picture.Cars, picture.Trucks, picture.Doubtful);
        ShowCell();
    }

    private void ShowCell()
    {
        var inner = new PixelRect(_column * Side, _row * Side, Side, Side);
        var area = new PixelRect(inner.X - Around, inner.Y - Around, Side + 2 * Around, Side + 2 * Around);
        _cell.Inner = inner;
        _cell.Area = area;
        var old = _cell.Image;
        _cell.Image = Compose(area);
        old?.Dispose();
        _overview.View = area;
        _overview.InvalidateVisual();
    }

    /// <summary>
    /// The area put together from the tiles, a new bitmap each time, which ShowCell releases when
    /// the next one replaces it; drawn a second time in screen blend when lightened.
    /// </summary>
    private Bitmap? Compose(PixelRect area)
    {
        if (_picture is not { Pyramid.Length: > 0 } picture) return null;
        var image = new RenderTargetBitmap(area.Size);
        using (var context = image.CreateDrawingContext())
        {
            foreach (var blend in _light ? new[] { BitmapBlendingMode.SourceOver, BitmapBlendingMode.Screen } : new[] { BitmapBlendingMode.SourceOver })
            using (context.PushRenderOptions(new RenderOptions { BitmapBlendingMode = blend }))
            {
                for (var y = Math.Max(0, area.Y / TileSide); y * TileSide < area.Bottom; y++)
                for (var x = Math.Max(0, area.X / TileSide); x * TileSide < area.Right; x++)
                {
                    if (Tile(picture, x, y) is not { } tile) continue;
                    context.DrawImage(tile, new Rect(x * TileSide - area.X, y * TileSide - area.Y, tile.Size.Width, tile.Size.Height));
                }
            }
        }
        return image;
    }

    private Bitmap? Tile(Picture picture, int x, int y)
    {
        if (_tiles.TryGetValue((x, y), out var tile)) return tile;
        var file = Path.Combine(picture.Pyramid, $"{x}_{y}.jpg");
        try { tile = File.Exists(file) ? new Bitmap(file) : null; } catch (Exception) { tile = null; }
        return _tiles[(x, y)] = tile;
    }

    private void MoveTo(int column, int row)
    {
        if (_picture == null) return;
        _column = Math.Clamp(column, 0, Math.Max(0, (_picture.Width - 1) / Side));
        _row = Math.Clamp(row, 0, Math.Max(0, (_picture.Height - 1) / Side));
        ShowCell();
    }

    /// <summary>The keys that the About page lists for ПРОСМОТР; true when the key was one of them.</summary>
    public bool Key(Key key, KeyModifiers modifiers)
    {
        if (_picture == null) return false;
        if (modifiers == KeyModifiers.Control && key == Avalonia.Input.Key.Z)
        {
            if (_undo.TryPop(out var undo)) undo();
            return true;
        }
        if (modifiers != KeyModifiers.None) return false;
        switch (key)
        {
            case Avalonia.Input.Key.Left: MoveTo(_column - 1, _row); break;
            case Avalonia.Input.Key.Right: MoveTo(_column + 1, _row); break;
            case Avalonia.Input.Key.Up: MoveTo(_column, _row - 1); break;
            case Avalonia.Input.Key.Down: MoveTo(_column, _row + 1); break;
            case Avalonia.Input.Key.PageUp: Jump(-1); break;
            case Avalonia.Input.Key.PageDown: Jump(1); break;
            case Avalonia.Input.Key.A: _overlay.ShowAnswers = !_overlay.ShowAnswers; Redraw(); break;
            case Avalonia.Input.Key.M: _overlay.ShowMarks = !_overlay.ShowMarks; Redraw(); break;
            case Avalonia.Input.Key.L: _light = !_light; ShowCell(); break;
            case >= Avalonia.Input.Key.D1 and <= Avalonia.Input.Key.D5: _tools.Select(Tools[key - Avalonia.Input.Key.D1], true); break;
            default: return false;
        }
        return true;
    }

    private void Redraw()
    {
        _overview.InvalidateVisual();
        _cell.InvalidateVisual();
    }

    /// <summary>To the cell of the previous or next marked patch, in reading order.</summary>
    private void Jump(int step)
    {
        var here = _row * 65536 + _column;
        var cells = _picture!.Labels.Select(p => (p.Y + Side / 2) / Side * 65536 + (p.X + Side / 2) / Side).Distinct().Order().ToList();
        var next = step > 0 ? cells.Where(c => c > here).Cast<int?>().FirstOrDefault() : cells.Where(c => c < here).Cast<int?>().LastOrDefault();
        if (next is { } cell) MoveTo(cell % 65536, cell / 65536);
    }

    /// <summary>
    /// A left click with a marking tool inside the cell adds a mark to the patch under it, made on
    /// the cell when there is none; a right click, or the erase tool, erases the nearest mark.
    /// </summary>
    private void Edit(double x, double y, bool right)
    {
        if (_picture is not { } picture) return;
        if (right || _tool == "erase")
        {
            var near = picture.Labels.SelectMany(p => p.Marks.Select(m => (Patch: p, Mark: m)))
                .Where(pm => Distance(pm.Mark, x, y) <= Reach)
                .OrderBy(pm => Distance(pm.Mark, x, y))
                .FirstOrDefault();
            if (near.Patch == null) return;
            var index = near.Patch.Marks.IndexOf(near.Mark);
            near.Patch.Marks.RemoveAt(index);
            Done(picture, near.Patch, () => near.Patch.Marks.Insert(index, near.Mark));
            return;
        }
        if (_tool.Length != 1 || !_cell.Inner.Contains(new PixelPoint((int)Math.Floor(x), (int)Math.Floor(y)))) return;
        var patch = picture.Labels.FirstOrDefault(p => x >= p.X && x < p.X + Side && y >= p.Y && y < p.Y + Side);
        var made = patch == null;
        patch ??= new Patch { X = _cell.Inner.X, Y = _cell.Inner.Y };
        if (made) picture.Labels.Add(patch);
        var mark = new Mark(Math.Round(x, 1), Math.Round(y, 1), _tool[0]);
        patch.Marks.Add(mark);
        Done(picture, patch, () =>
        {
            patch.Marks.Remove(mark);
            if (made) picture.Labels.Remove(patch);
        });
    }

    private static double Distance(Mark mark, double x, double y) => Math.Sqrt((mark.X - x) * (mark.X - x) + (mark.Y - y) * (mark.Y - y));

    /// <summary>Writes the edit, keeps its undoing for Ctrl+Z, and lets СНИМКИ count again.</summary>
    private void Done(Picture picture, Patch patch, Action undo)
    {
        Write(picture, patch);
        _undo.Push(() =>
        {
            undo();
            Write(picture, patch);
            Session.Changed();
        });
        Session.Changed();
    }

    /// <summary>A patch is a file of its folder in labels: a mark a line, "x y kind"; a patch taken away loses its file.</summary>
    private static void Write(Picture picture, Patch patch)
    {
        var folder = Path.Combine(Session.Set.Labels, picture.Name);
        var file = Path.Combine(folder, $"{patch.X}_{patch.Y}.txt");
        try
        {
            if (!picture.Labels.Contains(patch))
            {
                File.Delete(file);
                return;
            }
            Directory.CreateDirectory(folder);
            File.WriteAllLines(file, patch.Marks.Select(m => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", m.X, m.Y, m.Kind)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Session.Notify(Lang.F("Разметка не записана: {0}", e.Message), Level.Bad);
        }
    }
}
