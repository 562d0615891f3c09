/*
 * Connects the window's screen, audio and file settings to a Recorder and an AudioEngine. The
 * button, the tray menu and the global hotkey all call ToggleAsync, which starts a session or
 * stops it. The busy flag spans starting, recording, saving and recovery. Finish runs once per
 * session, whether it is reached from the stop path or from the 100 ms timer noticing completion.
 * Settings are read in Initialize before loaded becomes true, and written as JSON under local app
 * data. Closing takes two passes: the first is cancelled while recording stops and resources are
 * disposed, and the second is let through.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace FrameNote;

public partial class MainWindow : Window {
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    /// <summary>
    /// Owned by the window, shared with every Recorder created here, and disposed only in
    /// OnClosing.
    /// </summary>
    private readonly AudioEngine audio = new();
    /// <summary>
    /// Created in the constructor and disposed on close; its menu handlers reach the window through
    /// the Dispatcher.
    /// </summary>
    private readonly Forms.NotifyIcon tray;
    private readonly System.Windows.Threading.DispatcherTimer timer = new() {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    /// <summary>
    /// Lets only one UpdateSystem run at a time, so checkbox events, device changes and the start
    /// path never switch the capture device concurrently; activeDevice is read and written only
    /// while it is held.
    /// </summary>
    private readonly SemaphoreSlim deviceGate = new(1, 1);
    private readonly string settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FrameNote", "settings.json");
    /// <summary>
    /// Holds the latest session and is replaced on every start; it is cleared first so Tick and
    /// OnClosing never act on the previous session while a new one is being prepared.
    /// </summary>
    private Recorder? recorder;
    /// <summary>
    /// Becomes true only after saved settings are applied, so the Checked and SelectionChanged
    /// events raised while restoring them are ignored.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// True from the start of ToggleAsync or Recover until Finish, a failed start, or the end of
    /// recovery; while it is true, a toggle can only stop a running recorder.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once the close sequence begins; it stops Finish from restoring the window and blocks a
    /// second close attempt from repeating the shutdown.
    /// </summary>
    private bool closing;
    private bool allowClose;
    /// <summary>
    /// Guards Finish so it runs once per session even though ToggleAsync and Tick can both reach
    /// it.
    /// </summary>
    private bool observedCompletion;
    private string? lastOutput;
    private nint hwnd;
    private const int HotkeyId = 0x399;
    /// <summary>
    /// The device id last applied successfully; it is null when Windows sound is off or after a
    /// failure, so the next UpdateSystem tries again.
    /// </summary>
    private string? activeDevice;

    public MainWindow() {
        InitializeComponent();
        // Uses the icon associated with the running executable, and falls back to the generic
        // application icon when none is found.
        tray = new Forms.NotifyIcon {
            Text = "FrameNote — 画面収録",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Visible = true
        };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("FrameNoteを開く", null, (_, _) => Dispatcher.Invoke(Restore));
        menu.Items.Add("録画を開始 / 停止", null, async (_, _) => await Dispatcher.InvokeAsync(ToggleAsync));
        menu.Items.Add("終了", null, (_, _) => Dispatcher.Invoke(Close));
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(Restore);
        Loaded += Initialize;
        Closing += OnClosing;
        timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// Runs on Loaded because the window handle exists only then. If hotkey registration fails, the
    /// label says so and the on-screen button still works. Screens are numbered in enumeration
    /// order and the first is selected.
    /// </summary>
    private async void Initialize(object sender, RoutedEventArgs e) {
        hwnd = new WindowInteropHelper(this).Handle;
        if (!RegisterHotKey(hwnd, HotkeyId, 0x4006, 0x78))
            ShortcutLabel.Text = "ショートカット使用中：画面のボタンで操作できます";
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        SetWindowDisplayAffinity(hwnd, 0x00000011);
        foreach (var screen in Forms.Screen.AllScreens) {
            Rectangle b = screen.Bounds;
            ScreenChoice.Items.Add(new DisplayItem(
                $"画面 {ScreenChoice.Items.Count + 1} · {b.Width} × {b.Height}" +
                (screen.Primary ? "（メイン）" : ""), b));
        }
        ScreenChoice.SelectedIndex = 0;
        // Default save folder is "output" beside the parent of the application directory; saved
        // settings may replace it.
        FolderText.Text = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "output"));
        try {
            foreach (var device in AudioEngine.Devices())
                DeviceChoice.Items.Add(device);
            DeviceChoice.SelectedIndex = DeviceChoice.Items.Count > 0 ? 0 : -1;
            if (File.Exists(settingsPath)) {
                var settings = JsonSerializer.Deserialize<Preferences>(
                    File.ReadAllText(settingsPath));
                if (settings is not null) {
                    FolderText.Text = settings.Folder;
                    WindowsCheck.IsChecked = settings.Windows;
                    DawCheck.IsChecked = settings.Daw;
                    // Clamped to 0..1 to match the two combo entries, so a saved 5 selects index
                    // 1.
                    FpsChoice.SelectedIndex = Math.Clamp(settings.Fps, 0, 1);
                    QualityChoice.SelectedIndex = Math.Clamp(settings.Quality, 0, 1);
                    CursorCheck.IsChecked = settings.Cursor;
                    MinimizeCheck.IsChecked = settings.Minimize;
                    WindowsGain.Value = settings.WindowsGain;
                    DawGain.Value = settings.DawGain;
                    OffsetText.Text = settings.Offset;
                    FileNameText.Text = settings.FileName ?? "";
                    // A saved device is selected only if it is still listed; otherwise the first
                    // device stays selected.
                    foreach (var item in DeviceChoice.Items.Cast<AudioDevice>())
                        if (item.Id == settings.Device) DeviceChoice.SelectedItem = item;
                }
            }
        } catch (Exception error) {
            // Any failure while listing devices or reading settings leaves the defaults in place
            // and only reports the message.
            MessageLabel.Text = "設定の読み込み：" + error.Message;
        }
        // Set after restoring settings so one UpdateSystem below applies the final state instead
        // of one switch per restored control.
        loaded = true;
        timer.Start();
        await UpdateSystem();
        UpdateRecovery();
    }

    /// <summary>
    /// Toggles only on the hotkey message carrying this window's id, without awaiting; start errors
    /// are caught inside ToggleAsync. Every other message is left unhandled.
    /// </summary>
    private nint WndProc(nint h, int message, nint w, nint l, ref bool handled) {
        const int hotkey = 0x0312;
        if (message == hotkey && w.ToInt32() == HotkeyId) {
            _ = ToggleAsync();
            handled = true;
        }
        return nint.Zero;
    }

    private void Restore() {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private async void SourceChanged(object sender, RoutedEventArgs e) {
        if (loaded && !busy) await UpdateSystem();
    }

    private async void DeviceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        if (loaded && !busy) await UpdateSystem();
    }

    private async Task UpdateSystem() {
        await deviceGate.WaitAsync();
        try {
            // Null when the Windows-sound box is off, so that state is passed to the engine as
            // null.
            string? device = WindowsCheck.IsChecked == true
                ? (DeviceChoice.SelectedItem as AudioDevice)?.Id : null;
            DeviceChoice.IsEnabled = WindowsCheck.IsChecked == true && !busy;
            // Skips the switch when the same id is already applied and capture is running; the
            // same id with capture stopped is opened again.
            if (device == activeDevice && (device is null || audio.SystemRunning))
                return;
            await audio.SetSystemDeviceAsync(device);
            activeDevice = device;
        } catch (Exception error) {
            // Cleared so the next call does not match and retries the device.
            activeDevice = null;
            WindowsStatus.Text = "音声を開けません：" + error.Message;
        } finally {
            deviceGate.Release();
        }
    }

    private async void ToggleRecording(object sender, RoutedEventArgs e) => await ToggleAsync();

    /// <summary>
    /// While busy, a call stops a running recorder and finishes; during preparation or saving it
    /// does nothing. A start validates in order: Windows audio running, DAW connected, offset,
    /// screen. The first failure re-enables the controls and shows its message.
    /// </summary>
    private async Task ToggleAsync() {
        if (busy) {
            if (recorder?.Running == true) {
                RecordButton.IsEnabled = false;
                RecordButton.Content = "保存しています…";
                await recorder.StopAsync();
                Finish();
            }
            return;
        }
        busy = true;
        recorder = null;
        SetControls(false);
        RecordButton.IsEnabled = false;
        try {
            await UpdateSystem();
            if (WindowsCheck.IsChecked == true && !audio.SystemRunning)
                throw new InvalidOperationException("Windows音声を取得できません。再生デバイスを選び直すか、Windowsの音をオフにしてください。");
            if (DawCheck.IsChecked == true && !audio.DawConnected)
                throw new InvalidOperationException("DAW音声が届いていません。FrameNote Bridgeをメイン出力に挿し、DAWを再生して接続を確認してください。");
            // Accepts whole numbers from -500 to 500: "120" passes, while "600" or "1.5" are
            // rejected.
            if (!int.TryParse(OffsetText.Text, out int offset) || offset is < -500 or > 500)
                throw new InvalidOperationException("音声のタイミングは -500〜500 ms の整数で入力してください。");
            var screen = (ScreenChoice.SelectedItem as DisplayItem)
                ?? throw new InvalidOperationException("録画する画面を選んでください。");
            // Index 1 means 60 fps, anything else 30. Sliders run 0 to 200 and become a
            // multiplier, so 150 gives 1.5. The folder is made absolute.
            var options = new RecordOptions(
                screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height,
                FpsChoice.SelectedIndex == 1 ? 60 : 30,
                WindowsCheck.IsChecked == true, DawCheck.IsChecked == true,
                (float)WindowsGain.Value / 100, (float)DawGain.Value / 100,
                offset, Path.GetFullPath(FolderText.Text), CursorCheck.IsChecked == true,
                QualityChoice.SelectedIndex == 1, FileNameText.Text);
            // Preferences are written only once every check has passed.
            SavePreferences();
            RecordButton.Content = "準備しています…";
            StateLabel.Text = "開始準備";
            MessageLabel.Text = "録画を準備しています。";
            OpenOutputButton.Visibility = Visibility.Collapsed;
            observedCompletion = false;
            recorder = new Recorder(audio);
            await recorder.StartAsync(options);
            RecordButton.IsEnabled = true;
            RecordButton.Content = "■  録画を停止";
            RecordButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 151, 141));
            MessageLabel.Text = recorder.EncoderName + "で録画中。停止するとMP4を保存します。";
            if (MinimizeCheck.IsChecked == true) WindowState = WindowState.Minimized;
        } catch (Exception error) {
            busy = false;
            SetControls(true);
            RecordButton.IsEnabled = true;
            RecordButton.Content = "●  録画を開始";
            StateLabel.Text = "設定を確認";
            MessageLabel.Text = error.Message;
        }
    }

    /// <summary>
    /// Shows the session folder on error so the partial files can be found for recovery. On success
    /// it adds warnings for any clipped samples, and for duplicated frames above one twentieth of
    /// all frames; with integer division, 1800 frames allow up to 90 duplicates.
    /// </summary>
    private void Finish() {
        if (observedCompletion) return;
        observedCompletion = true;
        busy = false;
        SetControls(true);
        RecordButton.IsEnabled = true;
        RecordButton.Content = "●  録画を開始";
        RecordButton.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(120, 225, 193));
        if (recorder?.Error is not null) {
            StateLabel.Text = "保存を確認";
            MessageLabel.Text = recorder.Error + "\n途中のファイル：" + recorder.SessionFolder;
        } else if (recorder?.Output is not null) {
            StateLabel.Text = "保存しました";
            lastOutput = recorder.Output;
            MessageLabel.Text = Path.GetFileName(lastOutput);
            if (recorder.ClippedSamples > 0)
                MessageLabel.Text += "\n一部の音量が上限に達しました。次回は録音音量を下げてください。";
            if (recorder.DuplicatedFrames > recorder.Frames / 20)
                MessageLabel.Text += "\n画面取得が追いつかない区間がありました。負荷を下げると改善します。";
            OpenOutputButton.Visibility = Visibility.Visible;
        }
        // Re-checked because a failed session can leave files under .incomplete.
        UpdateRecovery();
        if (!closing) Restore();
    }

    private void SetControls(bool enabled) {
        foreach (var control in new System.Windows.Controls.Control[] {
            ScreenChoice, FpsChoice, QualityChoice, CursorCheck, MinimizeCheck,
            WindowsCheck, DawCheck, DeviceChoice, WindowsGain, DawGain,
            FolderButton, FileNameText, OffsetText, RecoverButton })
            control.IsEnabled = enabled;
        // Set after the loop so the device list stays disabled while Windows sound is off, even
        // when the other controls are enabled.
        DeviceChoice.IsEnabled = enabled && WindowsCheck.IsChecked == true;
    }

    /// <summary>
    /// Meters read 0 for a source that is turned off.
    /// </summary>
    private void Tick() {
        WindowsMeter.Value = WindowsCheck.IsChecked == true ? audio.SystemAudio.LivePeak : 0;
        DawMeter.Value = DawCheck.IsChecked == true ? audio.Daw.LivePeak : 0;
        WindowsStatus.Text = WindowsCheck.IsChecked != true ? "録音しません"
            : audio.SystemError is not null ? "取得できません：" + audio.SystemError
            : audio.SystemRunning ? "選択した再生デバイスを録音します" : "音声デバイスを確認してください";
        DawStatus.Text = audio.DawConnected ? $"接続済み · {audio.DawRate:N0} Hz" +
            (DawCheck.IsChecked == true ? "" : " · 録音はオフ") : "未接続 · プラグインを挿してDAWを再生してください";
        DawStatus.Foreground = audio.DawConnected
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 228, 197))
            : (System.Windows.Media.Brush)FindResource("Muted");
        if (recorder is not null) {
            var duration = TimeSpan.FromSeconds(recorder.Seconds);
            // Uses total hours, so 3725 seconds shows 01:02:05 and a run past a day keeps counting
            // hours.
            TimerLabel.Text = $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
            if (recorder.Running) StateLabel.Text = "● 録画中";
            if (recorder.Finishing) {
                StateLabel.Text = "保存中";
                RecordButton.Content = "保存しています…";
                RecordButton.IsEnabled = false;
            }
            // Catches a session that completes without going through ToggleAsync's stop path;
            // observedCompletion keeps it from finishing twice.
            if (busy && recorder.HasStarted && recorder.Completion.IsCompleted && !observedCompletion) Finish();
        }
        tray.Text = (recorder?.Running == true) ? "FrameNote 録画中 " + TimerLabel.Text : "FrameNote — 画面収録";
    }

    private void ChooseFolder(object sender, RoutedEventArgs e) {
        using var dialog = new Forms.FolderBrowserDialog {
            Description = "録画の保存先",
            UseDescriptionForTitle = true,
            SelectedPath = FolderText.Text
        };
        if (dialog.ShowDialog() == Forms.DialogResult.OK) {
            FolderText.Text = dialog.SelectedPath;
            SavePreferences();
            UpdateRecovery();
        }
    }

    /// <summary>
    /// Shows the button when any session.json exists at any depth under the folder's .incomplete
    /// directory.
    /// </summary>
    private void UpdateRecovery() {
        string incomplete = Path.Combine(FolderText.Text, ".incomplete");
        RecoverButton.Visibility = Directory.Exists(incomplete) &&
            Directory.EnumerateFiles(incomplete, "session.json", SearchOption.AllDirectories).Any()
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Passes the directory of the chosen session.json to FinalizeAsync. Busy stays set with no
    /// recorder, so a toggle during recovery does nothing. The finally block re-enables the
    /// controls whether or not recovery succeeds.
    /// </summary>
    private async void Recover(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog {
            Title = "未完了の録画フォルダ内の session.json を選択",
            InitialDirectory = Path.Combine(FolderText.Text, ".incomplete"),
            Filter = "録画情報|session.json"
        };
        if (dialog.ShowDialog() != true) return;
        busy = true;
        recorder = null;
        SetControls(false);
        RecordButton.IsEnabled = false;
        StateLabel.Text = "復元中";
        try {
            lastOutput = await Recorder.FinalizeAsync(Path.GetDirectoryName(dialog.FileName)!, false);
            StateLabel.Text = "保存しました";
            MessageLabel.Text = Path.GetFileName(lastOutput);
            OpenOutputButton.Visibility = Visibility.Visible;
        } catch (Exception error) {
            StateLabel.Text = "保存を確認";
            MessageLabel.Text = error.Message;
        } finally {
            busy = false;
            SetControls(true);
            RecordButton.IsEnabled = true;
            UpdateRecovery();
        }
    }

    private void OpenOutput(object sender, RoutedEventArgs e) {
        // Opens Explorer with the saved file selected; nothing happens if the file is gone.
        if (lastOutput is not null && File.Exists(lastOutput))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", $"/select,\"{lastOutput}\"") { UseShellExecute = true });
    }

    private void OpenHelp(object sender, RoutedEventArgs e) {
        string help = Path.Combine(AppContext.BaseDirectory, "使い方.html");
        if (File.Exists(help))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(help) { UseShellExecute = true });
    }

    private void SavePreferences() {
        // Nothing is written when any command-line argument begins with "--ui-". A write failure
        // is only shown in the message line.
        if (Environment.GetCommandLineArgs().Any(a => a.StartsWith("--ui-"))) return;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            var settings = new Preferences(FolderText.Text,
                (DeviceChoice.SelectedItem as AudioDevice)?.Id, WindowsCheck.IsChecked == true,
                DawCheck.IsChecked == true, FpsChoice.SelectedIndex, QualityChoice.SelectedIndex,
                CursorCheck.IsChecked == true, MinimizeCheck.IsChecked == true,
                WindowsGain.Value, DawGain.Value, OffsetText.Text, FileNameText.Text);
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings));
        } catch (Exception error) {
            MessageLabel.Text = "設定を保存できませんでした：" + error.Message;
        }
    }

    /// <summary>
    /// The first pass cancels the close. It refuses while a start or recovery is in progress, waits
    /// for any unfinished recording to stop, then saves settings and releases the timer, hotkey,
    /// tray and audio.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
        if (allowClose) return;
        e.Cancel = true;
        if (closing) return;
        if (busy && (recorder is null || !recorder.HasStarted)) {
            MessageLabel.Text = "現在の処理が終わってから閉じてください。";
            return;
        }
        closing = true;
        if (recorder is not null && !recorder.Completion.IsCompleted) {
            StateLabel.Text = "保存中";
            await recorder.StopAsync();
        }
        SavePreferences();
        timer.Stop();
        UnregisterHotKey(hwnd, HotkeyId);
        tray.Dispose();
        audio.Dispose();
        allowClose = true;
        // Queued rather than called directly, because WPF does not allow Close to be called again
        // from inside its own Closing handler; allowClose lets that second pass through.
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Drives the window through two recordings with both audio sources off. The first must save
    /// under the exact custom name, and the second must save separately with " (2)" appended. Any
    /// mismatch throws with the current message; on success it writes ui-result.json into the
    /// folder.
    /// </summary>
    internal async Task RunUiTestAsync(string folder) {
        FolderText.Text = folder;
        WindowsCheck.IsChecked = false; DawCheck.IsChecked = false; MinimizeCheck.IsChecked = false;
        FileNameText.Text = "名前の確認.mp4";
        await ToggleAsync();
        if (recorder?.Running != true || !busy) throw new Exception("UI start did not reach recording: " + MessageLabel.Text);
        await Task.Delay(3200);
        await ToggleAsync();
        if (busy || recorder.Error is not null || lastOutput is null || !File.Exists(lastOutput))
            throw new Exception("UI stop did not save: " + MessageLabel.Text);
        string first = lastOutput;
        if (Path.GetFileName(first) != "名前の確認.mp4") throw new Exception("Custom filename failed");
        await ToggleAsync();
        if (recorder?.Running != true) throw new Exception("Second UI recording did not start");
        await Task.Delay(2100);
        await ToggleAsync();
        if (busy || recorder.Error is not null || lastOutput == first)
            throw new Exception("Second UI recording did not save independently");
        if (Path.GetFileName(lastOutput) != "名前の確認 (2).mp4") throw new Exception("Duplicate filename failed");
        await File.WriteAllTextAsync(Path.Combine(folder, "ui-result.json"),
            JsonSerializer.Serialize(new { passed = true, first, second = lastOutput }));
    }

    private sealed record DisplayItem(string Name, Rectangle Bounds) {
        /// <summary>
        /// The combo box shows this name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// FileName defaults to null, so a settings file without that field still deserializes;
    /// Initialize turns null into an empty name.
    /// </summary>
    private sealed record Preferences(string Folder, string? Device, bool Windows, bool Daw,
        int Fps, int Quality, bool Cursor, bool Minimize, double WindowsGain,
        double DawGain, string Offset, string? FileName = null);
}
