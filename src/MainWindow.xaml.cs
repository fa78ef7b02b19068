/*
 * Main window of a screen recorder: it lists apps that are playing sound, lets the user mute them,
 * picks full-screen or region capture, and starts and stops a RecordingService while a floating
 * tool window and an optional frame overlay stay visible. Start mutes the flagged sessions and
 * hides this window. Stop shows the window again and unmutes only the sessions that Start muted. A
 * separate update panel saves a manifest URL, checks it, downloads an installer with progress,
 * launches it elevated and then shuts the app down. A global Ctrl+Alt+Shift+Q hotkey, hooked on
 * the window handle, stops an active recording or otherwise exits.
 */
using QuayManHinh.Models;
using QuayManHinh.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace QuayManHinh;

public partial class MainWindow : Window
{
    private readonly AudioSessionService _audioSessions = new();
    private readonly RecordingService _recorder;
    private readonly UpdateService _updates;
    private readonly CaptureFrameOverlay _captureFrame = new();
    /// <summary>
    /// Ticks every half second while recording so the elapsed time in the status text is never more
    /// than about half a second behind.
    /// </summary>
    private readonly DispatcherTimer _durationTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly ObservableCollection<AudioSessionItem> _sessionItems = [];
    /// <summary>
    /// Process ids that StartButton_Click muted, so RestoreMutedSessions unmutes those and leaves
    /// alone any app the user muted some other way.
    /// </summary>
    private readonly HashSet<int> _mutedByThisSession = [];
    /// <summary>
    /// Created on the first recording and reused afterwards, which is why StartButton_Click
    /// detaches its handlers before attaching them again.
    /// </summary>
    private RecordingToolWindow? _recordingTools;
    private DateTime _recordingStartedAt;
    private HwndSource? _mainHook;
    /// <summary>
    /// Same id is passed to RegisterHotKey and UnregisterHotKey and compared against wParam in
    /// MainWindowMessageHook, so all three must stay in step.
    /// </summary>
    private const int EmergencyHotkeyId = 0x5A31;
    /// <summary>
    /// Set only by a successful check that found an update; cleared whenever the update path is
    /// edited or saved, so an install never uses a URL from an older source.
    /// </summary>
    private string? _latestDownloadUrl;
    private bool _isUpdating;
    /// <summary>
    /// True while StopAsync is running; the hotkey and update handlers treat this the same as an
    /// active recording.
    /// </summary>
    private bool _isFinishingRecording;
    /// <summary>
    /// Once set, the finally block in OpenUpdateButton_Click leaves the controls disabled because
    /// the app is closing.
    /// </summary>
    private bool _shuttingDownForUpdate;
    /// <summary>
    /// Null means full-screen capture; otherwise the region picked in RegionSelectionWindow, which
    /// is passed to StartAsync and drawn by the overlay.
    /// </summary>
    private CaptureRegion? _captureRegion;

    public MainWindow()
    {
        InitializeComponent();
        _recorder = new RecordingService(AppContext.BaseDirectory);
        // The two nulls are passed as they stand; the manifest URL shown below comes from whatever
        // UpdateService already holds.
        _updates = new UpdateService(AppContext.BaseDirectory, null, null);
        SessionsList.ItemsSource = _sessionItems;
        OutputFolderText.Text = _recorder.OutputFolder;
        CurrentVersionText.Text = " · Bản " + _updates.CurrentVersion;
        UpdatePathTextBox.Text = _updates.ManifestUrl;
        UpdateStatusText.Text = string.IsNullOrWhiteSpace(_updates.ManifestUrl)
            ? "Chưa cấu hình đường cập nhật"
            : "Đã có đường cập nhật, bấm Kiểm tra cập nhật";
        _durationTimer.Tick += (_, _) => UpdateRecordingDuration();
        // Hotkey registration waits for SourceInitialized because the HwndSource and its handle do
        // not exist until then.
        SourceInitialized += MainWindow_SourceInitialized;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshSessions();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshSessions();
    }

