/*
 * Draws a whole picture scaled to fit the control and centred, adds overlay marks and a frame
 * around the View rectangle, and turns left clicks into full-resolution picture coordinates.
 * FullWidth and FullHeight give the picture's full pixel size. Overlay positions and View are in
 * those coordinates and are mapped through Scale and Origin. Setting Image or View redraws the
 * control; changing FullWidth, FullHeight or Overlay does not redraw it by itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace CalbeRel.Views;

public sealed class OverviewCanvas : Control
{
    private Bitmap? _image;
    public int FullWidth;
    public int FullHeight;
    private PixelRect _view;
    public Overlay Overlay = new Overlay();

    public OverviewCanvas()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    public Bitmap? Image
    {
        get => _image;
        set
        {
            _image = value;
            InvalidateVisual();
        }
    }

    public PixelRect View
    {
        get => _view;
        set
        {
            _view = value;
            InvalidateVisual();
        }
    }

    public event Action<double, double>? Picked;

    /// <summary>
    /// Fits the whole picture: bounds of 400x300 and an 8000x4000 picture give min(0.05, 0.075) =
    /// 0.05, so the picture is drawn 400x200.
    /// </summary>
    private double Scale =>
        FullWidth > 0 && Bounds.Width > 0
            ? Math.Min(Bounds.Width / FullWidth, Bounds.Height / FullHeight)
            : 1;

    /// <summary>
    /// Centres the drawing: in that example the origin is (0, 50), which leaves 50 px bands above
    /// and below.
    /// </summary>
    private Point Origin =>
        new Point((Bounds.Width - FullWidth * Scale) / 2, (Bounds.Height - FullHeight * Scale) / 2);

    /// <summary>
    /// Looks up a theme brush for the current theme variant, falling back to white when the key is
    /// missing or is not a brush.
    /// </summary>
    private IBrush Ink(string key)
    {
        var app = Application.Current;
        if (app != null && app.TryGetResource(key, ActualThemeVariant, out var value) && value is IBrush brush)
            return brush;
        return Brushes.White;
    }

    public override void Render(DrawingContext context)
    {
        // The transparent fill makes the whole control hit-testable, so clicks in the empty bands
        // still arrive and are then rejected by Pick.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (FullWidth <= 0) return;

        var scale = Scale;
        var origin = Origin;
        var picture = new Rect(origin.X, origin.Y, FullWidth * scale, FullHeight * scale);

        if (_image != null)
        {
            using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
            {
                context.DrawImage(_image, new Rect(_image.Size), picture);
            }
        }
        else
        {
            context.FillRectangle(Ink("PanelBg"), picture);
        }

        if (Overlay.ShowAnswers)
        {
            var dot = Ink("Quasar");
            foreach (var answer in Overlay.Answers)
            {
                // Answers below Least are hidden; each one shown is a 2x2 px dot centred on its
                // scaled position.
                if (answer.Sure >= Overlay.Least)
                    context.FillRectangle(dot,
                        new Rect(origin.X + answer.X * scale - 1, origin.Y + answer.Y * scale - 1, 2, 2));
            }
        }

        if (Overlay.ShowMarks)
        {
            var pen = new Pen(Ink("Run"), 1);
            foreach (var patch in Overlay.Patches)
            {
                // A patch's X and Y are its top-left corner and it spans ViewerView.Side pixels,
                // so the box is centred on its middle and kept at least 5 px wide when scaled
                // down.
                var side = Math.Max(5, ViewerView.Side * scale);
                var center = new Point(origin.X + (patch.X + ViewerView.Side / 2) * scale, origin.Y + (patch.Y + ViewerView.Side / 2) * scale);
                var box = new Rect(center.X - side / 2, center.Y - side / 2, side, side);
                // A wider black outline under the coloured one keeps the mark visible on any
                // background.
                context.DrawRectangle(null, new Pen(Brushes.Black, 2.4), box);
                context.DrawRectangle(null, pen, box);
            }
        }

        if (_view.Width > 0)
        {
            var view = new Rect(origin.X + _view.X * scale, origin.Y + _view.Y * scale,
                _view.Width * scale, _view.Height * scale);
            var ink = Ink("Tangerine");
            var dash = new Pen(ink, 1) { DashStyle = new DashStyle(new double[] { 2, 3 }, 0) };
            // Dashed lines run from the picture's edges to 4 px short of the frame, clamped to the
            // picture, so they mark the view's centre even when the frame is tiny.
            context.DrawLine(dash, new Point(picture.X, view.Center.Y),
                new Point(Math.Max(picture.X, view.X - 4), view.Center.Y));
            context.DrawLine(dash, new Point(Math.Min(picture.Right, view.Right + 4), view.Center.Y),
                new Point(picture.Right, view.Center.Y));
            context.DrawLine(dash, new Point(view.Center.X, picture.Y),
                new Point(view.Center.X, Math.Max(picture.Y, view.Y - 4)));
            context.DrawLine(dash, new Point(view.Center.X, Math.Min(picture.Bottom, view.Bottom + 4)),
                new Point(view.Center.X, picture.Bottom));
            // Tiny views are padded to about 7 px: a 3 px wide view is inflated by 2 on each side.
            var frame = view.Inflate(Math.Max(0, (7 - view.Width) / 2));
            context.DrawRectangle(null, new Pen(Brushes.Black, 3.4), frame);
            context.DrawRectangle(null, new Pen(ink, 1.8), frame);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (FullWidth <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var point = e.GetPosition(this);
        // Undoes the Origin and Scale mapping to get full-resolution coordinates.
        Pick((point.X - Origin.X) / Scale, (point.Y - Origin.Y) / Scale);
        e.Handled = true;
    }

    public void Pick(double x, double y)
    {
        // Points outside the picture, such as clicks in the centring bands, are ignored.
        if (x < 0 || y < 0 || x >= FullWidth || y >= FullHeight) return;
        Picked?.Invoke(x, y);
    }
}
