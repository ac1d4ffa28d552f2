/*
 * Builds the slope icon once, in the static property initializer, and shares it as a frozen
 * DrawingImage. Children are drawn in the order they are added: a transparent 32x32 square, three
 * filled red triangles, two red vertical ticks, and last the yellow upper curve and green lower
 * curve, which lie over the red marks. Triangle and Curve each wrap a single path figure.
 */
using System.Windows;
using System.Windows.Media;

namespace SmartSlopeGenerator.UI;

/// <summary>
/// Slope mark image on a 32x32 canvas: red triangles and ticks between a yellow and a green curve.
/// </summary>
public static class SlopeIcon
{
    public static ImageSource Image { get; } = Build();

    private static ImageSource Build()
    {
        var cut = new SolidColorBrush(Color.FromRgb(0xE4, 0x3E, 0x34)); cut.Freeze();
        // The ticks share the red brush used to fill the triangles; round caps soften the ends of
        // the 2.2-wide lines.
        var wire = new Pen(cut, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; wire.Freeze();
        var yellow = new Pen(new SolidColorBrush(Color.FromRgb(0xF2, 0xB6, 0x2C)), 2.8)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; yellow.Freeze();
        var green = new Pen(new SolidColorBrush(Color.FromRgb(0x7E, 0xC4, 0x5E)), 2.8)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; green.Freeze();

        var drawing = new DrawingGroup();
        // The transparent square sets the drawing's bounds to 0..32 on both axes, so the image
        // keeps a full square frame instead of fitting tightly around the shapes.
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 32, 32))));
        // Each triangle has a base 3 units wide at the top and a point about 13.8 units lower;
        // this one spans x 3.88 to 6.88 at y 9.81 and ends at 5.38, 23.61.
        drawing.Children.Add(new GeometryDrawing(cut, null, Triangle(new Point(3.88, 9.81), new Point(6.88, 9.81), new Point(5.38, 23.61))));
        drawing.Children.Add(new GeometryDrawing(null, wire, new GeometryGroup
        {
            Children =
            {
                new LineGeometry(new Point(10.07, 8.88), new Point(10.07, 15.18)),
                new LineGeometry(new Point(20.05, 9.12), new Point(20.05, 15.42)),
            },
        }));
        drawing.Children.Add(new GeometryDrawing(cut, null, Triangle(new Point(13.38, 9), new Point(16.38, 9), new Point(14.88, 22.8))));
        drawing.Children.Add(new GeometryDrawing(cut, null, Triangle(new Point(24.32, 8.19), new Point(27.32, 8.19), new Point(25.82, 21.99))));
        drawing.Children.Add(new GeometryDrawing(null, yellow, Curve(
            new Point(3, 11), new Point(11, 6), new Point(18, 12), new Point(29, 7))));
        drawing.Children.Add(new GeometryDrawing(null, green, Curve(
            new Point(3, 26), new Point(11, 21), new Point(18, 27), new Point(29, 22))));
        var image = new DrawingImage(drawing);
        // Freezing also freezes the brushes and pens inside it, so the one shared image can be
        // used from any thread.
        image.Freeze();
        return image;
    }

    private static PathGeometry Triangle(Point a, Point b, Point c)
    {
        var figure = new PathFigure { StartPoint = a, IsClosed = true, IsFilled = true };
        // The segments are not stroked, and the GeometryDrawing passes no pen, so the triangles
        // show only their fill.
        figure.Segments.Add(new LineSegment(b, false));
        figure.Segments.Add(new LineSegment(c, false));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private static PathGeometry Curve(Point start, Point control1, Point control2, Point end)
    {
        var figure = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
        // Each curve is a single stroked cubic Bézier; the figure is unfilled, so only the line
        // shows.
        figure.Segments.Add(new BezierSegment(control1, control2, end, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }
}