    private void RefreshSessions()
    {
        try
        {
            // The list is cleared first, so if enumeration throws partway through, only the items
            // added before the failure remain and the catch block sizes the empty panel from them.
            _sessionItems.Clear();
            foreach (var item in _audioSessions.GetActiveSessions())
                _sessionItems.Add(item);
            SessionEmptyPanel.Visibility = _sessionItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = _sessionItems.Count == 0
                ? "Không tìm thấy ứng dụng đang phát âm thanh"
                : $"Đã tìm thấy {_sessionItems.Count} ứng dụng đang phát âm thanh";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Không đọc được danh sách âm thanh: " + ex.Message;
            SessionEmptyPanel.Visibility = _sessionItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void CaptureModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skips selection changes raised before the window has loaded, so that building the window
        // does not open the region selector.
        if (!IsLoaded || CaptureModeCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
            return;
        // Any item whose Tag is not "region" counts as full screen and discards the stored region
        // and its overlay.
        if (item.Tag?.ToString() != "region")
        {
            _captureFrame.Hide();
            ReselectRegionButton.Visibility = Visibility.Collapsed;
            _captureRegion = null;
            RecordingPreviewText.Text = "Sẵn sàng — Toàn bộ màn hình";
            return;
        }
        ChooseCaptureRegion();
    }

    private void ReselectRegionButton_Click(object sender, RoutedEventArgs e)
    {
        ChooseCaptureRegion();
    }

    private void ChooseCaptureRegion()
    {
        // Hides the current frame so that it does not show up inside the selector.
        _captureFrame.Hide();
        var selector = new RegionSelectionWindow();
        var result = selector.ShowDialog() == true ? selector.SelectedRegion : null;
        if (result is null)
        {
            // Falls back to the first mode. That change raises SelectionChanged again, and if item
            // 0 is not tagged "region" the handler clears _captureRegion and resets the preview
            // text.
            CaptureModeCombo.SelectedIndex = 0;
            StatusText.Text = "Chưa chọn khu vực; đang dùng toàn bộ màn hình";
            return;
        }
        _captureRegion = result;
        ReselectRegionButton.Visibility = Visibility.Visible;
        ShowCaptureFrame(false);
        RecordingPreviewText.Text = $"Sẵn sàng — Khu vực {_captureRegion.Width} × {_captureRegion.Height}";
        StatusText.Text = $"Đã chọn {_captureRegion.Width} × {_captureRegion.Height}. Đặt cửa sổ trình chiếu trong khung xanh.";
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        try
        {
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = false;
            SetCaptureOptionsEnabled(false);
            StatusText.Text = "Đang áp dụng các lựa chọn mute...";
            // Mutes are applied and recorded before recording starts, so the audio heard in the
            // capture already reflects them; a failure here jumps to the catch, which unmutes
            // whatever was recorded so far.
            _mutedByThisSession.Clear();
            foreach (var session in _sessionItems.Where(x => x.IsMuted))
            {
                _audioSessions.SetMute(session.ProcessId, true);
                _mutedByThisSession.Add(session.ProcessId);
            }
            await _recorder.StartAsync(SystemAudioCheck.IsChecked == true, MicrophoneCheck.IsChecked == true, _captureRegion);
            _recordingStartedAt = DateTime.Now;
            _durationTimer.Start();
            _recordingTools ??= new RecordingToolWindow();
            // Unsubscribing first makes sure a reused tool window never holds two copies of a
            // handler, which would make one click stop or pause twice.
            _recordingTools.StopRequested -= RecordingTools_StopRequested;
            _recordingTools.PauseToggled -= RecordingTools_PauseToggled;
            _recordingTools.StopRequested += RecordingTools_StopRequested;
            _recordingTools.PauseToggled += RecordingTools_PauseToggled;
            _recordingTools.StartClock();
            // The main window is hidden only after StartAsync succeeds; from then on the tool
            // window and the hotkey are the ways to stop.
            Hide();
            ShowCaptureFrame(true);
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            StatusText.Text = _captureRegion is null ? "Đang quay toàn bộ màn hình..." : "Đang quay khu vực đã chọn...";
            RecordingDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            RecordingPreviewText.Text = _captureRegion is null ? "ĐANG QUAY — Toàn bộ màn hình" : $"ĐANG QUAY — Khu vực {_captureRegion.Width} × {_captureRegion.Height}";
        }
        catch (Exception ex)
        {
            // Undoes every step the try block may have reached, in any order, because each of
            // these calls works whether or not its step ran.
            _captureFrame.Hide();
            SetCaptureOptionsEnabled(true);
            RestoreMutedSessions();
            _durationTimer.Stop();
            StopRecordingTools();
            Show();
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            StatusText.Text = "Không thể bắt đầu: " + ex.Message;
            System.Windows.MessageBox.Show(this, ex.Message, "ST Studio Quay Màn Hình", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before the await so that a hotkey press or an update click during the slow
        // finalisation sees the recorder as busy.
        _isFinishingRecording = true;
        try
        {
            StopButton.IsEnabled = false;
            _captureFrame.Hide();
            StatusText.Text = "Đang hoàn tất video và ghép âm thanh...";
            var path = await _recorder.StopAsync();
            _durationTimer.Stop();
            StopRecordingTools();
            Show();
            Activate();
            RestoreMutedSessions();
            StartButton.IsEnabled = true;
            // An empty path from StopAsync is reported as a plain stop with no saved file.
            StatusText.Text = string.IsNullOrWhiteSpace(path) ? "Đã dừng" : "Đã lưu: " + Path.GetFileName(path);
            RecordingDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
            RecordingPreviewText.Text = "Sẵn sàng — " + (_captureRegion is null ? "Toàn bộ màn hình" : $"Khu vực {_captureRegion.Width} × {_captureRegion.Height}");
        }
        catch (Exception ex)
        {
            StopRecordingTools();
            Show();
            Activate();
            RestoreMutedSessions();
            StartButton.IsEnabled = true;
            StatusText.Text = "Lỗi khi dừng: " + ex.Message;
            RecordingDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
            System.Windows.MessageBox.Show(this, ex.Message, "ST Studio Quay Màn Hình", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isFinishingRecording = false;
            // Capture options are unlocked only if the recorder reports that it has really
            // stopped; if StopAsync threw while still recording, they stay locked.
            SetCaptureOptionsEnabled(!_recorder.IsRecording);
        }
    }

    private void SetCaptureOptionsEnabled(bool enabled)
    {
        CaptureModeCombo.IsEnabled = enabled;
        ReselectRegionButton.IsEnabled = enabled;
        SystemAudioCheck.IsEnabled = enabled;
        MicrophoneCheck.IsEnabled = enabled;
    }

    private void UpdateRecordingDuration()
    {
        var elapsed = DateTime.Now - _recordingStartedAt;
        // The hh format shows only the hours component, so days are dropped; for example 1 hour 2
        // minutes 5 seconds becomes "01:02:05".
        var duration = elapsed.ToString(@"hh\:mm\:ss");
        StatusText.Text = _captureRegion is null ? "Đang quay toàn bộ màn hình · " + duration : "Đang quay khu vực đã chọn · " + duration;
    }

    private void RecordingTools_StopRequested(object? sender, EventArgs e)
    {
        // Queued on the dispatcher rather than called directly, so the stop runs on the UI thread
        // after the tool window's event has returned.
        Dispatcher.InvokeAsync(() => StopButton_Click(StopButton, new RoutedEventArgs()));
    }

    private async void RecordingTools_PauseToggled(object? sender, EventArgs e)
    {
        try
        {
            // The recorder returns the new state, so both the tool window and the status text
            // follow it and never flip a local flag.
            var isPaused = await _recorder.TogglePauseAsync();
            _recordingTools?.SetPausedState(isPaused);
            StatusText.Text = isPaused ? "Đã tạm dừng quay" : "Đang quay tiếp...";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Không tạm dừng được: " + ex.Message;
        }
    }

    private void StopRecordingTools()
    {
        _durationTimer.Stop();
        _recordingTools?.StopClock();
    }

    private void ShowCaptureFrame(bool isRecording)
    {
        // Nothing is drawn in full-screen mode. An overlay failure only warns the user and
        // recording carries on.
        if (_captureRegion is null) return;
        try
        {
            _captureFrame.Show(_captureRegion, isRecording);
        }
        catch (Exception ex)
        {
            _captureFrame.Hide();
            System.Windows.MessageBox.Show(this, "Không hiển thị được khung vùng quay: " + ex.Message, "ST Studio Quay Màn Hình", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Mutes right away when the row is checked. These ids are not added to _mutedByThisSession
    /// until Start runs, so they are restored after a recording and not before.
    /// </summary>
    private void SessionMute_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AudioSessionItem item })
        {
            try
            {
                _audioSessions.SetMute(item.ProcessId, true);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Không mute được " + item.DisplayName + ": " + ex.Message;
            }
        }
    }

    private void SessionMute_Unchecked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AudioSessionItem item })
        {
            try
            {
                _audioSessions.SetMute(item.ProcessId, false);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Không bật lại được " + item.DisplayName + ": " + ex.Message;
            }
        }
    }

    private void RestoreMutedSessions()
    {
        // Each id is unmuted on its own try, so one process that has already exited does not stop
        // the others from being restored.
        foreach (var processId in _mutedByThisSession)
        {
            try { _audioSessions.SetMute(processId, false); }
            catch { /* App may already be closed */ }
        }
        _mutedByThisSession.Clear();
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first means Explorer opens an existing folder even before the first
        // recording; the quotes keep paths with spaces together as one argument.
        Directory.CreateDirectory(_recorder.OutputFolder);
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + _recorder.OutputFolder + "\"", UseShellExecute = true });
    }

