/*
 * Runs one of four startup modes chosen by command-line flags. A headless record test captures the
 * primary screen with optional loopback and DAW audio, then writes result.json or error.txt. A
 * recovery mode finalizes an interrupted recording folder. Otherwise the main window opens,
 * optionally to save a PNG snapshot of itself or to run its scripted UI recording test. Normal
 * launches first claim a session-wide named mutex so that only one interactive copy runs.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FrameNote;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole process lifetime and released in OnExit, so a second launch sees the name
    /// as owned.
    /// </summary>
    private System.Threading.Mutex? instance;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Expected arguments are the test flag, a seconds count in the second position, an
        // optional output folder in the third, then any of --system, --daw, --test-tone, --fps60
        // and --keep-work.
        if (e.Args.Contains("--record-test"))
        {
            // No window is opened in this mode, so the process ends only through the Shutdown call
            // below, which carries the chosen exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var code = 1;
            // Created before the try block so that error.txt can still be written if parsing or
            // capture fails.
            var output = e.Args.Length > 2 && !e.Args[2].StartsWith("--") ? Path.GetFullPath(e.Args[2]) : Path.GetFullPath("test-output");
            Directory.CreateDirectory(output);
            try
            {
                var seconds = int.Parse(e.Args[1]);
                using var audio = new AudioEngine();
                var system = e.Args.Contains("--system");
                var daw = e.Args.Contains("--daw");
                NAudio.Wave.WaveOutEvent? tone = null;
                if (system)
                {
                    // Devices() puts the default playback endpoint first, so the loopback capture
                    // listens to the device the test tone plays on.
                    var device = AudioEngine.Devices().First();
                    await audio.SetSystemDeviceAsync(device.Id);
                    if (e.Args.Contains("--test-tone"))
                    {
                        // DeviceNumber -1 plays on the default output, giving the loopback capture
                        // a quiet 880 Hz sine to record.
                        tone = new() { DeviceNumber = -1, DesiredLatency = 100 };
                        tone.Init(new NAudio.Wave.SampleProviders.SampleToWaveProvider16(new NAudio.Wave.SampleProviders.SignalGenerator(48000, 2) { Frequency = 880, Gain = .02, Type = NAudio.Wave.SampleProviders.SignalGeneratorType.Sin }));
                        tone.Play();
                    }
                }
                if (daw)
                {
                    // Polls every 100 ms for up to 10 seconds, because the plugin has to publish a
                    // block first.
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    while (!audio.DawConnected && wait.Elapsed.TotalSeconds < 10) await Task.Delay(100);
                    if (!audio.DawConnected) throw new IOException("DAW test source not connected");
                }
                var screen = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
                var recorder = new Recorder(audio) { KeepTemporaryFiles = e.Args.Contains("--keep-work") };
                await recorder.StartAsync(new(screen.X, screen.Y, screen.Width, screen.Height, e.Args.Contains("--fps60") ? 60 : 30, system, daw, 1, 1, 0, output, true, false, null));
                await Task.Delay(seconds * 1000);
                await recorder.StopAsync(); tone?.Stop(); tone?.Dispose();
                // Counters from both the recorder and the audio engine are gathered here so that a
                // test run can check frame drops, clipping and audio gaps in one file.
                var result = new { recorder.Output, recorder.Error, recorder.Frames, recorder.EpochQpc, recorder.DuplicatedFrames, recorder.Seconds, recorder.ClippedSamples, recorder.EncoderName, audio.LostBlocks, DawDiscontinuities = audio.Daw.Discontinuities, WindowsError = audio.SystemError };
                await File.WriteAllTextAsync(Path.Combine(output, "result.json"), System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // Exit code is 0 only when capture finished without a recorder error; any
                // exception leaves it at 1.
                code = recorder.Error is null ? 0 : 1;
            }
            catch (Exception ex)
            {
                await File.WriteAllTextAsync(Path.Combine(output, "error.txt"), ex.ToString());
            }
            Shutdown(code);
            return;
        }
        if (e.Args.Contains("--recover"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The second argument is the folder of the interrupted recording; failures are shown
            // in a message box and give exit code 1.
            try { await Recorder.FinalizeAsync(Path.GetFullPath(e.Args[1]), false); Shutdown(0); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "復元できませんでした"); Shutdown(1); }
            return;
        }
        // Snapshot and UI-test modes skip the single-instance check so they can run beside a copy
        // that is already open.
        if (!e.Args.Contains("--ui-snapshot") && !e.Args.Contains("--ui-record-test"))
        {
            // The Local\ prefix limits the name to the current logon session; the creator owns the
            // mutex at once, so owns is false exactly when another copy holds it.
            instance = new System.Threading.Mutex(true, @"Local\FrameNote.Recorder.Instance", out var owns);
            if (!owns)
            {
                MessageBox.Show("FrameNoteはすでに起動しています。タスクバーから開いてください。", "FrameNote");
                Shutdown();
                return;
            }
        }
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (e.Args.Contains("--ui-snapshot"))
        {
            // Fixed delay before capture so that the window has shown and laid out its contents.
            await Task.Delay(1600);
            window.UpdateLayout();
            // Renders at 96 DPI at the window's layout size, so the PNG has exactly ActualWidth by
            // ActualHeight pixels.
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.GetFullPath(e.Args[1]))) encoder.Save(stream);
            window.Close();
        }
        if (e.Args.Contains("--ui-record-test"))
        {
            await Task.Delay(1200);
            var code = 0;
            try { await window.RunUiTestAsync(Path.GetFullPath(e.Args[1])); }
            catch (Exception ex) { code = 1; Directory.CreateDirectory(e.Args[1]); await File.WriteAllTextAsync(Path.Combine(e.Args[1], "ui-error.txt"), ex.ToString()); }
            // The window closes in two passes (OnClosing); once it has closed, the process ends
            // with the test's code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.Closed += (_, _) => Shutdown(code);
            window.Close();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        base.OnExit(e);
    }
}
