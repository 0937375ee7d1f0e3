/*
 * Draws one rectangular area of a picture at a single scale, centred in the control, and dims
 * everything outside an inner rectangle. It then draws three overlay layers in a fixed order:
 * patch outlines, answer circles with optional percentage labels, and marks. Scale, Origin,
 * ToScreen and ToPicture share one mapping, so drawing and pointer input agree. The Image, Area
 * and Inner setters request a redraw, but Overlay and ShowSure are plain fields and do not.
 * Pointer presses become picture coordinates and pass through Click, which drops points outside
 * the area; pointer moves and exits raise Hovered.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CalbeRel.Core;

namespace CalbeRel.Views;

/// <summary>
/// Shows an area of the picture scaled to fit and dims everything outside the inner rectangle.
/// On top it draws the patch outlines, the answers above the least certainty and the marks.
/// Clicks and hover positions are reported in picture coordinates.
/// </summary>
public sealed class CellCanvas : Control
{
    private Bitmap? _image;
    private PixelRect _area;
    private PixelRect _inner;

    public Overlay Overlay = new();

    public bool ShowSure = true;

    public CellCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    public Bitmap? Image { get => _image; set { _image = value; InvalidateVisual(); } }
    public PixelRect Area { get => _area; set { _area = value; InvalidateVisual(); } }

    /// <summary>The rectangle left undimmed inside the area.</summary>
    public PixelRect Inner { get => _inner; set { _inner = value; InvalidateVisual(); } }

    public event Action<double, double, bool>? Clicked;

    public event Action<Point?>? Hovered;

    /// <summary>
    /// The smaller of the two axis ratios keeps the aspect ratio. For an 200×100 area in 800×600
    /// bounds, the ratios are 4 and 6, so the scale is 4. It falls back to 1 while either width is
    /// zero.
    /// </summary>
    public double Scale
        => _area.Width > 0 && Bounds.Width > 0
           ? Math.Min(Bounds.Width / _area.Width, Bounds.Height / _area.Height)
           : 1;

    /// <summary>
    /// Centres the scaled area in the bounds. With the numbers above, the scaled area is 800×400,
    /// so the origin is (0, 100).
    /// </summary>
    private Point Origin => new(
        (Bounds.Width - _area.Width * Scale) / 2,
        (Bounds.Height - _area.Height * Scale) / 2);

    /// <summary>
    /// Picture point (Area.X+10, Area.Y+5) maps to (0+10·4, 100+5·4) = (40, 120) in the example.
    /// </summary>
    private Point ToScreen(double x, double y)
        => new(Origin.X + (x - _area.X) * Scale, Origin.Y + (y - _area.Y) * Scale);

    /// <summary>
    /// This is the exact inverse of ToScreen. Pointer handlers use it to report picture
    /// coordinates.
    /// </summary>
    private Point ToPicture(Point screen)
        => new(_area.X + (screen.X - Origin.X) / Scale, _area.Y + (screen.Y - Origin.Y) / Scale);

    /// <summary>
    /// Looks up a theme brush for the current theme variant and falls back to white when the key is
    /// missing or is not a brush.
    /// </summary>
    private IBrush Ink(string key)
        => Application.Current?.TryGetResource(key, ActualThemeVariant, out var value) == true
           && value is IBrush brush
            ? brush
            : Brushes.White;

    /// <summary>
    /// Uses the FontUi resource when it is a font family and the default family otherwise, always
    /// semi-bold.
    /// </summary>
    private Typeface Face
        => new(Application.Current?.TryGetResource("FontUi", ActualThemeVariant, out var fonts) == true
                   && fonts is FontFamily family ? family : FontFamily.Default,
               weight: FontWeight.SemiBold);

    public override void Render(DrawingContext context)
    {
        // A transparent fill over the whole control makes its empty margins hit-testable, so
        // pointer events still arrive there.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        // An empty area draws nothing beyond the transparent fill.
        if (_area.Width <= 0)
            return;

        var scale = Scale;
        var at = new Rect(ToScreen(_area.X, _area.Y), ToScreen(_area.Right, _area.Bottom));

        if (_image is not null)
            using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
                context.DrawImage(_image, new Rect(_image.Size), at);
        else
            context.FillRectangle(Ink("PanelBg"), at);

        // Everything outside the inner rectangle is dimmed.
        var inner = new Rect(ToScreen(_inner.X, _inner.Y), ToScreen(_inner.Right, _inner.Bottom));

        // The top and bottom strips span the full width. The side strips cover only the inner
        // rectangle's height, so the corners are not dimmed twice.
        var dim = new SolidColorBrush(Color.FromArgb(112, 12, 16, 22));
        context.FillRectangle(dim, new Rect(at.X, at.Y, at.Width, inner.Y - at.Y));
        context.FillRectangle(dim, new Rect(at.X, inner.Bottom, at.Width, at.Bottom - inner.Bottom));
        context.FillRectangle(dim, new Rect(at.X, inner.Y, inner.X - at.X, inner.Height));
        context.FillRectangle(dim, new Rect(inner.Right, inner.Y, at.Right - inner.Right, inner.Height));
        // A wide black pen under a thin themed pen keeps the outline visible on both light and
        // dark pixels.
        context.DrawRectangle(null, new Pen(Brushes.Black, 2.6), inner);
        context.DrawRectangle(null, new Pen(Ink("TextMuted"), 1), inner);

        // Clipping to the drawn area stops circles, labels and outlines from spilling into the
        // margins.
        using (context.PushClip(at))
        {
            // Patch outlines, over the dimmed ground and below the answers.
            if (Overlay.ShowMarks)
                foreach (var patch in Overlay.Patches)
                {
                    // Each patch is a square of side ViewerView.Side. A patch is skipped only when
                    // it does not overlap the area at all, and the area's right and bottom edges
                    // are exclusive.
                    if (patch.X >= _area.Right || patch.Y >= _area.Bottom || patch.X + ViewerView.Side <= _area.X || patch.Y + ViewerView.Side <= _area.Y)
                        continue;

                    var box = new Rect(ToScreen(patch.X, patch.Y), ToScreen(patch.X + ViewerView.Side, patch.Y + ViewerView.Side));

                    context.DrawRectangle(null, new Pen(Brushes.Black, 3.5), box);
                    context.DrawRectangle(null, new Pen(Ink("Run"), 2, new DashStyle(new double[] { 5, 3 }, 0)), box);
                }

            // Answers at or above the least certainty, as circles.
            if (Overlay.ShowAnswers)
            {
                var colour = Ink("Quasar");
                var ring = new Pen(colour, 1.6);
                var under = new Pen(Brushes.Black, 3.2);
                // The radius grows with zoom but stays readable. At scale 4 it would be 22 but is
                // clamped to 15; at scale 0.5 it is raised from 2.75 to 5.
                var radius = Math.Clamp(5.5 * scale, 5, 15);

                foreach (var answer in Overlay.Answers)
                {
                    if (answer.Sure < Overlay.Least)
                        continue;

                    if (answer.X < _area.X || answer.Y < _area.Y || answer.X >= _area.Right || answer.Y >= _area.Bottom)
                        continue;

                    // Adding 0.5 centres the circle on the answer's pixel rather than on its
                    // top-left corner.
                    var centre = ToScreen(answer.X + 0.5, answer.Y + 0.5);

                    context.DrawEllipse(null, under, centre, radius, radius);
                    context.DrawEllipse(null, ring, centre, radius, radius);

                    // The certainty beside the circle, in its own colour.
                    if (ShowSure && scale >= 1.6)
                        Word(context, ((int)Math.Round(answer.Sure * 100f)).ToString(CultureInfo.InvariantCulture),
                             centre + new Vector(radius + 2, -radius - 4), colour);
                }
            }

            // Marks last, over the circles.
            if (Overlay.ShowMarks)
                foreach (var patch in Overlay.Patches)
                    foreach (var mark in patch.Marks)
                    {
                        if (mark.X < _area.X || mark.Y < _area.Y || mark.X >= _area.Right || mark.Y >= _area.Bottom)
                            continue;

                        // Unlike answers, marks use their coordinates as given, with no half-pixel
                        // offset.
                        var centre = ToScreen(mark.X, mark.Y);

                        // Kind 'q' draws an amber ring on a black disc, 't' draws a filled square,
                        // and any other kind draws a filled circle.
                        switch (mark.Kind)
                        {
                            case 'q':
                                context.DrawEllipse(Brushes.Black, null, centre, 6.5, 6.5);
                                context.DrawEllipse(null, new Pen(Ink("AmberInk"), 2), centre, 4.5, 4.5);

                                break;

                            case 't':
                                context.DrawRectangle(Ink("Tangerine"), new Pen(Brushes.Black, 1.4), new Rect(centre.X - 4.5, centre.Y - 4.5, 9, 9));

                                break;

                            default:
                                context.DrawEllipse(Ink("Run"), new Pen(Brushes.Black, 1.4), centre, 4.5, 4.5);

                                break;
                        }
                    }
        }
    }

    private void Word(DrawingContext context, string text, Point at, IBrush ink)
    {
        // A translucent dark box padded around the text keeps the label legible over the picture.
        var word = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 10.5, ink);

        context.FillRectangle(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                              new Rect(at.X - 2, at.Y - 1, word.Width + 4, word.Height + 1));
        context.DrawText(word, at);
    }

    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Taking focus on any press lets the focusable control receive keys after a click.
        Focus();

        if (_area.Width <= 0)
            return;

        var point = e.GetCurrentPoint(this);

        // Presses with neither the left nor the right button are ignored. If both are down, the
        // click counts as right.
        if (!point.Properties.IsLeftButtonPressed && !point.Properties.IsRightButtonPressed)
            return;

        var picture = ToPicture(e.GetPosition(this));

        Click(picture.X, picture.Y, point.Properties.IsRightButtonPressed);
        e.Handled = true;
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // Hover positions are reported even in the margins outside the area, whereas Click filters
        // them out.
        if (_area.Width > 0)
            Hovered?.Invoke(ToPicture(e.GetPosition(this)));
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        Hovered?.Invoke(null);
    }

    /// <summary>Raises <see cref="Clicked"/> for a point inside the area; pointer presses come through here too.</summary>
    public void Click(double x, double y, bool right = false)
    {
        // The same half-open bounds test is used for answers, so a point exactly on the right or
        // bottom edge raises no event.
        if (x < _area.X || y < _area.Y || x >= _area.Right || y >= _area.Bottom)
            return;

        Clicked?.Invoke(x, y, right);
    }
}
