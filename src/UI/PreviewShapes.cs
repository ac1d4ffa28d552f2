using System.Windows;
using System.Windows.Media;

namespace SmartSlopeGenerator.UI
{
    /// <summary>
    /// Base of the vector shapes drawn by the preview.
    /// </summary>
    public abstract partial record PreviewShape;

    /// <summary>
    /// A straight preview line.
    /// </summary>
    public sealed record PreviewLine(
        double X1,
        double Y1,
        double X2,
        double Y2,
        Brush Stroke,
        double Thickness) : PreviewShape;

    /// <summary>
    /// A filled preview circle.
    /// </summary>
    public sealed record PreviewCircle(
        Point Center,
        double Radius,
        Brush Fill) : PreviewShape;

    /// <summary>
    /// A filled preview polygon.
    /// </summary>
    public sealed record PreviewPolygon(
        PointCollection Points,
        Brush Fill,
        Brush Stroke,
        double Opacity) : PreviewShape;

    /// <summary>
    /// A preview polyline, dashed when Dash is set.
    /// </summary>
    public sealed record PreviewPolyline(
        PointCollection Points,
        Brush Stroke,
        double Thickness,
        DoubleCollection? Dash) : PreviewShape;
}
