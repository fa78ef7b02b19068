/*
 * A draggable toolbar that shows the elapsed recording time. Its buttons only raise PauseToggled
 * and StopRequested, so the owner must call SetPausedState with the resulting state and StopClock
 * when recording ends.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuayManHinh;

public partial class RecordingToolWindow : Window
{
    private readonly Stopwatch _clock = new();
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public RecordingToolWindow()
    {
        InitializeComponent();
        // The label is refreshed every half second from the stopwatch, so it trails real time by
        // at most that much and freezes while the stopwatch stands still.
        _clockTimer.Tick += (_, _) => ElapsedText.Text = _clock.Elapsed.ToString(@"hh\:mm\:ss");
    }

    public event EventHandler? PauseToggled;
    public event EventHandler? StopRequested;

    public void StartClock()
    {
        _clock.Reset();
        ElapsedText.Text = "00:00:00";
        SetPausedState(false);
        _clockTimer.Start();
        Show();
    }

    public void StopClock()
    {
        _clock.Stop();
        _clockTimer.Stop();
        Hide();
    }

    public void SetPausedState(bool isPaused)
    {
        PauseButton.Content = isPaused ? "Tiếp tục" : "Tạm dừng";
        // Stopping the stopwatch here is what keeps paused time out of the shown total.
        if (isPaused) _clock.Stop();
        else _clock.Start();
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e) => PauseToggled?.Invoke(this, EventArgs.Empty);

    private void StopButton_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke(this, EventArgs.Empty);

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
