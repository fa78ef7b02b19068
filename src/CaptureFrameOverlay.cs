/*
 * Keeps one borderless, topmost, transparent WPF window whose 3-unit border outlines a capture
 * region given in screen pixels. Show creates the window on first use, recolors the border for the
 * recording state and moves the window over the region. Hide keeps the window for reuse, while
 * Dispose closes it so the next Show builds a new one.
 */
using QuayManHinh.Models;
using System.Windows;
using System.Windows.Interop;

namespace QuayManHinh;

/// <summary>
/// A click-through frame drawn just outside the capture region, so it stays out of the video:
/// green while ready, red while recording.
/// </summary>
public sealed class CaptureFrameOverlay : IDisposable
{
    private const double FrameThickness = 3;
    private Window? _window;
    private System.Windows.Controls.Border? _frame;

    public void Show(CaptureRegion region, bool isRecording)
    {
        if (_window is null)
        {
            _frame = new System.Windows.Controls.Border { BorderThickness = new Thickness(FrameThickness) };
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                Content = _frame
            };
            // Creating the handle now gives the window a PresentationSource, which the device
            // transform below needs even before the window has ever been shown.
            new WindowInteropHelper(_window).EnsureHandle();
        }
        _frame!.BorderBrush = isRecording ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.LimeGreen;
        var fromDevice = PresentationSource.FromVisual(_window)!.CompositionTarget!.TransformFromDevice;
        // Pixels become device-independent units, then the rectangle grows by the border thickness
        // on each side so the border sits just outside the region: a 200x100 region at 100,100
        // with 100% scaling gives a window at 97,97 sized 206x106.
        var bounds = Rect.Transform(new Rect(region.X, region.Y, region.Width, region.Height), fromDevice);
        bounds.Inflate(FrameThickness, FrameThickness);
        _window.Left = bounds.Left;
        _window.Top = bounds.Top;
        _window.Width = bounds.Width;
        _window.Height = bounds.Height;
        _window.Show();
    }

    public void Hide() => _window?.Hide();

    public void Dispose()
    {
        _window?.Close();
        _window = null;
    }
}
