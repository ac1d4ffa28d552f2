/*
 * A modal dialog bound to the given slope view model that reports which of three buttons closed
 * it. Each button handler sets the two request flags, then DialogResult, then closes, so after
 * ShowDialog returns the caller can read the flags to tell a draw from a delete. Cancel clears
 * both flags and returns false. Pressing the left button on the title bar drags the window.
 */
using System.Windows;
using System.Windows.Input;
using SmartSlopeGenerator.UI;

namespace Draw_Slopes;

public partial class SlopeWindow : Window
{
    public bool IsDeleteRequest { get; private set; }

    public bool IsDrawRequest { get; private set; }

    public SlopeWindow(SlopeViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void BtnDraw_Click(object sender, RoutedEventArgs e)
    {
        IsDeleteRequest = false;
        IsDrawRequest = true;
        // The flags are assigned before DialogResult so they already hold the choice when
        // ShowDialog returns to the caller.
        DialogResult = true;
        Close();
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        IsDeleteRequest = true;
        IsDrawRequest = false;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        IsDeleteRequest = false;
        IsDrawRequest = false;
        DialogResult = false;
        Close();
    }
}
