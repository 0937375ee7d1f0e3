/*
 * Shows every picture of the set as a tile placed on a grid by its column and row, next to panels
 * with set totals and choices of network run and confidence threshold. The constructor lays out
 * the page once, subscribes Build to session refresh, current-picture change and language change,
 * and then calls it. Each Build throws away all tiles and rebuilds the map, totals and run choices
 * from Session.Set and Session.Run. Tiles show the chosen run's count at Session.Settings.Least,
 * and changing the run or the threshold saves settings and calls Session.Changed. MapPanel sizes
 * equal cells that keep one picture's aspect and centres the whole grid.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace CalbeRel.Views;

// Карта набора: каждый снимок — клетка на своём месте сетки, рядом итоги набора
// и выбор прогона сети с порогом уверенности.
public sealed class PicturesView : UserControl
{
    private readonly MapPanel _map = new();
    private readonly StackPanel _totals = new() { Spacing = 4 };
    private readonly StackPanel _runs = new() { Spacing = 8 };
    /// <summary>
    /// Thumbnail cache keyed by thumbnail path. Build does not clear it, so bitmaps survive
    /// rebuilds, unlike the tiles.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _thumbs = [];
    /// <summary>
    /// Message drawn over the map. An empty Text hides it, because Build ties IsVisible to the text
    /// length.
    /// </summary>
    private readonly TextBlock _empty = Ui.Note("");

    // Плитка каждого снимка по имени.
    private readonly Dictionary<string, Control> _tiles = [];
    /// <summary>
    /// Read-only view of _tiles. Build clears and refills it, so controls taken from it earlier are
    /// off the map after the next rebuild.
    /// </summary>
    public IReadOnlyDictionary<string, Control> Tiles => _tiles;

    // Пороги уверенности, из которых выбирается счёт сети: ответы записаны заранее,
    // поэтому порог меняется без нового счёта.
    public static readonly int[] Leasts = [15, 20, 25, 35, 45, 55];
    public PicturesView()
    {
        // The message and the map share one grid cell, so the message sits centred on top of the
        // map area.
        var area = new Grid { Children = { _map, _empty } };
        var card = new Border { Padding = new Thickness(10), Child = area };
        card.Classes.Add("card");

        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.TextWrapping = TextWrapping.Wrap;
        _empty.MaxWidth = 520;

        // The side column has a fixed width of 330, and the map card takes the rest through the
        // "*" column.
        var right = new StackPanel { Spacing = 10, Width = 330 };
        right.Children.Add(Ui.Card("НАБОР", _totals, "Все снимки набора: одно место на карте — один файл. Имя изображения кончается на столбец и строку: 2-3 — второй столбец, третья строка сверху."));
        right.Children.Add(Ui.Card("ОТВЕТЫ СЕТИ", _runs, "Чей счёт показан на карте и в ПРОСМОТРЕ и с какой уверенности ответ сети считается машиной. Счёт целых изображений делает движок командой net count; ответы записаны от уверенности 0,1, поэтому порог меняется здесь без нового счёта."));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(14, 12, 14, 12),
        };
        Grid.SetColumn(card, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(card);
        grid.Children.Add(right);

        Content = grid;

        // Build runs on each of these events and once right away, so the page is filled before any
        // event fires.
        Session.Refresh += Build;
        Session.CurrentChanged += Build;
        Core.Lang.Changed += Build;
        Build();
    }

    // Выбирает снимок и переходит в ПРОСМОТР.
    public void Open(string name)
    {
        // An unknown name does nothing. When Go is null the picture is still selected, but the
        // section does not switch.
        var picture = Session.Set.Find(name);
        if (picture == null) return;
        Session.Select(picture);
        Session.Go?.Invoke("view");
    }

    private void Build()
    {
        var set = Session.Set;
        _map.Children.Clear();
        _tiles.Clear();

        // The checks apply in order: a missing engine wins over an unread set, which wins over an
        // empty folder. Otherwise the text is empty.
        _empty.Text =
            !Core.Engine.Installed ? Core.Lang.T("Движок не найден. Откройте раздел НАСТРОЙКИ: там сказано, какого файла нет.") :
            !Session.Known ? Core.Lang.T("Набор читается…") :
            set.Pictures.Count == 0 ? Core.Lang.F("В папке {0} нет снимков. Папка со снимками выбирается в разделе НАСТРОЙКИ.", set.PicturesFolder) :
            "";
        _empty.IsVisible = _empty.Text.Length > 0;

        if (set.Pictures.Count > 0)
        {
            // Column and row are 1-based and counted separately, so the largest of each gives the
            // grid size. For example, maxima of 4 and 3 give 4 columns and 3 rows.
            _map.Columns = set.Pictures.Max(p => p.Column);
            _map.Rows = set.Pictures.Max(p => p.Row);

            // Every cell shares one aspect, taken from the first picture with known dimensions. It
            // falls back to square when none has them.
            var sample = set.Pictures.FirstOrDefault(p => p.Width > 0 && p.Height > 0);
            _map.Aspect = sample != null ? (double)sample.Width / sample.Height : 1;

            var run = Session.Run;
            foreach (var picture in set.Pictures)
            {
                var tile = Tile(picture, run);
                // Converts the 1-based position to MapPanel's 0-based cell: picture 2-3 goes to
                // column 1, row 2.
                MapPanel.SetCell(tile, picture.Column - 1, picture.Row - 1);
                _map.Children.Add(tile);
                // If two pictures share a name, both tiles stay on the map, but the dictionary
                // keeps only the later one.
                _tiles[picture.Name] = tile;
            }
        }

        BuildTotals(set);
        BuildRuns(set);
        Core.Lang.Walk(this);
    }

    // Уменьшенный снимок читается один раз на путь и хранится в словаре; если файла
    // нет или он битый, клетка остаётся без картинки.
    private Bitmap? Thumb(Core.Picture picture)
    {
        // An empty path means the picture has no thumbnail.
        if (picture.Thumb.Length == 0) return null;
        if (_thumbs.TryGetValue(picture.Thumb, out var got)) return got;
        // A failed load is not stored, so the next Build tries that file again.
        try { return _thumbs[picture.Thumb] = new Bitmap(picture.Thumb); } catch { return null; }
    }

    private Control Tile(Core.Picture picture, Core.CountRun? run)
    {
        var image = new Image
        {
            Source = Thumb(picture),
            Stretch = Stretch.UniformToFill,
        };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

        var caption = new TextBlock
        {
            Text = picture.Name,
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            Foreground = Brushes.White,
        };

        var lines = new StackPanel { Spacing = 0 };
        lines.Children.Add(caption);

        // The labelled counts appear only for pictures with at least one patch.
        if (picture.Patches > 0)
            foreach (var line in new[] { Core.Lang.F("участков {0}", picture.Patches), Core.Lang.F("машин {0}", picture.Cars) })
            {
                var text = new TextBlock { Text = line, FontSize = 10 };
                Ui.Ink(text, "Run");
                lines.Children.Add(text);
            }

        // The value is null when there is no run, or when the run has no number for this picture
        // at the current threshold. In that case no network line is added.
        var count = run?.Cars(picture.Name, Session.Settings.Least);
        if (count != null)
        {
            var net = new TextBlock { Text = Core.Lang.F("сеть: {0}", count), FontSize = 10 };
            Ui.Ink(net, "Quasar");
            lines.Children.Add(net);
        }

        var info = new Border
        {
            Child = lines,
            Background = new SolidColorBrush(Color.FromArgb(180, 12, 16, 22)),
            Padding = new Thickness(5, 2, 6, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(0, 0, 4, 0),
        };

        // Selection is compared by name, not by object.
        bool selected = Session.Current?.Name == picture.Name;

        // Рамка-обводка: фон прозрачный, выбранный снимок обведён мандариновым.
        var frame = new Border
        {
            Child = new Grid { Children = { image, info } },
            ClipToBounds = true,
            BorderThickness = new Thickness(selected ? 2 : 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
        };
        Ui.Paint(frame, Border.BorderBrushProperty, selected ? "Tangerine" : "SwitchBorder");
        // The hover colour applies only to unselected tiles. On exit the border goes back to the
        // colour that matches the selection at that moment.
        frame.PointerEntered += (_, _) => { if (Session.Current?.Name != picture.Name) Ui.Paint(frame, Border.BorderBrushProperty, "Quasar"); };
        frame.PointerExited += (_, _) => Ui.Paint(frame, Border.BorderBrushProperty, Session.Current?.Name == picture.Name ? "Tangerine" : "SwitchBorder");
        frame.PointerPressed += (_, e) =>
        {
            // Only the left button opens the picture; other buttons are ignored.
            if (e.GetCurrentPoint(frame).Properties.IsLeftButtonPressed) Open(picture.Name);
        };
        AutomationProperties.SetName(frame, picture.Name);

        // Площадь снимка на местности показывается только когда разрешение записано
        // (GroundPerPixel > 0).
        double area = (double)picture.Width * picture.Height / 1e6 * picture.GroundPerPixel * picture.GroundPerPixel;
        // The area is the pixel count times the ground size of a pixel squared: 10000 × 8000 px at
        // 0.1 m gives 80 × 0.01 = 0.8 km². That line is left out when GroundPerPixel is 0.
        ToolTip.SetTip(frame,
            Core.Lang.F("Изображение {0}", picture.Name) + "\n" +
            Core.Lang.F("{0} × {1} пикселей, {2} МБ", picture.Width, picture.Height, picture.Megabytes.ToString("0")) + "\n" +
            (picture.GroundPerPixel > 0 ? Core.Lang.F("в пикселе {0} м, площадь {1} км²", picture.GroundPerPixel.ToString("0.000"), area.ToString("0.0")) + "\n" : "") +
            (picture.Patches > 0
                ? Core.Lang.F("размечено участков {0}: машин {1}, грузовиков {2}, не разобрать {3}", picture.Patches, picture.Cars, picture.Trucks, picture.Doubtful)
                : Core.Lang.T("не размечено")) + "\n" +
            Core.Lang.T("Щелчок открывает изображение в ПРОСМОТРЕ."));

        return frame;
    }

    private void BuildTotals(Core.Collection set)
    {
        // Builds one totals row, with the caption on the left and the value right-aligned in the
        // Auto column.
        Control Row(string caption, string value)
        {
            var name = Ui.Text(caption, "caption");
            var num = new TextBlock { Text = value, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
            Grid.SetColumn(name, 0);
            Grid.SetColumn(num, 1);
            row.Children.Add(name);
            row.Children.Add(num);
            return row;
        }

        _totals.Children.Clear();
        // Until the set has been read, the panel holds only a note.
        if (!Session.Known)
        {
            _totals.Children.Add(Ui.Note("набор не прочитан"));
            return;
        }

        // Megapixels add up all pixel counts. Square adds each picture's ground area, so pictures
        // with no resolution add zero, and the area row appears only when the sum is positive.
        double megapixels = set.Pictures.Sum(p => (double)p.Width * p.Height) / 1e6;
        double square = set.Pictures.Sum(p => (double)p.Width * p.Height * p.GroundPerPixel * p.GroundPerPixel) / 1e6;

        _totals.Children.Add(Row("изображений", set.Pictures.Count.ToString()));
        _totals.Children.Add(Row("мегапикселей", megapixels.ToString("0")));
        if (square > 0) _totals.Children.Add(Row("площадь, км²", square.ToString("0")));
        _totals.Children.Add(Ui.Rule());
        // A picture counts as labelled when it has at least one patch.
        _totals.Children.Add(Row("размечено изображений", set.Pictures.Count(p => p.Patches > 0).ToString()));
        _totals.Children.Add(Row("размечено участков", set.Pictures.Sum(p => p.Patches).ToString()));
        _totals.Children.Add(Row("машин", set.Pictures.Sum(p => p.Cars).ToString()));
        _totals.Children.Add(Row("грузовиков и автобусов", set.Pictures.Sum(p => p.Trucks).ToString()));
        _totals.Children.Add(Row("не разобрать", set.Pictures.Sum(p => p.Doubtful).ToString()));
        _totals.Children.Add(Ui.Rule());
        _totals.Children.Add(Row("сетей", set.Nets.Count.ToString()));
        if (set.Nets.Count > 0)
            _totals.Children.Add(Ui.Note(string.Join(", ", set.Nets)));

        var open = Ui.Btn("ПАПКА СНИМКОВ", () => Core.Shell.Open(set.PicturesFolder), "small", "Открыть папку со снимками.", "folder-open");
        open.HorizontalAlignment = HorizontalAlignment.Left;
        _totals.Children.Add(open);
    }

    // Прогоны сети и порог уверенности: выбор сохраняется в настройках и
    // перестраивает карту.
    private void BuildRuns(Core.Collection set)
    {
        _runs.Children.Clear();
        // With no runs only the note is shown, and neither chooser is built.
        if (set.Runs.Count == 0)
        {
            _runs.Children.Add(Ui.Note("Целые изображения ещё не считались. Счёт делает движок: engine.cmd net count."));
            return;
        }

        // The Name of the session's run marks which chip starts selected.
        var shown = Session.Run;

        // Each chip's id is the run name. Its label is the upper-cased net name, or the run name
        // when Net is empty, and its tip gives the run's picture count.
        var chooser = new Ui.ChipGroup(
            set.Runs.Select(r => (r.Name, r.Net.Length > 0 ? r.Net.ToUpperInvariant() : r.Name, Core.Lang.F("Прогон {0}: изображений {1}", r.Name, r.Pictures.Count))),
            shown.Name, true);
        chooser.Changed += name =>
        {
            Session.Settings.Run = name;
            Session.Settings.Save();
            Session.Changed();
        };
        _runs.Children.Add(Ui.Text("Счёт сети:", "caption"));
        _runs.Children.Add(chooser.Panel);

        // The chip id is the threshold in whole percent and the label is the fraction: 25 becomes
        // "0.25". The handler parses the id back into Settings.Least.
        var least = new Ui.ChipGroup(Leasts.Select(l => (l.ToString(), (l / 100.0).ToString("0.00"), "Ответ сети с уверенностью не ниже этой считается машиной.")), Session.Settings.Least.ToString(), true);
        least.Changed += id =>
        {
            Session.Settings.Least = int.Parse(id);
            Session.Settings.Save();
            Session.Changed();
        };
        _runs.Children.Add(Ui.Text("Порог уверенности:", "caption"));
        _runs.Children.Add(least.Panel);

        // Takes the shown run's count for each picture at the current threshold and drops nulls.
        // For pictures counting 12, null and 5, two values remain and the note reports 17.
        var counted = shown.Pictures.Keys.Select(n => shown.Cars(n, Session.Settings.Least)).Where(n => n != null).ToList();
        _runs.Children.Add(Ui.Note(counted.Count == 0
            ? Core.Lang.F("Посчитано изображений: {0}. Для этого порога у прогона нет числа — выберите другой.", shown.Pictures.Count)
            : Core.Lang.F("Посчитано изображений: {0}, ответов при этом пороге: {1}", shown.Pictures.Count, counted.Sum(n => n!.Value))));
    }

    // Панель карты: клетки расставлены по сетке из имени файла, каждая ячейка — равная
    // доля области при сохранении пропорций снимка; карта центрируется в области.
    public sealed class MapPanel : Panel
    {
        /// <summary>
        /// Zero-based column and row of a child, set through SetCell and read in ArrangeOverride.
        /// </summary>
        public static readonly AttachedProperty<int> ColumnProperty =
            AvaloniaProperty.RegisterAttached<MapPanel, Control, int>("Column");

        public static readonly AttachedProperty<int> RowProperty =
            AvaloniaProperty.RegisterAttached<MapPanel, Control, int>("Row");

        /// <summary>
        /// Grid size and cell width-to-height ratio. Build sets these before adding children.
        /// </summary>
        public int Columns { get; set; } = 1;
        public int Rows { get; set; } = 1;
        public double Aspect { get; set; } = 1;

        /// <summary>
        /// Space in pixels between neighbouring cells. There is none at the outer edges.
        /// </summary>
        private const double Gap = 3;

        public static void SetCell(Control c, int column, int row)
        {
            c.SetValue(ColumnProperty, column);
            c.SetValue(RowProperty, row);
        }

        // Ячейка — пропорциональная доля области, не меньше 24 пикселей в высоту;
        // при неограниченной области — 96 пикселей в высоту.
        private Size Cell(Size room)
        {
            // When the space is unbounded or empty, every cell is 96 high and 96 × Aspect wide.
            if (double.IsInfinity(room.Width) || double.IsInfinity(room.Height) || room.Width <= 0 || room.Height <= 0)
                return new Size(96 * Aspect, 96);

            // Height is the smaller of the fit by rows and the fit by columns. For example, 1000 ×
            // 600 with 4 columns, 3 rows and Aspect 1.5 gives min(198, 165.2), floored to 165, and
            // a width of 247.
            double height = System.Math.Min((room.Height - Gap * (Rows - 1)) / Rows, (room.Width - Gap * (Columns - 1)) / Columns / Aspect);
            // The 24-pixel minimum can make the grid larger than the space it was given.
            height = System.Math.Max(24, System.Math.Floor(height));
            return new Size(System.Math.Floor(height * Aspect), height);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var cell = Cell(availableSize);
            foreach (var child in Children) child.Measure(cell);
            // Desired size is the cells plus the inner gaps. The example above gives 997 × 501.
            return new Size(cell.Width * Columns + Gap * (Columns - 1), cell.Height * Rows + Gap * (Rows - 1));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var cell = Cell(finalSize);

            double width = cell.Width * Columns + Gap * (Columns - 1);
            double height = cell.Height * Rows + Gap * (Rows - 1);
            // Centres the grid and floors the offsets to whole pixels. The example gives left 1
            // and top 49. The offsets are clamped at 0 when the grid overflows.
            double left = System.Math.Floor(System.Math.Max(0, (finalSize.Width - width) / 2));
            double top = System.Math.Floor(System.Math.Max(0, (finalSize.Height - height) / 2));

            foreach (var child in Children)
            {
                int column = child.GetValue(ColumnProperty);
                int row = child.GetValue(RowProperty);
                // Each child goes to the cell given by its attached column and row, one cell plus
                // one gap per step.
                child.Arrange(new Rect(
                    left + column * (cell.Width + Gap),
                    top + row * (cell.Height + Gap),
                    cell.Width, cell.Height));
            }

            // Reports the full final size, so the panel fills its area while the grid sits centred
            // inside it.
            return finalSize;
        }
    }
}
