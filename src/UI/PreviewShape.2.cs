using System.Windows;
using System.Windows.Media;

namespace SmartSlopeGenerator.UI
{
    /// <summary>
    /// 预览形状抽象基类
    /// </summary>
    public abstract partial record PreviewShape;

    /// <summary>
    /// 预览线段
    /// </summary>
    public sealed record PreviewLine(
        double X1,
        double Y1,
        double X2,
        double Y2,
        Brush Stroke,
        double Thickness) : PreviewShape;

    /// <summary>
    /// 预览圆形
    /// </summary>
    public sealed record PreviewCircle(
        Point Center,
        double Radius,
        Brush Fill) : PreviewShape;

    /// <summary>
    /// 预览多边形
    /// </summary>
    public sealed record PreviewPolygon(
        PointCollection Points,
        Brush Fill,
        Brush Stroke,
        double Opacity) : PreviewShape;

    /// <summary>
    /// 预览折线
    /// </summary>
    public sealed record PreviewPolyline(
        PointCollection Points,
        Brush Stroke,
        double Thickness,
        DoubleCollection? Dash) : PreviewShape;
}
