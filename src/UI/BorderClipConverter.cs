/*
 * Turns four bound values into a frozen rounded-rectangle geometry that covers the area inside a
 * border, for use as a clip. The geometry starts at the inner area's own origin (0,0) and is not
 * shifted by the border. If an input is missing or has the wrong type, or the border leaves no
 * inner area, the result is an empty geometry. Each corner radius is reduced by the thicker of its
 * two adjoining border sides and is then limited to half the smaller inner dimension.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SmartSlopeGenerator.UI;

/// <summary>Builds a rounded clip geometry for the area inside a border. Inputs: width, height, CornerRadius, Thickness.</summary>
public sealed class BorderClipConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 4 || values[0] is not double width || values[1] is not double height
            || values[2] is not CornerRadius radius || values[3] is not Thickness border)
        {
            return Geometry.Empty;
        }

        double innerWidth = width - border.Left - border.Right;
        double innerHeight = height - border.Top - border.Bottom;
        if (innerWidth <= 0 || innerHeight <= 0)
        {
            return Geometry.Empty;
        }

        double maxRadius = Math.Min(innerWidth, innerHeight) / 2.0;
        // Example: width 100, height 40 and a border of 2 on every side give an inner area of
        // 96x36 and maxRadius 18. A TopLeft radius of 10 becomes 8, a radius of 30 becomes 28 and
        // is clamped to 18, and a radius of 1 becomes -1 and is clamped to 0.
        double topLeft = Clamp(radius.TopLeft - Math.Max(border.Left, border.Top), maxRadius);
        double topRight = Clamp(radius.TopRight - Math.Max(border.Top, border.Right), maxRadius);
        double bottomRight = Clamp(radius.BottomRight - Math.Max(border.Right, border.Bottom), maxRadius);
        double bottomLeft = Clamp(radius.BottomLeft - Math.Max(border.Bottom, border.Left), maxRadius);

        StreamGeometry geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            // The outline runs clockwise from the end of the top-left arc. A corner whose radius
            // is 0 gets a zero-size arc and so a square corner.
            context.BeginFigure(new Point(topLeft, 0), isFilled: true, isClosed: true);
            context.LineTo(new Point(innerWidth - topRight, 0), false, false);
            context.ArcTo(new Point(innerWidth, topRight), new Size(topRight, topRight), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(innerWidth, innerHeight - bottomRight), false, false);
            context.ArcTo(new Point(innerWidth - bottomRight, innerHeight), new Size(bottomRight, bottomRight), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(bottomLeft, innerHeight), false, false);
            context.ArcTo(new Point(0, innerHeight - bottomLeft), new Size(bottomLeft, bottomLeft), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(0, topLeft), false, false);
            context.ArcTo(new Point(topLeft, 0), new Size(topLeft, topLeft), 0, false, SweepDirection.Clockwise, false, false);
        }

        // The geometry is frozen so it cannot change and can be shared, including across threads.
        geometry.Freeze();
        return geometry;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        // Only target-to-source conversion is refused; the clip is computed one way, from the
        // bound values.
        throw new NotSupportedException("BorderClipConverter is one-way.");
    }

    private static double Clamp(double value, double max) => Math.Max(0, Math.Min(value, max));
}