    private void UpdatePathTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _latestDownloadUrl = null;
        // The null check is there because TextChanged can fire while the XAML is loading, before
        // OpenUpdateButton has been assigned.
        if (OpenUpdateButton is not null) OpenUpdateButton.IsEnabled = false;
    }

    private bool TrySaveUpdatePath()
    {
        _latestDownloadUrl = null;
        OpenUpdateButton.IsEnabled = false;
        try
        {
            _updates.SaveManifestUrl(UpdatePathTextBox.Text);
            // Writes back the value the service kept, so the box shows any trimming or normalising
            // that SaveManifestUrl did.
            UpdatePathTextBox.Text = _updates.ManifestUrl;
            UpdateStatusText.Text = string.IsNullOrWhiteSpace(_updates.ManifestUrl)
                ? "Chưa cấu hình nguồn cập nhật"
                : "Đã dùng nguồn cập nhật cho phiên này";
            return true;
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = "Không lưu được nguồn cập nhật: " + ex.Message;
            return false;
        }
    }

    private void SaveUpdatePathButton_Click(object sender, RoutedEventArgs e)
    {
        TrySaveUpdatePath();
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // A path that fails to save aborts the check, so CheckAsync never runs against a source
        // the service did not accept.
        if (_isUpdating || !TrySaveUpdatePath()) return;
        CheckUpdateButton.IsEnabled = false;
        SaveUpdatePathButton.IsEnabled = false;
        UpdatePathTextBox.IsEnabled = false;
        UpdateStatusText.Text = "Đang kiểm tra nguồn phát hành...";
        try
        {
            var result = await _updates.CheckAsync();
            // The download URL is kept only when an update is available; the install button is
            // enabled from that same value.
            _latestDownloadUrl = result.IsUpdateAvailable ? result.DownloadUrl : null;
            UpdateStatusText.Text = result.Message;
            OpenUpdateButton.IsEnabled = !string.IsNullOrWhiteSpace(_latestDownloadUrl);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            SaveUpdatePathButton.IsEnabled = true;
            UpdatePathTextBox.IsEnabled = true;
        }
    }

    private async void OpenUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating || string.IsNullOrWhiteSpace(_latestDownloadUrl)) return;
        // Installing closes the app, so it is refused while a video is still being written.
        if (_recorder.IsRecording || _isFinishingRecording)
        {
            UpdateStatusText.Text = "Vui lòng dừng và lưu video trước khi cài cập nhật.";
            return;
        }
        _isUpdating = true;
        StartButton.IsEnabled = false;
        CheckUpdateButton.IsEnabled = false;
        SaveUpdatePathButton.IsEnabled = false;
        UpdatePathTextBox.IsEnabled = false;
        OpenUpdateButton.IsEnabled = false;
        SetCaptureOptionsEnabled(false);
        try
        {
            UpdateStatusText.Text = "Đang tải bộ cài...";
            // Progress is created on the UI thread, so its callback can set the text directly.
            // With an unknown total it shows whole megabytes: 5,242,880 bytes divided by 1048576
            // shows 5 MB.
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                UpdateStatusText.Text = p.Verified
                    ? "Đã xác minh bộ cài."
                    : p.Percent is { } percent
                        ? $"Đang tải bộ cài... {percent}%"
                        : $"Đang tải bộ cài... {p.ReceivedBytes / 1048576} MB";
            });
            var installerPath = await _updates.DownloadInstallerAsync(_latestDownloadUrl, progress: progress);
            UpdateStatusText.Text = "Đang mở bộ cài cập nhật...";
            // The runas verb asks for elevation, which needs UseShellExecute; Process.Start can
            // return null in that mode, which is turned into an error below.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /WELRELIAUPDATE=1",
                UseShellExecute = true,
                Verb = "runas"
            });
            if (process is null) throw new InvalidOperationException("Không mở được bộ cài.");
            _shuttingDownForUpdate = true;
            // The flag is set before Shutdown so that the finally block does not re-enable
            // controls on a closing window.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            UpdateStatusText.Text = "Anh đã huỷ yêu cầu cài đặt. Có thể bấm tải/cài lại.";
            OpenUpdateButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            OpenUpdateButton.IsEnabled = true;
            UpdateStatusText.Text = "Không cài được cập nhật: " + ex.Message;
        }
        finally
        {
            _isUpdating = false;
            if (!_shuttingDownForUpdate)
            {
                StartButton.IsEnabled = true;
                CheckUpdateButton.IsEnabled = true;
                SaveUpdatePathButton.IsEnabled = true;
                UpdatePathTextBox.IsEnabled = true;
                SetCaptureOptionsEnabled(true);
            }
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Unregisters with the same handle and id used at registration, then removes the hook
        // before anything is disposed.
        if (_mainHook is not null)
            Native.UnregisterHotKey(_mainHook.Handle, EmergencyHotkeyId);
        _mainHook?.RemoveHook(MainWindowMessageHook);
        StopRecordingTools();
        _captureFrame.Dispose();
        // Muted apps are restored even if the window closes in the middle of a recording.
        RestoreMutedSessions();
        _recorder.Dispose();
    }

    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // The window handle exists only from this event on; without an HwndSource neither the hook
        // nor the hotkey is installed.
        _mainHook = PresentationSource.FromVisual(this) as HwndSource;
        if (_mainHook is null) return;
        _mainHook.AddHook(MainWindowMessageHook);
        // The modifiers are combined bitwise, so the hotkey is Ctrl+Alt+Shift+Q, and WinForms'
        // Keys.Q provides the virtual-key code.
        Native.RegisterHotKey(_mainHook.Handle, EmergencyHotkeyId, Native.ModAlt | Native.ModControl | Native.ModShift, (uint)WinForms.Keys.Q);
    }

    private IntPtr MainWindowMessageHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == Native.WmHotkey && wParam.ToInt32() == EmergencyHotkeyId)
        {
            handled = true;
            // Work is deferred out of the window procedure. The recorder state is read when the
            // queued call runs, not when the key was pressed.
            Dispatcher.BeginInvoke(() =>
            {
                if (_recorder.IsRecording || _isFinishingRecording)
                    StopButton_Click(StopButton, new RoutedEventArgs());
                else
                    System.Windows.Application.Current.Shutdown();
            });
        }
        // Returns zero for every message; only the handled flag tells WPF whether the hotkey
        // message was consumed.
        return IntPtr.Zero;
    }

    private static class Native
    {
        /// <summary>
        /// Win32 hotkey message id and the MOD_ALT, MOD_CONTROL and MOD_SHIFT flag values from
        /// user32.
        /// </summary>
        public const int WmHotkey = 0x0312;
        public const uint ModAlt = 0x0001;
        public const uint ModControl = 0x0002;
        public const uint ModShift = 0x0004;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr window, int id);
    }
}
