/*
 * TimelineAudio places packets on the shared 48 kHz clock and AddTo mixes them back out; these tests
 * push packets at known Stopwatch timestamps on a timeline whose origin is 0.
 */
using System.Diagnostics;
using Xunit;

namespace FrameNote.Tests;

public class TimelineAudioTests
{
    /// <summary>
    /// Stopwatch ticks per second, so a timestamp of Second is one second after the origin 0, which
    /// is frame 48000 on the 48 kHz clock.
    /// </summary>
    private static readonly long Second = Stopwatch.Frequency;

    private static float[] Packet(int frames, float value)
    {
        // Two floats per frame, so a packet of 4800 frames is 9600 floats.
        var samples = new float[frames * 2];
        Array.Fill(samples, value);
        return samples;
    }

    /// <summary>
    /// Frames of the range [first, first + frames) that hold sound.
    /// </summary>
    private static int Sounding(TimelineAudio timeline, long first, int frames)
    {
        var target = new float[frames * 2];
        timeline.AddTo(target, first, frames, 1);
        // Only the first float of each frame is checked.
        return Enumerable.Range(0, frames).Count(i => target[i * 2] != 0);
    }

    [Fact]
    public void PacketLandsAtItsTimestampAndIsAddedWithTheGain()
    {
        var timeline = new TimelineAudio(0);
        timeline.Push(Packet(4800, .25f), 4800, 48000, Second, false);
        var target = Packet(20, .1f);
        // The range starts 10 frames before frame 48000. So its first 10 frames (20 floats) keep
        // .1, and the rest become .1 + .25 × 2 = .6.
        timeline.AddTo(target, 48000 - 10, 20, 2);
        Assert.All(target[..20], sample => Assert.Equal(.1f, sample));
        Assert.All(target[20..], sample => Assert.Equal(.6f, sample, .001f));
    }

    [Fact]
    public void FramesNeverWrittenAddSilence()
    {
        var timeline = new TimelineAudio(0);
        timeline.Push(Packet(4800, .25f), 4800, 48000, Second, false);
        // Frames 0 to 47999 all come before the packet at frame 48000.
        Assert.Equal(0, Sounding(timeline, 0, 48000));
        // The same ring slots one 12-second lap later hold no audio for those frames.
        Assert.Equal(0, Sounding(timeline, 48000 + 48000 * 12, 4800));
    }

    [Fact]
    public void A44100HzPacketComesOutAtAboutIts48kHzLength()
    {
        var timeline = new TimelineAudio(0);
        timeline.Push(Packet(4410, .25f), 4410, 44100, Second, false);
        // 4410 frames at 44.1 kHz last 0.1 s, which is 4800 frames at 48 kHz. The range allows up
        // to 100 frames fewer.
        Assert.InRange(Sounding(timeline, 48000, 9600), 4700, 4800);
    }

    [Fact]
    public void PacketFarFromTheWritePositionReanchorsAndCountsOneDiscontinuity()
    {
        var timeline = new TimelineAudio(0);
        timeline.Push(Packet(4800, .25f), 4800, 48000, Second, false);
        // 1.1 s is frame 52800, exactly where the first packet ends (48000 + 4800), so no
        // discontinuity is counted.
        timeline.Push(Packet(4800, .25f), 4800, 48000, Second + Second / 10, false);
        Assert.Equal(0, timeline.Discontinuities);
        // The write position is now frame 57600, far from the packet's frame 144000 at 3 s.
        timeline.Push(Packet(4800, .5f), 4800, 48000, 3 * Second, false);
        Assert.Equal(1, timeline.Discontinuities);
        var target = new float[2];
        // Frame 144000 must read the .5 packet, which shows the timeline re-anchored to the new
        // timestamp.
        timeline.AddTo(target, 3 * 48000, 1, 1);
        Assert.Equal(.5f, target[0], .001f);
    }

    [Fact]
    public void NaNSamplesAreStoredAsSilence()
    {
        var timeline = new TimelineAudio(0);
        timeline.Push(Packet(4800, float.NaN), 4800, 48000, Second, false);
        var target = new float[4800 * 2];
        timeline.AddTo(target, 48000, 4800, 1);
        Assert.All(target, sample => Assert.Equal(0f, sample));
        // The NaN samples must not raise the reported peak either.
        Assert.Equal(0f, timeline.Peak);
    }
}
