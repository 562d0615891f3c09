/*
 * Keeps loopback audio from a playback device and audio blocks from a DAW plugin on one clock, in
 * 12-second ring buffers indexed by 48 kHz frame numbers counted from a shared Stopwatch origin.
 * Each source has a background loop that timestamps packets in Stopwatch ticks and pushes them
 * into its TimelineAudio. Push resamples a packet to 48 kHz and nudges the rate so the written
 * position follows those timestamps. A mixer later pulls any frame range with AddTo. The DAW side
 * polls a named shared-memory ring written by the plugin and checks each slot's sequence number to
 * detect overwritten or missing blocks.
 */
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace FrameNote;

public sealed record AudioDevice(string Id, string Name)
{
    /// <summary>
    /// Lets device lists display the friendly name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Places stereo audio at absolute frame positions on the engine clock, so that sources with
/// different rates and drifting clocks line up with each other and with video timestamps.
/// </summary>
public sealed class TimelineAudio
{
    public const int Rate = 48000;
    /// <summary>
    /// 48000 × 12 = 576000 frames, so a reader must pull a frame within 12 seconds before it is
    /// overwritten.
    /// </summary>
    private const int Capacity = Rate * 12;
    private readonly float[] data = new float[Capacity * 2];
    /// <summary>
    /// Each slot records which absolute frame it holds, so AddTo can tell current samples from
    /// stale or never-written ones; long.MinValue marks an empty slot.
    /// </summary>
    private readonly long[] stamps = new long[Capacity];
    private readonly object gate = new();
    private readonly long origin;
    /// <summary>
    /// Next frame position to write; long.MinValue means unsynchronized, and the next Push then
    /// starts writing at its packet's timestamp.
    /// </summary>
    private long next = long.MinValue;
    private double filteredError;
    private WdlResampler? resampler;
    private int previousRate;
    public float Peak { get; private set; }
    public long LastPacket { get; private set; }
    public long Discontinuities { get; private set; }

    public TimelineAudio(long origin)
    {
        this.origin = origin;
        Array.Fill(stamps, long.MinValue);
    }

    /// <summary>
    /// Converts a Stopwatch timestamp to a 48 kHz frame index relative to origin; a timestamp half
    /// a second after origin gives frame 24000, and earlier timestamps give negative frames.
    /// </summary>
    public long FrameAt(long qpc) => (long)Math.Round((qpc - origin) * (double)Rate / Stopwatch.Frequency);

    /// <summary>
    /// Forces the next Push to start from its own timestamp with a fresh resampler, discarding any
    /// estimated drift.
    /// </summary>
    public void ResetTiming()
    {
        lock (gate) { next = long.MinValue; resampler = null; }
    }

    public void Push(float[] input, int frames, int rate, long qpc, bool smoothClock)
    {
        // Packets with an implausible rate or no frames are dropped without touching state.
        if (rate is < 8000 or > 384000 || frames <= 0) return;
        lock (gate)
        {
            var firstFrame = FrameAt(qpc);
            // Re-anchors when the packet lands more than Rate/8 = 6000 frames (125 ms) away from
            // the write position or the input rate changed; only re-anchors after the first are
            // counted as discontinuities.
            if (next == long.MinValue || Math.Abs(firstFrame - next) > Rate / 8 || previousRate != rate)
            {
                if (next != long.MinValue) Discontinuities++;
                next = firstFrame;
                filteredError = 0;
                resampler = null;
            }
            previousRate = rate;
            if (resampler is null)
            {
                resampler = new WdlResampler();
                resampler.SetMode(false, 0, true, 64, 32);
                resampler.SetFeedMode(true);
                resampler.SetRates(rate, Rate);
            }
            double ratio = 0;
            if (smoothClock)
            {
                // Drift in frames between where the timestamp says the packet belongs and where it
                // will be written, after subtracting the resampler's buffered delay converted from
                // seconds to frames.
                var offset = firstFrame - next - resampler.GetCurrentLatency() * Rate;
                filteredError = filteredError * .995 + offset * .005;
                // A slow low-pass of the drift is scaled into a rate correction capped at ±0.2 %;
                // for example, a filtered error of 4800 frames gives 4800/48000 × 0.2 = 0.02,
                // clamped to 0.002. Positive drift raises the output rate, so more frames are
                // produced and the write position catches up.
                ratio = Math.Clamp(filteredError / Rate * .2, -.002, .002);
            }
            resampler.SetRates(rate, Rate * (1 + ratio));
            resampler.ResamplePrepare(frames, 2, out var feed, out var offbuf);
            Array.Copy(input, 0, feed, offbuf, frames * 2);
            // Output room for the converted length plus 0.2 % and 256 frames of margin; 1024
            // frames at 44100 Hz give ceil(1116.8) + 256 = 1373 frames.
            var output = new float[((int)Math.Ceiling(frames * (double)Rate / rate * 1.002) + 256) * 2];
            var produced = resampler.ResampleOut(output, 0, frames, output.Length / 2, 2);
            var peak = 0f;
            for (var i = 0; i < produced; i++)
            {
                var frame = next + i;
                // Double modulo keeps the slot in range for negative frame numbers, such as audio
                // stamped just before origin.
                var slot = (int)((frame % Capacity + Capacity) % Capacity);
                // NaN or infinite samples are stored as silence so that one bad value cannot
                // spread through the mix.
                var left = float.IsFinite(output[i * 2]) ? output[i * 2] : 0;
                var right = float.IsFinite(output[i * 2 + 1]) ? output[i * 2 + 1] : 0;
                data[slot * 2] = left;
                data[slot * 2 + 1] = right;
                stamps[slot] = frame;
                peak = Math.Max(peak, Math.Max(Math.Abs(left), Math.Abs(right)));
            }
            next += produced;
            // Peak reflects only the most recent packet.
            Peak = peak;
            LastPacket = Stopwatch.GetTimestamp();
        }
    }
    /// <summary>
    /// Mixes frames [firstFrame, firstFrame + frames) into an interleaved stereo target with the
    /// given gain; the target must hold at least frames × 2 floats.
    /// </summary>
    public void AddTo(float[] target, long firstFrame, int frames, float gain)
    {
        lock (gate)
        {
            for (var i = 0; i < frames; i++)
            {
                var frame = firstFrame + i;
                var slot = (int)((frame % Capacity + Capacity) % Capacity);
                // Frames never written, or already overwritten by newer audio, add nothing and so
                // come out as silence.
                if (stamps[slot] != frame) continue;
                target[i * 2] += data[slot * 2] * gain;
                target[i * 2 + 1] += data[slot * 2 + 1] * gain;
            }
        }
    }

