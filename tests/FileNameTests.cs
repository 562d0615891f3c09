/*
 * The file-name rules of Recorder.NormalizeFileName, and StartAsync refusing a bad screen or name
 * before it creates any folder.
 */
using Xunit;

namespace FrameNote.Tests;

public class FileNameTests
{
    /// <summary>
    /// COM0 is accepted because only digits 1 to 9 and the superscripts count as reserved, and both
    /// null and blank input come back as the empty string that requests the generated default name.
    /// </summary>
    [Theory]
    [InlineData(" Lecture.MP4 ", "Lecture")]
    [InlineData("   ", "")]
    [InlineData(null, "")]
    [InlineData("COM0", "COM0")]
    [InlineData("名前の確認.mp4", "名前の確認")]
    public void AcceptsAndTrims(string? input, string expected) =>
        Assert.Equal(expected, Recorder.NormalizeFileName(input));

    /// <summary>
    /// Every shape error throws the same message, so the 180文字 fragment matches trailing dots,
    /// slashes and a bare .mp4 alike. "talk .mp4" fails because stripping the extension leaves a
    /// trailing space.
    /// </summary>
    [Theory]
    [InlineData("CON", "予約")]
    [InlineData("con.notes", "予約")]
    [InlineData("com1.txt", "予約")]
    [InlineData("COM¹", "予約")]
    [InlineData("talk.", "180文字")]
    [InlineData("talk .mp4", "180文字")]
    [InlineData(".mp4", "180文字")]
    [InlineData("a/b", "180文字")]
    public void Refuses(string input, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => Recorder.NormalizeFileName(input)).Message);

    /// <summary>
    /// The limit is counted after trimming, so exactly 180 characters pass and 181 throw.
    /// </summary>
    [Fact]
    public void AllowsAtMost180Characters()
    {
        Assert.Equal(180, Recorder.NormalizeFileName(new string('a', 180)).Length);
        Assert.Throws<InvalidOperationException>(() => Recorder.NormalizeFileName(new string('a', 181)));
    }

    /// <summary>
    /// Both checks throw before Directory.CreateDirectory, so the fresh temporary folder must still
    /// be missing afterwards.
    /// </summary>
    [Theory]
    [InlineData(1, 1080, null, "録画する画面が見つかりません。")]
    [InlineData(1920, 1080, "AUX", "予約")]
    public async Task StartRefusesBeforeCreatingAnyFolder(int width, int height, string? name, string message)
    {
        using var audio = new AudioEngine();
        var folder = Path.Combine(Path.GetTempPath(), "framenote-" + Guid.NewGuid().ToString("N"));
        var options = new RecordOptions(0, 0, width, height, 30, false, false, 1, 1, 0, folder, true, false, name);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new Recorder(audio).StartAsync(options));
        Assert.Contains(message, error.Message);
        Assert.False(Directory.Exists(folder));
    }
}
