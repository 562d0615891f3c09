/*
 * Records a screen rectangle by piping raw frames into an external ffmpeg process and writing
 * mixed audio to a separate file in the same session folder. StartAsync checks the name, creates a
 * folder under .incomplete containing session.json, probes for NVENC, and starts Record on a
 * background task. It returns once the first frame has been written or startup has failed. Record
 * paces capture to a fixed frame rate, repeats the last frame when capture lags, and keeps the 48
 * kHz stereo float audio in step with the frame count. After stop, FinalizeAsync muxes video.mkv
 * and audio.f32 into the MP4. Because FinalizeAsync reads everything from the folder, it can also
 * re-save a leftover session later.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FrameNote;

/// <summary>
/// An instance records at most once, because recording is set by the first StartAsync and never
/// cleared, and the stop token is never replaced.
/// </summary>
public sealed class Recorder
{
    private readonly AudioEngine audio;
    /// <summary>
    /// Cancelled by StopAsync and checked by the capture loop between frames and while it waits for
    /// a frame to be due.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private Task? recording;
    public string EncoderName { get; private set; } = "";
    /// <summary>
    /// Frames counts every frame written to the pipe, duplicates included, and drives both pacing
    /// and audio length. EpochQpc is the Stopwatch timestamp that marks zero on the timeline.
    /// </summary>
    public long Frames, EpochQpc;
    public bool KeepTemporaryFiles;
    public bool Running { get; private set; }
    public bool Finishing { get; private set; }
    public string? Output { get; private set; }
    public string? Error { get; private set; }
    public string? SessionFolder { get; private set; }
    /// <summary>
    /// Length of the video written so far, e.g. 900 frames at 30 fps gives 30.0 seconds.
    /// </summary>
    public double Seconds => (double)Frames / Fps;
    /// <summary>
    /// Replaced by options.Fps in StartAsync before Record starts.
    /// </summary>
    public int Fps = 30;
    public long DuplicatedFrames, ClippedSamples;
    /// <summary>
    /// Record catches its own exceptions, so failures mostly show up in Error rather than as a
    /// faulted task. Before StartAsync this is already complete.
    /// </summary>
    public Task Completion => recording ?? Task.CompletedTask;
    public bool HasStarted => recording is not null;

    // Raises the scheduler clock for the lifetime of a recording only.
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
    /// <summary>
    /// Paired with timeBeginPeriod in Record's finally, and only when the begin call returned 0
    /// (success).
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);

    public Recorder(AudioEngine audio) => this.audio = audio;

    /// <summary>
    /// Evaluated on every access, so each MakeProcess searches again. It throws when neither
    /// location has ffmpeg.exe.
    /// </summary>
    public static string FfmpegPath
    {
        get
        {
            // The bundled copy first, then the PATH.
            var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");
            if (File.Exists(bundled)) return bundled;
            var pathVariable = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Quotes around PATH entries are stripped. An empty entry makes Path.Combine return
            // just "ffmpeg.exe", which File.Exists resolves against the current directory.
            foreach (var p in pathVariable.Split(Path.PathSeparator))
            {
                var candidate = Path.Combine(p.Trim('"'), "ffmpeg.exe");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("録画用の ffmpeg.exe が見つかりません。配布フォルダを展開し直してください。");
        }
    }

    /// <summary>
    /// Both output streams are always redirected, so every caller must drain them, or ffmpeg can
    /// block on a full pipe. ArgumentList passes each argument without manual quoting.
    /// </summary>
    static Process MakeProcess(IEnumerable<string> args, bool stdin = false)
    {
        var startInfo = new ProcessStartInfo(FfmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
            RedirectStandardInput = stdin
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        return new() { StartInfo = startInfo };
    }

    /// <summary>
    /// Encodes one blank 640x360 frame with h264_nvenc to a null output, and a zero exit code means
    /// the GPU encoder works. A hang past 10 seconds kills the probe and counts as no GPU.
    /// </summary>
    static async Task<bool> HasNvenc()
    {
        using var probe = MakeProcess(["-hide_banner", "-loglevel", "error",
            "-f", "lavfi", "-i", "color=s=640x360", "-frames:v", "1",
            "-c:v", "h264_nvenc", "-f", "null", "-"]);
        probe.Start();
        // Both reads start before the wait so ffmpeg never stalls on a full output buffer.
        var err = probe.StandardError.ReadToEndAsync();
        var output = probe.StandardOutput.ReadToEndAsync();
        try { await probe.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10)); }
        catch { if (!probe.HasExited) probe.Kill(true); return false; }
        await Task.WhenAll(err, output);
        return probe.ExitCode == 0;
    }

    // A single, Windows-portable name without a directory or a Windows stream.
    internal static string NormalizeFileName(string? value)
    {
        // Null or blank input returns "", which StartAsync treats as a request for the generated
        // default name. For example, " Lecture.MP4 " becomes "Lecture".
        var name = (value ?? "").Trim();
        if (name.Length == 0) return "";
        if (name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // Checked after the extension is stripped, so an input of just ".mp4" is rejected as
        // empty.
        if (name.Length == 0 || name.Length > 180 || name.EndsWith('.') || name.EndsWith(' ') ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("ファイル名は180文字以内で入力してください。末尾の空白・ピリオドや、\\ / : * ? \" < > | は使えません。");
        // Only the part before the first dot is compared, so "con.notes" and "COM1.txt" are
        // reserved. "COM0" is not, because 0 is not in the digit list.
        var device = name.Split('.')[0].TrimEnd().ToUpperInvariant();
        bool reserved = device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$";
        reserved |= device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) &&
                    "123456789¹²³".Contains(device[3]);
        if (reserved) throw new InvalidOperationException("このファイル名はWindowsで予約されています。別の名前を入力してください。");
        return name;
    }

    /// <summary>
    /// Adds a counter until neither a file nor a folder has the name, e.g. "Talk.mp4", then "Talk
    /// (2).mp4", then "Talk (3).mp4". The check happens only at start, and FinalizeAsync checks
    /// again before moving.
    /// </summary>
    static string AvailableOutput(string folder, string name)
    {
        var path = Path.Combine(folder, name + ".mp4");
        for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(folder, $"{name} ({i}).mp4");
        return path;
    }

    public async Task StartAsync(RecordOptions options)
    {
        if (recording is not null)
            throw new InvalidOperationException("録画はすでに開始されています。");
        if (options.Width < 2 || options.Height < 2)
            throw new InvalidOperationException("録画する画面が見つかりません。");
        var requestedName = NormalizeFileName(options.FileName);   // Windows-safe now
        _ = FfmpegPath;                    // fail before beginning anything costly
        Directory.CreateDirectory(options.Folder);
        // The six GUID hex characters keep two sessions started in the same second in separate
        // folders.
        var id = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" +
                 Guid.NewGuid().ToString("N")[..6];
        SessionFolder = Path.Combine(options.Folder, ".incomplete", id);
        Directory.CreateDirectory(SessionFolder);
        Output = AvailableOutput(options.Folder,
            requestedName.Length == 0 ? "録画_" + id : requestedName);
        // session.json is written before any encoding, so FinalizeAsync can rebuild the output
        // path even if this process ends mid-recording.
        var metadata = new SessionInfo(options, Output);
        await File.WriteAllTextAsync(Path.Combine(SessionFolder, "session.json"),
            JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));
        bool gpu = await HasNvenc();
        EncoderName = gpu ? "NVIDIA GPU" : "CPU";
        // Continuations run asynchronously, so the code awaiting StartAsync never resumes inline
        // on the capture task.
        Fps = options.Fps; var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        recording = Task.Run(() => Record(options, gpu, ready));
        // Completes after the first frame reaches ffmpeg. If Record fails first, it rethrows that
        // exception here.
        await ready.Task;
    }

    /// <summary>
    /// Waits for the encoder to finish and for FinalizeAsync to run, so it can take as long as the
    /// final mux.
    /// </summary>
    public async Task StopAsync()
    {
        stop.Cancel();
        if (recording is not null) await recording;
    }

    async Task Record(RecordOptions o, bool gpu, TaskCompletionSource ready)
    {
        Process? process = null; FileStream? pcm = null; Task<string>? errorRead = null;
        // timeBeginPeriod returns 0 on success, and only then is the 1 ms period undone in
        // finally.
        bool highResolutionTimer = timeBeginPeriod(1) == 0;
        try
        {
            var video = Path.Combine(SessionFolder!, "video.mkv");
            var log = Path.Combine(SessionFolder!, "encoder.log");
            // bgr0 matches the byte order of a Format32bppArgb bitmap in memory, with the alpha
            // byte ignored.
            var args = new List<string> {
                "-hide_banner", "-loglevel", "warning", "-y",
                "-f", "rawvideo", "-pixel_format", "bgr0",
                "-video_size", $"{o.Width}x{o.Height}", "-framerate", o.Fps.ToString(),
                "-i", "pipe:0", "-an",
                // Some Windows displays report odd sizes; keep H.264 playable.
                // This only pads the right/bottom edge when needed by 4:2:0.
                "-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2",
                "-c:v", gpu ? "h264_nvenc" : "libx264" };
            // 18 is used for high quality and 23 otherwise. With NVENC, "-b:v 0" leaves the
            // constant-quality target in control of VBR.
            args.AddRange(gpu ? ["-preset", "p4", "-rc", "vbr",
                "-cq", o.HighQuality ? "18" : "23", "-b:v", "0"]
                              : ["-preset", "veryfast", "-crf", o.HighQuality ? "18" : "23"]);
            // Sets a keyframe every two seconds of frames, e.g. 60 at 30 fps.
            args.AddRange(["-pix_fmt", "yuv420p", "-g", (o.Fps * 2).ToString(),
                "-flush_packets", "1", video]);   // flush the video packet with each frame
            process = MakeProcess(args, true);
            process.Start();
            errorRead = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEndAsync();
            // Open the PCM file only after the video encoder has been started,
            // so a refused ffmpeg.exe cannot leave audio behind.
            if (o.WindowsAudio || o.DawAudio)
                pcm = new(Path.Combine(SessionFolder!, "audio.f32"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536);
            using var bitmap = new Bitmap(o.Width, o.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(bitmap);
            // One reused frame buffer, e.g. 1920x1080x4 = 8,294,400 bytes. Emit sends whatever it
            // holds, so a duplicate repeats the last capture.
            var pixels = new byte[o.Width * o.Height * 4];
            // epoch stays 0 until the first capture. audioFrames counts stereo sample frames
            // already written to audio.f32. checkedFrames is Frames at the last free-space check.
            long epoch = 0, audioFrames = 0, checkedFrames = 0;
            const int audioChunk = 4800;                    // 100 ms at 48 kHz
            var pipe = process.StandardInput.BaseStream;
            Running = true;

            // A write stalled for 15 seconds is cancelled and throws. Frames is incremented only
            // after the write succeeds.
            async Task Emit()
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await pipe.WriteAsync(pixels, timeout.Token);
                Frames++;
            }
            // Writes audio in chunks of at most 4800 frames until audioFrames reaches until. Each
            // chunk starts at the source position for the epoch plus what has already been
            // written.
            void MixAudio(long until)
            {
                if (pcm is null) return;
                while (audioFrames < until)
                {
                    int count = (int)Math.Min(audioChunk, until - audioFrames);
                    // A fresh zeroed interleaved stereo buffer (count*2 floats), so both sources
                    // can add into it.
                    var mix = new float[count * 2];
                    // The offset in milliseconds is multiplied by 48 to get 48 kHz frames, e.g. 20
                    // ms moves the read 960 frames earlier.
                    long at = audio.Daw.FrameAt(epoch) + audioFrames -
                              o.AudioOffsetMs * 48;
                    if (o.WindowsAudio) audio.SystemAudio.AddTo(mix, at, count, o.WindowsGain);
                    if (o.DawAudio) audio.Daw.AddTo(mix, at, count, o.DawGain);
                    for (int i = 0; i < mix.Length; i++)
                    {
                        // Counts each channel sample above full scale before clamping, so one loud
                        // stereo frame can add 2.
                        if (Math.Abs(mix[i]) > 1f) ClippedSamples++;
                        mix[i] = Math.Clamp(mix[i], -1f, 1f);
                    }
                    // Written as raw floats in native byte order, which FinalizeAsync reads back
                    // as f32le at 48 kHz with 2 channels.
                    pcm.Write(MemoryMarshal.AsBytes(mix.AsSpan()));
                    audioFrames += count;
                }
            }

            while (!stop.IsCancellationRequested)
            {
                // The first pass skips waiting and captures at once to set the epoch.
                if (epoch != 0)
                {
                    // The fixed timeline is the product clock. Wait until the
                    // next frame is due instead of capturing as fast as possible
                    // and relying on the encoder to discard the surplus.
                    var remaining = due();
                    while (remaining > 0 && !stop.IsCancellationRequested)
                    {
                        // Sleep only while the remainder is long, then spin for
                        // the final stretch so frames land near their deadline.
                        if (remaining > .0015)
                            Thread.Sleep(Math.Max(1, (int)(remaining * 1000) - 1));
                        else Thread.SpinWait(80);
                        remaining = due();
                    }
                    if (stop.IsCancellationRequested) break;
                    // The number of frames that should exist by now. Anything beyond Frames is a
                    // backlog.
                    var target = (long)(Stopwatch.GetElapsedTime(epoch).TotalSeconds * o.Fps);
                    // A backlog of more than 8 seconds (240 frames at 30 fps) ends the recording.
                    // The session folder stays, so it can be finalized later.
                    if (target - Frames > o.Fps * 8)
                        throw new IOException("画面取得が8秒以上停止しました。途中までの録画を残しています。");
                    while (Frames < target)
                    {
                        // Capture fell behind. Re-send the last frame so the
                        // timeline keeps its pace.
                        await Emit(); DuplicatedFrames++;
                        // Keeps audio written up to 24000 frames (half a second) behind the video,
                        // e.g. 300 frames at 30 fps gives 480000 − 24000 = 456000. The rest is
                        // written after stop.
                        MixAudio(Math.Max(0, Frames * TimelineAudio.Rate / o.Fps - 24000L));
                    }
                }
                var start = Stopwatch.GetTimestamp();
                graphics.CopyFromScreen(o.X, o.Y, 0, 0, bitmap.Size,
                CopyPixelOperation.SourceCopy);
                if (o.Cursor) NativeCursor.Draw(graphics, o.X, o.Y);
                var end = Stopwatch.GetTimestamp();
                // Timestamp the middle of the screen copy, not its start. This
                // corrects a large fixed offset caused by slow desktop capture.
                if (epoch == 0) EpochQpc = epoch = start + (end - start) / 2;
                // For a 32bpp bitmap the stride is width*4, so one flat copy fills pixels exactly.
                var data = bitmap.LockBits(new(0, 0, o.Width, o.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                }
                finally { bitmap.UnlockBits(data); }
                await Emit();
                // Stop at once if the encoder has gone away.
                if (process.HasExited)
                    throw new IOException("映像の保存処理が終了しました。encoder.log を確認してください。");
                // Releases StartAsync after the first emitted frame. Later calls do nothing.
                ready.TrySetResult();
                MixAudio(Math.Max(0, Frames * TimelineAudio.Rate / o.Fps - 24000L));
                // Every five seconds of frames, the audio file is flushed and free space is
                // checked. Recording stops below 512 MiB.
                if (Frames - checkedFrames >= o.Fps * 5)
                {
                    checkedFrames = Frames;
                    pcm?.Flush();
                    var storage = new DriveInfo(Path.GetPathRoot(o.Folder)!);
                    if (storage.AvailableFreeSpace < 512L * 1024 * 1024)
                        throw new IOException("保存先の空き容量が少なくなったため、録画を停止しました。");
                }
                // Seconds until the next frame is due.
                double due() => (double)Frames / o.Fps -
                    Stopwatch.GetElapsedTime(epoch).TotalSeconds;
            }
            // Closing stdin ends ffmpeg's input so it can finish the mkv. A wait longer than 30
            // seconds throws and goes to the catch.
            Running = false; Finishing = true;
            pipe.Close();
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var errors = await errorRead; await File.WriteAllTextAsync(log, errors); await stdout;
            if (process.ExitCode != 0)
                throw new IOException("映像を保存できませんでした。途中のファイルと encoder.log を残しています。");
            // The final MixAudio writes audio to the exact video length, e.g. 900 frames at 30 fps
            // gives 1,440,000 frames.
            await Task.Delay(550);
            MixAudio(Frames * TimelineAudio.Rate / o.Fps);
            pcm?.Dispose(); pcm = null;
            // If this throws, the session folder stays intact and can be finalized again later.
            await FinalizeAsync(SessionFolder!, KeepTemporaryFiles);
        }
        catch (Exception exception)
        {
            // TrySetException affects StartAsync only when it fails before the first frame. After
            // that, Error is the only report.
            Error = exception.Message; ready.TrySetException(exception);
            if (process is not null && !process.HasExited)
            {
                try
                {
                    // Closing input lets ffmpeg close the mkv properly. The process is killed only
                    // if it does not exit within 5 seconds.
                    process.StandardInput.Close();
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch { try { process.Kill(true); } catch { } }
            }
            // FfmpegPath can fail before either process is assigned.
            if (errorRead is not null && errorRead.IsCompletedSuccessfully && SessionFolder is not null)
                await File.WriteAllTextAsync(Path.Combine(SessionFolder, "encoder.log"), errorRead.Result);
        }
        finally
        {
            if (highResolutionTimer) timeEndPeriod(1);
            pcm?.Dispose();
            process?.Dispose(); Running = false; Finishing = false;
            // Releases StartAsync in every case, including a stop before the first frame or a
            // start failure with no exception set.
            ready.TrySetResult();
        }
    }

    /// <summary>
    /// Static and driven only by the folder's files, so it serves both a normal stop and the
    /// re-saving of an unfinished session.
    /// </summary>
    public static async Task<string> FinalizeAsync(string folder, bool keepTemporary = false)
    {
        var info = JsonSerializer.Deserialize<SessionInfo>(
            await File.ReadAllTextAsync(Path.Combine(folder, "session.json"))) ??
            throw new IOException("録画情報を読めませんでした。");
        var video = Path.Combine(folder, "video.mkv");
        var pcm = Path.Combine(folder, "audio.f32");
        if (!File.Exists(video)) throw new IOException("復元できる映像がありません。");
        if (File.Exists(info.Output)) throw new IOException("保存先に同名の動画があるため、上書きを中止しました。");
        // Write under a neutral name first, then move it to its final name only
        // after success, so a failed encode can never leave a half-named file.
        var pending = Path.Combine(folder, "finished.mp4");
        var args = new List<string> { "-hide_banner", "-loglevel", "warning", "-y", "-i", video };
        // At least 8 bytes, meaning one stereo float frame, before audio is muxed. Otherwise the
        // MP4 has video only.
        if (File.Exists(pcm) && new FileInfo(pcm).Length >= 8)
            args.AddRange(["-f", "f32le", "-ar", "48000",
                "-ac", "2", "-i", pcm, "-map", "0:v:0", "-map", "1:a:0",
                "-af", "apad", "-c:a", "aac", "-b:a", "256k", "-shortest"]);
        else args.AddRange(["-map", "0:v:0", "-an"]);
        // Copies the video stream without re-encoding. faststart moves the index to the front of
        // the file.
        args.AddRange(["-c:v", "copy", "-movflags", "+faststart", pending]);
        using var process = MakeProcess(args);
        process.Start();
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        var errors = await stderr;
        await stdout;
        await File.WriteAllTextAsync(Path.Combine(folder, "finalize.log"), errors);
        // An output under 1024 bytes is treated as a failed encode even with exit code 0.
        if (process.ExitCode != 0 || !File.Exists(pending) || new FileInfo(pending).Length < 1024)
            throw new IOException("MP4への保存に失敗しました。未完了の録画から再保存できます。");
        File.Move(pending, info.Output);
        if (keepTemporary) return info.Output;
        // Cleanup is best effort, and the non-recursive folder delete leaves the folder whenever
        // any file remains.
        foreach (var name in new[] { "video.mkv", "audio.f32", "encoder.log", "finalize.log", "session.json" })
        {
            try { File.Delete(Path.Combine(folder, name)); } catch { }
        }
        try { Directory.Delete(folder, false); } catch { }
        return info.Output;
    }
}

/// <summary>
/// Paints the current mouse cursor into the captured bitmap at its on-screen position.
/// </summary>
internal static class NativeCursor
{
    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO { public int Size, Flags; public nint Cursor; public POINT Position; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct ICONINFO { public bool IsIcon; public int XHotspot, YHotspot; public nint Mask, Color; }
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(nint cursor, out ICONINFO info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, int step, nint brush, int flags);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);

    public static void Draw(Graphics graphics, int x, int y)
    {
        var info = new CURSORINFO { Size = Marshal.SizeOf<CURSORINFO>() };
        ICONINFO icon = default;
        // Flag bit 1 means the cursor is showing. A hidden cursor or a failed query draws nothing.
        if (!GetCursorInfo(ref info) || (info.Flags & 1) == 0 || !GetIconInfo(info.Cursor, out icon)) return;
        try
        {
            var dc = graphics.GetHdc();
            try
            {
                // Converts screen coordinates to bitmap coordinates, e.g. cursor (500,300), origin
                // (100,50) and hotspot (4,2) give (396,248). Flag 3 draws image and mask at the
                // default size.
                DrawIconEx(dc, info.Position.X - x - icon.XHotspot,
                    info.Position.Y - y - icon.YHotspot, info.Cursor, 0, 0, 0,
                    nint.Zero, 3);
            }
            finally { graphics.ReleaseHdc(dc); }
        }
        finally
        {
            // GetIconInfo creates these bitmaps for the caller, so both are deleted here.
            if (icon.Mask != nint.Zero) DeleteObject(icon.Mask);
            if (icon.Color != nint.Zero) DeleteObject(icon.Color);
        }
    }
}