    /// <summary>
    /// Reports 0 once no packet has arrived for 300 ms, so meters fall silent when a source stops.
    /// </summary>
    public float LivePeak => Stopwatch.GetElapsedTime(LastPacket).TotalSeconds < .3 ? Peak : 0;
}

public sealed class AudioEngine : IDisposable
{
    private const string MapName = @"Local\FrameNote.Daw.v1";
    /// <summary>
    /// Equals SlotStart + Slots × SlotBytes = 256 + 256 × 16448.
    /// </summary>
    private const long MapLength = 4210944;
    private const int Magic = 1179534385;
    private const int Version = 1;
    private const long Slots = 256;
    private const long SlotStart = 256;
    /// <summary>
    /// Equals the 64-byte slot Header plus MaxFrames stereo float samples: 64 + 2048 × 2 × 4.
    /// </summary>
    private const long SlotBytes = 16448;
    private const int MaxFrames = 2048;
    private const long Header = 64;

    public TimelineAudio Daw { get; }
    public TimelineAudio SystemAudio { get; }
    /// <summary>
    /// Both timelines share this origin, so their frame numbers refer to the same instant.
    /// </summary>
    public readonly long Origin = Stopwatch.GetTimestamp();
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task bridgeTask;
    private CancellationTokenSource? systemCancel;
    private Task? systemTask;
    /// <summary>
    /// Written by the background loops and read by the UI and test code without locking.
    /// </summary>
    public volatile string? SystemError, BridgeError;
    public int DawRate;
    public long LostBlocks, DawOwner;
    public bool SystemRunning;

    public AudioEngine()
    {
        Daw = new(Origin);
        SystemAudio = new(Origin);
        bridgeTask = Task.Run(ReadBridge);
    }

    /// <summary>
    /// Lists active playback endpoints for loopback capture; the default multimedia device, if
    /// there is one, is sorted first and the others keep their enumeration order.
    /// </summary>
    public static List<AudioDevice> Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var list = new List<AudioDevice>();
        string? defaultId = null;
        try
        {
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            defaultId = device.ID;
        }
        catch
        {
            // A machine can have no default playback endpoint. Keep the loopback list usable.
        }
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        using (device) list.Add(new(device.ID, device.FriendlyName));
        return list.OrderByDescending(d => d.Id == defaultId).ToList();
    }

    /// <summary>
    /// Connected only while a writer is registered in the map header and a DAW packet arrived
    /// within the last second.
    /// </summary>
    public bool DawConnected => DawOwner != 0 && Stopwatch.GetElapsedTime(Daw.LastPacket).TotalSeconds < 1;

    /// <summary>
    /// Stops any current loopback capture and waits for it before starting on the new device; a
    /// null id just stops capture. The returned task completes once the new stream is running and
    /// throws if it could not start.
    /// </summary>
    public async Task SetSystemDeviceAsync(string? id)
    {
        systemCancel?.Cancel();
        if (systemTask is not null) await systemTask;
        systemCancel?.Dispose(); systemCancel = null; systemTask = null; SystemRunning = false; SystemError = null;
        SystemAudio.ResetTiming();
        if (id is null) return;
        systemCancel = new();
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var ct = systemCancel.Token;
        systemTask = Task.Run(() => ReadSystem(id, ct, ready));
        await ready.Task;
    }

