/*
 * Runs MergeAsync against real ffmpeg and ffprobe found on PATH, building inputs with ffmpeg's
 * lavfi test sources in a temp folder that Dispose deletes. One test checks that two 1-second
 * segments with half-second sounds yield video and audio of about 2 seconds each. The other checks
 * the error message of a failed merge.
 */
using QuayManHinh.Services;
using System.Diagnostics;
using System.Globalization;

namespace QuayManHinh.Tests;

public sealed class RecordingServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quay-test-").FullName;
    private readonly RecordingService _recorder = new(AppContext.BaseDirectory);

    [Theory]
    [InlineData(1)] // one WAV mapped as it is
    [InlineData(2)] // system sound and microphone mixed with amix
    public async Task MergeGivesPictureAndSoundAsLongAsBothSegments(int wavCount)
    {
        var segments = new[] { "part0.mkv", "part1.mkv" }.Select(name => Make(
            $"-f lavfi -i testsrc=size=320x240:rate=30 -t 1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p", name)).ToList();
        // Sounds are 0.5 s at 440 and 880 Hz, much shorter than the 2 s of picture, so the audio
        // length shows the padding and the cut at work.
        var wavs = Enumerable.Range(0, wavCount).Select(i => Make($"-f lavfi -i sine=frequency={440 * (i + 1)}:duration=0.5", $"sound{i}.wav")).ToList();
        var output = Path.Combine(_folder, "Quay.mp4");

        await _recorder.MergeAsync(segments, wavs, output);

        // ffprobe prints one line per stream, such as video,2.000000; these become a map from
        // stream type to seconds.
        var streams = Run("ffprobe", $"-v error -show_entries stream=codec_type,duration -of csv=p=0 \"{output}\"")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(','))
            .ToDictionary(parts => parts[0], parts => double.Parse(parts[1], CultureInfo.InvariantCulture));
        Assert.Equal(["audio", "video"], streams.Keys.Order());
        Assert.InRange(streams["video"], 1.9, 2.1);
        // The audio range reaches 2.15 s, allowing it to end slightly after the picture.
        Assert.InRange(streams["audio"], 1.9, 2.15);
    }

    [Fact]
    public async Task FailedMergeThrowsWithFfmpegsError()
    {
        var segment = Path.Combine(_folder, "part0.mkv");
        // Text instead of video makes ffmpeg fail, and the message must then hold more than the
        // prefix.
        await File.WriteAllTextAsync(segment, "not a video");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _recorder.MergeAsync([segment], [], Path.Combine(_folder, "Quay.mp4")));
        Assert.StartsWith("Ghép video thất bại: ", error.Message);
        Assert.True(error.Message.Length > "Ghép video thất bại: ".Length);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private string Make(string arguments, string name)
    {
        var path = Path.Combine(_folder, name);
        Run("ffmpeg", $"-v error -y {arguments} \"{path}\"");
        return path;
    }

    private static string Run(string program, string arguments)
    {
        // Run fails on any nonzero exit and returns the program's standard output.
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
