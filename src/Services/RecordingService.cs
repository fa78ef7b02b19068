/*
 * Records the screen, and optionally system sound and microphone, into a per-recording temp
 * folder, then produces one MP4. StartAsync starts the first ffmpeg segment, then the shared
 * stopwatch, then the audio tracks. TogglePauseAsync either stops the stopwatch and ends the
 * segment, or starts a new segment and the stopwatch again. StopAsync ends the last segment,
 * closes the WAVs, merges everything and deletes the folder. A semaphore serializes these three,
 * and because audio is written only while the stopwatch runs, sound and picture cover roughly the
 * same stretches of time.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using QuayManHinh.Models;
using System.Diagnostics;
using System.IO;

namespace QuayManHinh.Services;

/// <summary>
/// Records the screen with ffmpeg (one segment per stretch between pauses) and the sound with NAudio,
/// then merges them into one MP4.
/// </summary>
public sealed class RecordingService : IDisposable
{
    private readonly string _ffmpegPath;
    /// <summary>
    /// One permit: only one of start, pause and stop runs at a time, including across their awaits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Stopwatch _recordingClock = new(); // stands still while paused
    private readonly List<string> _segments = [];
    private readonly List<AudioTrack> _tracks = [];
    private Process? _segmentProcess;
    private string? _workFolder;
    private CaptureRegion? _region;
    private string _lastFfmpegLine = "";

    public RecordingService(string baseDirectory)
    {
        var bundled = Path.Combine(baseDirectory, "ffmpeg.exe");
        // Without a bundled ffmpeg.exe next to the app, the bare name is looked up through PATH
        // when the process starts.
        _ffmpegPath = File.Exists(bundled) ? bundled : "ffmpeg";
    }

    public string OutputFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ST Studio");

    public bool IsRecording { get; private set; }

    public async Task StartAsync(bool systemAudio, bool microphone, CaptureRegion? region)
    {
        await _gate.WaitAsync();
        try
        {
            // Each recording gets its own folder named by a new GUID, so files from an earlier
            // recording cannot mix in.
            _workFolder = Path.Combine(Path.GetTempPath(), "QuayManHinh", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_workFolder);
            _region = region;
            _segments.Clear();
            _recordingClock.Reset();
            try
            {
                if (systemAudio)
                    _tracks.Add(new AudioTrack(new WasapiLoopbackCapture(), Path.Combine(_workFolder, "system.wav"), _recordingClock, fillsGaps: true));
                if (microphone)
                    _tracks.Add(new AudioTrack(new WasapiCapture(), Path.Combine(_workFolder, "microphone.wav"), _recordingClock, fillsGaps: false));
                // The segment must be running before the stopwatch and tracks start, so no sound
                // is kept from before the first frame.
                await StartSegmentAsync();
                _recordingClock.Start();
                foreach (var track in _tracks)
                    track.Start();
                IsRecording = true;
            }
            catch
            {
                // Any failure tears down whatever started and removes the work folder before the
                // exception reaches the caller.
                Abort();
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Pausing ends the current segment, resuming starts the next. Returns whether it is now paused.</summary>
    public async Task<bool> TogglePauseAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!IsRecording) return false;
            // Having no segment process while recording means the recording is paused, so this
            // call resumes it with a new segment file.
            if (_segmentProcess is null)
            {
                await StartSegmentAsync();
                _recordingClock.Start();
                return false;
            }
            // The stopwatch stops first, so sound arriving while ffmpeg finishes the segment is
            // already dropped.
            _recordingClock.Stop();
            await EndSegmentAsync();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Returns the saved MP4's path, or null when nothing is recording.</summary>
    public async Task<string?> StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!IsRecording) return null;
            IsRecording = false;
            _recordingClock.Stop();
            try
            {
                await EndSegmentAsync();
            }
            finally
            {
                // The tracks are closed even if ending the segment fails, so the WAV files are
                // finalized and the capture devices released.
                CloseTracks();
            }
            Directory.CreateDirectory(OutputFolder);
            var output = Path.Combine(OutputFolder, $"Quay_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
            // Zero, one or two WAVs, depending on which sources StartAsync was given.
            var wavs = Directory.GetFiles(_workFolder!, "*.wav");
            await MergeAsync(_segments, wavs, output);
            // The work folder is deleted only after a successful merge; if MergeAsync throws, it
            // stays with its segments and WAVs.
            Directory.Delete(_workFolder!, true);
            return output;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Joins the segments and mixes the WAVs under them; the sound lasts as long as the picture.</summary>
    internal async Task MergeAsync(IReadOnlyList<string> segments, IReadOnlyList<string> wavs, string outputPath)
    {
        // segments must be non-empty, and every segment must sit in the first one's folder, since
        // the list names files without folders and ffmpeg resolves them against the list's
        // location; two segments give the lines file 'part0.mkv' and file 'part1.mkv'.
        var list = Path.Combine(Path.GetDirectoryName(segments[0])!, "segments.txt");
        await File.WriteAllLinesAsync(list, segments.Select(s => $"file '{Path.GetFileName(s)}'"));
        // Input 0 is the joined video; the WAVs become inputs 1, 2 and so on, in the order given.
        var arguments = $"-f concat -safe 0 -i \"{list}\" " + string.Concat(wavs.Select(w => $"-i \"{w}\" "));
        // With no WAV the output has only video. With one WAV, apad adds endless silence and
        // -shortest cuts at the picture's end. With more, amix combines inputs 1 and 2 over the
        // longer one's length before the same padding.
        arguments += wavs.Count switch
        {
            0 => "",
            1 => "-map 0:v -map 1:a -af apad -shortest ",
            _ => "-filter_complex \"[1:a][2:a]amix=inputs=2:duration=longest,apad[a]\" -map 0:v -map \"[a]\" -shortest ",
        };
        // The video is copied without re-encoding; only the sound is encoded to AAC.
        using var ffmpeg = StartFfmpeg(arguments + $"-c:v copy -c:a aac \"{outputPath}\"");
        await ffmpeg.WaitForExitAsync();
        // On failure the message carries ffmpeg's last nonblank error line.
        if (ffmpeg.ExitCode != 0)
            throw new InvalidOperationException("Ghép video thất bại: " + _lastFfmpegLine);
    }

    public void Dispose()
    {
        // Disposing during a recording discards it; nothing is merged.
        if (IsRecording) Abort();
    }

    private async Task StartSegmentAsync()
    {
        // With no region the whole desktop is captured. Width and height are rounded down to even
        // numbers, which yuv420p needs: a 1365x767 region is recorded as 1364x766.
        var area = _region is null ? "" :
            $"-offset_x {_region.X} -offset_y {_region.Y} -video_size {_region.Width / 2 * 2}x{_region.Height / 2 * 2} ";
        // Names follow the segment count (part0.mkv, part1.mkv and so on), matching the order in
        // which MergeAsync joins them.
        var segment = Path.Combine(_workFolder!, $"part{_segments.Count}.mkv");
        // The task completes when ffmpeg prints its "Press [q]" line, which it does once it starts
        // recording; continuations run apart from the stderr event thread.
        var running = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var ffmpeg = StartFfmpeg($"-f gdigrab -framerate 30 {area}-i desktop -c:v libx264 -preset ultrafast -pix_fmt yuv420p \"{segment}\"", running);
        var exited = ffmpeg.WaitForExitAsync();
        // If ffmpeg exits before that line, recording never began, and the error quotes its last
        // line.
        if (await Task.WhenAny(running.Task, exited) == exited)
        {
            ffmpeg.Dispose();
            throw new InvalidOperationException("ffmpeg không quay được: " + _lastFfmpegLine);
        }
        _segments.Add(segment);
        _segmentProcess = ffmpeg;
    }

    /// <summary>Asks ffmpeg to quit with "q" and waits, so that the segment file is whole.</summary>
    private async Task EndSegmentAsync()
    {
        if (_segmentProcess is not { } ffmpeg) return;
        // Cleared before awaiting, so a later pause or stop sees no segment even if quitting this
        // one throws.
        _segmentProcess = null;
        using (ffmpeg)
        {
            await ffmpeg.StandardInput.WriteAsync('q');
            await ffmpeg.StandardInput.FlushAsync();
            await ffmpeg.WaitForExitAsync();
        }
    }

    private Process StartFfmpeg(string arguments, TaskCompletionSource? running = null)
    {
        // -y overwrites existing outputs without asking; stdin is redirected so "q" can be sent,
        // and stderr so its lines can be read.
        var ffmpeg = new Process
        {
            StartInfo = new ProcessStartInfo(_ffmpegPath, "-hide_banner -y " + arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true
            }
        };
        ffmpeg.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            // Every nonblank line replaces the previous one, so the field holds ffmpeg's latest
            // message for error texts; it is shared by every ffmpeg process this instance starts.
            _lastFfmpegLine = e.Data.Trim();
            if (e.Data.StartsWith("Press [q]", StringComparison.Ordinal)) running?.TrySetResult();
        };
        ffmpeg.Start();
        ffmpeg.BeginErrorReadLine();
        return ffmpeg;
    }

    private void Abort()
    {
        if (_segmentProcess is { } ffmpeg)
        {
            ffmpeg.Kill();
            ffmpeg.WaitForExit(); // releases the segment file before the work folder is deleted
            ffmpeg.Dispose();
            _segmentProcess = null;
        }
        CloseTracks();
        IsRecording = false;
        // Directory.Exists returns false for null, so aborting before a folder exists skips the
        // deletion.
        if (Directory.Exists(_workFolder)) Directory.Delete(_workFolder, true);
    }

    private void CloseTracks()
    {
        foreach (var track in _tracks)
            track.Dispose();
        // Clearing lets the next StartAsync add fresh tracks.
        _tracks.Clear();
    }

    /// <summary>One capture written into one WAV; sound that arrives while the clock stands still is dropped.</summary>
    private sealed class AudioTrack : IDisposable
    {
        private readonly IWaveIn _capture;
        private readonly WaveFileWriter _writer;
        private readonly Stopwatch _recordingClock;
        private readonly bool _fillsGaps;

        public AudioTrack(IWaveIn capture, string path, Stopwatch recordingClock, bool fillsGaps)
        {
            _capture = capture;
            _recordingClock = recordingClock;
            _fillsGaps = fillsGaps;
            _writer = new WaveFileWriter(path, capture.WaveFormat);
            capture.DataAvailable += OnDataAvailable;
        }

        public void Start() => _capture.StartRecording();

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // The stopwatch is shared with the service, so data arriving before start or while
            // paused is dropped.
            if (!_recordingClock.IsRunning) return;
            if (_fillsGaps)
            {
                // Loopback delivers nothing while no app plays: fill the gap up to where this buffer begins.
                var format = _writer.WaveFormat;
                // At 384000 bytes per second with block align 8, 2.0 s elapsed and a 3840-byte
                // buffer, due is 764160; with 500000 bytes already written, 264160 zero bytes go
                // in before the buffer.
                var due = (long)(_recordingClock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) - e.BytesRecorded;
                // Rounding down to whole blocks keeps the written data aligned to sample frames.
                var gap = due - due % format.BlockAlign - _writer.Length;
                if (gap > 0) _writer.Write(new byte[gap], 0, (int)gap);
            }
            _writer.Write(e.Buffer, 0, e.BytesRecorded);
        }

        public void Dispose()
        {
            // The capture is disposed before the writer so recording stops before the WAV file is
            // finished.
            _capture.Dispose();
            _writer.Dispose();
        }
    }
}