    private void ReadSystem(string id, CancellationToken ct, TaskCompletionSource ready)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(id);
            using var client = device.AudioClient;
            var format = WaveFormat.CreateIeeeFloatWaveFormat(TimelineAudio.Rate, 2);
            // Asks the shared-mode stream for 48 kHz stereo float with automatic conversion, so
            // Push always receives 48 kHz; the buffer duration is 1000000 × 100 ns = 100 ms.
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.Loopback | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality, 1000000, 0, format, Guid.Empty);
            using var capture = client.AudioCaptureClient;
            client.Start();
            SystemRunning = true;
            ready.TrySetResult();
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    while (capture.GetNextPacketSize() > 0)
                    {
                        var buffer = capture.GetBuffer(out var frames, out var flags, out _, out var position);
                        try
                        {
                            var samples = new float[frames * 2];
                            if (!flags.HasFlag(AudioClientBufferFlags.Silent)) Marshal.Copy(buffer, samples, 0, samples.Length);
                            // The packet position is a performance-counter time in 100 ns units,
                            // converted here to Stopwatch ticks.
                            var qpc = (long)(position * (Stopwatch.Frequency / 10000000.0));
                            // With no valid device timestamp, the packet is assumed to have ended
                            // now, so its start is set one packet duration back.
                            if (position <= 0 || flags.HasFlag(AudioClientBufferFlags.TimestampError))
                                qpc = Stopwatch.GetTimestamp() - (long)(frames * (double)Stopwatch.Frequency / TimelineAudio.Rate);
                            SystemAudio.Push(samples, frames, TimelineAudio.Rate, qpc, true);
                        }
                        finally { capture.ReleaseBuffer(frames); }
                    }
                    // Polls about every 4 ms and wakes at once on cancellation.
                    ct.WaitHandle.WaitOne(4);
                }
            }
            finally { client.Stop(); }
        }
        catch (Exception ex) { SystemError = ex.Message; ready.TrySetException(ex); }
        finally { SystemRunning = false; ready.TrySetResult(); }
    }

    private async Task ReadBridge()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                using var map = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
                using var view = map.CreateViewAccessor(0, MapLength, MemoryMappedFileAccess.Read);
                // Starts from the current write count, so blocks already in the ring at attach
                // time are skipped.
                var sequence = view.ReadInt64(16);
                var ownerStarted = view.ReadInt64(8);
                while (!lifetime.IsCancellationRequested)
                {
                    // A changed magic or version ends this view; the outer loop reopens the map
                    // after 300 ms.
                    if (view.ReadInt32(0) != Magic || view.ReadInt32(4) != Version) break;
                    var currentOwner = view.ReadInt64(8);
                    DawOwner = currentOwner;
                    // A new writer value in the header means the plugin restarted, so reading
                    // resumes at its current sequence and the timeline re-anchors.
                    if (ownerStarted != currentOwner) { ownerStarted = currentOwner; sequence = view.ReadInt64(16); Daw.ResetTiming(); }
                    var write = view.ReadInt64(16);
                    // If the writer is more than 256 blocks ahead, the oldest are already
                    // overwritten; with sequence 100 and write 400, 44 blocks are counted lost and
                    // reading resumes from 144.
                    if (write - sequence > Slots) { LostBlocks += write - sequence - Slots; sequence = write - Slots; Daw.ResetTiming(); }
                    while (sequence < write)
                    {
                        var candidate = sequence + 1;
                        // Block n (counting from 1) lives in slot (n − 1) mod 256; each slot
                        // starts with its sequence, timestamp, rate and frame count, and the
                        // samples follow at byte 64.
                        var offset = SlotStart + ((candidate - 1) % Slots) * SlotBytes;
                        // A slot that does not hold the expected sequence has not been written yet
                        // or has been overwritten, so the block is counted lost.
                        if (view.ReadInt64(offset) != candidate) { LostBlocks++; sequence++; continue; }
                        var qpc = view.ReadInt64(offset + 8);
                        var rate = view.ReadInt32(offset + 16);
                        var frames = view.ReadInt32(offset + 20);
                        // Bad headers are skipped without counting a loss.
                        if (frames is < 1 or > MaxFrames || rate is < 8000 or > 384000) { sequence++; continue; }
                        var samples = new float[frames * 2];
                        view.ReadArray(offset + Header, samples, 0, samples.Length);
                        // The sequence is read again after copying the samples; if the writer
                        // reused the slot meanwhile the copy may be torn, so it is discarded as
                        // lost.
                        Thread.MemoryBarrier();
                        if (view.ReadInt64(offset) == candidate && currentOwner != 0) { Daw.Push(samples, frames, rate, qpc, true); DawRate = rate; BridgeError = null; }
                        else LostBlocks++;
                        sequence++;
                    }
                    await Task.Delay(3, lifetime.Token);
                }
            }
            catch (FileNotFoundException) { DawOwner = 0; }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { BridgeError = ex.Message; }
            // Waits 300 ms before reopening after the map disappears or reading fails.
            try { await Task.Delay(300, lifetime.Token); } catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        lifetime.Cancel();
        systemCancel?.Cancel();
        // Waits up to three seconds for both loops to exit, ignoring their failures during
        // shutdown.
        try { Task.WaitAll([bridgeTask, systemTask ?? Task.CompletedTask], 3000); } catch { }
        systemCancel?.Dispose(); lifetime.Dispose();
    }
}
