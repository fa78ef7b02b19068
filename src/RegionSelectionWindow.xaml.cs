/*
 * Lets the user drag a rectangle across a window spanning all monitors and returns it in screen
 * pixels as SelectedRegion. Releasing the mouse after a real drag closes the dialog with true, and
 * Escape closes it with false.
 */
using QuayManHinh.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuayManHinh;

public partial class RegionSelectionWindow : Window
{
    private System.Windows.Point? _dragStart;

    public RegionSelectionWindow()
    {
        InitializeComponent();
        // Covering the virtual screen, whose left and top are negative when a monitor sits left of
        // or above the primary one, lets the drag start on any monitor.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    public CaptureRegion? SelectedRegion { get; private set; }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        // Capturing the mouse keeps move and release events coming even if the pointer leaves the
        // window.
        CaptureMouse();
        DrawSelection(new Rect(_dragStart.Value, _dragStart.Value));
    }

    private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_dragStart is { } start)
            DrawSelection(new Rect(start, e.GetPosition(this)));
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not { } start) return;
        _dragStart = null;
        ReleaseMouseCapture();
        // A Rect built from two points is normalized, so dragging up or to the left still gives a
        // positive size.
        var selection = new Rect(start, e.GetPosition(this));
        SelectionRect.Visibility = Visibility.Collapsed;
        if (selection.Width < 1 || selection.Height < 1) return; // a click with no drag selects nothing
        var toDevice = PresentationSource.FromVisual(this)!.CompositionTarget!.TransformToDevice;
        // The selection is relative to the window; adding Left and Top makes it screen-relative in
        // device-independent units before scaling, so at 150% on a window at 0,0 a point at 100,50
        // becomes pixel 150,75.
        selection.Offset(Left, Top);
        var pixels = Rect.Transform(selection, toDevice);
        SelectedRegion = new CaptureRegion((int)Math.Round(pixels.X), (int)Math.Round(pixels.Y),
            (int)Math.Round(pixels.Width), (int)Math.Round(pixels.Height));
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            DialogResult = false;
    }

    private void DrawSelection(Rect selection)
    {
        Canvas.SetLeft(SelectionRect, selection.X);
        Canvas.SetTop(SelectionRect, selection.Y);
        SelectionRect.Width = selection.Width;
        SelectionRect.Height = selection.Height;
        SelectionRect.Visibility = Visibility.Visible;
    }
}
