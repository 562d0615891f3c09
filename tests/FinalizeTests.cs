/*
 * Recorder.FinalizeAsync on session folders made here as StartAsync and Record leave them:
 * session.json, a short video.mkv from ffmpeg and, where asked, an audio.f32 of 48 kHz stereo floats.
 * ffmpeg.exe is found the way the program finds it (stubs/ffmpeg.exe in tools/ beside the tests).
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xunit;

namespace FrameNote.Tests;

/// <summary>
/// Each test gets its own temporary root, deleted recursively in Dispose, so output names and
/// session folders never collide between tests.
/// </summary>
public sealed class FinalizeTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("framenote-").FullName;
    private readonly string output;
    private readonly string folder;

    /// <summary>
    /// This builds a session as StartAsync leaves it. session.json names root/録画.mp4 as the output,
    /// and video.mkv holds one second of a 64x48 test pattern at 30 fps. No audio.f32 is written
    /// here, so each test adds audio only when it needs it.
    /// </summary>
    public FinalizeTests()
    {
        output = Path.Combine(root, "録画.mp4");
        folder = Path.Combine(root, ".incomplete", "session");
        Directory.CreateDirectory(folder);
        var options = new RecordOptions(0, 0, 64, 48, 30, true, false, 1, 1, 0, root, true, false, "録画");
        File.WriteAllText(Path.Combine(folder, "session.json"), JsonSerializer.Serialize(new SessionInfo(options, output)));
        Ffmpeg("-f", "lavfi", "-i", "testsrc=size=64x48:rate=30", "-t", "1",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", Path.Combine(folder, "video.mkv"));
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Runs ffmpeg.exe and returns what it printed on standard error.
    /// </summary>
    private static string Ffmpeg(params string[] args)
    {
        // Standard error is read asynchronously while standard output is drained synchronously, so
        // neither pipe can fill up and stall ffmpeg before WaitForExit.
        var start = new ProcessStartInfo(Recorder.FfmpegPath) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return errors.Result;
    }

    /// <summary>
    /// The kinds of the file's streams as ffmpeg lists them, e.g. "Video Audio".
    /// </summary>
    private static string Streams(string file) => string.Join(" ",
        Ffmpeg("-hide_banner", "-i", file).Split('\n').Where(line => line.Contains("Stream #"))
            .Select(line => line.Contains("Video:") ? "Video" : line.Contains("Audio:") ? "Audio" : "Other"));

    /// <summary>
    /// This writes one second of a 440 Hz sine at amplitude 0.2. Because i / 2 is integer division,
    /// both channels of a frame share one sample, e.g. i = 0 and 1 both give frame 0. The 96,000
    /// floats make 384,000 bytes, well above FinalizeAsync's 8-byte minimum.
    /// </summary>
    private void WriteAudio()
    {
        var samples = new float[48000 * 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = .2f * MathF.Sin(i / 2 * 2 * MathF.PI * 440 / 48000);
        File.WriteAllBytes(Path.Combine(folder, "audio.f32"), MemoryMarshal.AsBytes(samples.AsSpan()).ToArray());
    }

    /// <summary>
    /// Every file in the folder is on the cleanup list, so the non-recursive delete succeeds and
    /// the folder disappears.
    /// </summary>
    [Fact]
    public async Task RestoresTheSessionAsMp4WithVideoAndAudioAndRemovesTheFolder()
    {
        WriteAudio();
        Assert.Equal(output, await Recorder.FinalizeAsync(folder));
        Assert.Equal("Video Audio", Streams(output));
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>
    /// Without audio.f32, FinalizeAsync maps only the video stream.
    /// </summary>
    [Fact]
    public async Task WithoutAudioTheMp4HasVideoOnly()
    {
        await Recorder.FinalizeAsync(folder);
        Assert.Equal("Video", Streams(output));
    }

    /// <summary>
    /// With keepTemporary, FinalizeAsync returns right after the move, before any cleanup.
    /// </summary>
    [Fact]
    public async Task KeepTemporaryLeavesTheFolder()
    {
        await Recorder.FinalizeAsync(folder, keepTemporary: true);
        Assert.True(File.Exists(output));
        Assert.True(File.Exists(Path.Combine(folder, "video.mkv")));
        Assert.True(File.Exists(Path.Combine(folder, "session.json")));
    }

    /// <summary>
    /// The missing video is checked before the existing output, so the first call fails on
    /// video.mkv. Once the video is moved back, the placeholder output stops the second call
    /// without overwriting the placeholder or deleting any session file.
    /// </summary>
    [Fact]
    public async Task RefusesAMissingVideoOrAnExistingOutputAndDeletesNothing()
    {
        File.Move(Path.Combine(folder, "video.mkv"), Path.Combine(root, "video.mkv"));
        var error = await Assert.ThrowsAsync<IOException>(() => Recorder.FinalizeAsync(folder));
        Assert.Equal("復元できる映像がありません。", error.Message);
        Assert.True(File.Exists(Path.Combine(folder, "session.json")));

        File.Move(Path.Combine(root, "video.mkv"), Path.Combine(folder, "video.mkv"));
        File.WriteAllText(output, "earlier");
        error = await Assert.ThrowsAsync<IOException>(() => Recorder.FinalizeAsync(folder));
        Assert.Equal("保存先に同名の動画があるため、上書きを中止しました。", error.Message);
        Assert.Equal("earlier", File.ReadAllText(output));
        Assert.True(File.Exists(Path.Combine(folder, "video.mkv")));
    }
}
