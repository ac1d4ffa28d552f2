/*
 * An attached property that passes a FrameworkElement's size to a PreviewViewModel. Setting Target
 * subscribes to SizeChanged and, if the element already has a layout size, sends it at once. After
 * that, every resize calls SetCanvasSize with the new size.
 */
using System.Windows;

namespace SmartSlopeGenerator.UI;

public static class SizeObserver
{
    public static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached(
        "Target", typeof(PreviewViewModel), typeof(SizeObserver),
        new PropertyMetadata(null, OnTargetChanged));

    public static PreviewViewModel GetTarget(DependencyObject obj) => (PreviewViewModel)obj.GetValue(TargetProperty);
    public static void SetTarget(DependencyObject obj, PreviewViewModel value) => obj.SetValue(TargetProperty, value);

    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        // Unsubscribing first means a reassigned Target never gets two handlers, and setting
        // Target to null leaves the element detached.
        element.SizeChanged -= OnSizeChanged;

        if (e.NewValue is PreviewViewModel vm)
        {
            element.SizeChanged += OnSizeChanged;
            // Before layout ActualWidth and ActualHeight are 0, so the first SizeChanged supplies
            // the size instead.
            if (element.ActualWidth > 0 && element.ActualHeight > 0)
            {
                vm.SetCanvasSize(element.ActualWidth, element.ActualHeight);
            }
        }
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        PreviewViewModel vm = GetTarget((FrameworkElement)sender);
        vm?.SetCanvasSize(e.NewSize.Width, e.NewSize.Height);
    }
}
