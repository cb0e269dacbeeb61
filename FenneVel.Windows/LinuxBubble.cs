using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace FenneVel.Windows;

/// <summary>
/// Speech-bubble frame: a white rounded box with a small tail at the bottom centre, pointing down
/// at the fish. The tail takes the room that the bottom padding has beyond the top padding.
/// </summary>
internal sealed class LinuxBubble : Decorator
{
    private static readonly IBrush Fill = Brushes.White;
    private static readonly IPen Outline = new Pen(new SolidColorBrush(Color.FromArgb(90, 80, 96, 152)), 1.5);

    static LinuxBubble() => AffectsRender<LinuxBubble>(PaddingProperty);

    public override void Render(DrawingContext context)
    {
        double inset = 1, tail = Math.Max(0, Padding.Bottom - Padding.Top);
        double left = inset, top = inset, right = Bounds.Width - inset, bottom = Bounds.Height - inset - tail;
        double radius = Math.Min(14, Math.Min(right - left, bottom - top) / 2);
        if (radius <= 0) return;
        double middle = Bounds.Width / 2, half = Math.Min(tail * 0.8, (right - left) / 2 - radius);
        var geometry = new StreamGeometry();
        using (var path = geometry.Open())
        {
            Size corner = new(radius, radius);
            path.BeginFigure(new Point(left + radius, top), true);
            path.LineTo(new Point(right - radius, top));
            path.ArcTo(new Point(right, top + radius), corner, 0, false, SweepDirection.Clockwise);
            path.LineTo(new Point(right, bottom - radius));
            path.ArcTo(new Point(right - radius, bottom), corner, 0, false, SweepDirection.Clockwise);
            if (tail > 0 && half > 0)
            {
                path.LineTo(new Point(middle + half, bottom));
                path.LineTo(new Point(middle, bottom + tail));
                path.LineTo(new Point(middle - half, bottom));
            }
            path.LineTo(new Point(left + radius, bottom));
            path.ArcTo(new Point(left, bottom - radius), corner, 0, false, SweepDirection.Clockwise);
            path.LineTo(new Point(left, top + radius));
            path.ArcTo(new Point(left + radius, top), corner, 0, false, SweepDirection.Clockwise);
            path.EndFigure(true);
        }
        context.DrawGeometry(Fill, Outline, geometry);
    }
}
