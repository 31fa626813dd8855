// Keys arrive on the hook's thread; what touches WinForms is posted to _ui.
using System.Drawing;
using System.Windows.Forms;

namespace Speakpad;

/// <summary>
/// The keyboard hook feeds OnKey, which tracks the trigger and posts StartDictation and
/// StopDictationAsync to the UI thread, where recording, transcription, optional cleanup and typing
/// happen in turn.
/// </summary>
sealed class TrayApp : ApplicationContext
{
    readonly SynchronizationContext _ui;
    readonly NotifyIcon _tray;
    readonly KeyboardHook _hook;
    SettingsForm? _settingsForm;
    /// <summary>
    /// When set, the next key press becomes the new trigger instead of driving dictation.
    /// </summary>
    Action<int>? _capture;
    /// <summary>
    /// _held stops key auto-repeat from restarting dictation; _cancelled makes the release skip
    /// transcription after another key was pressed or the start failed.
    /// </summary>
    bool _held, _cancelled;

    public Settings Settings { get; } = Settings.Load();
    public LicenseManager License { get; } = new();
    public Transcriber Transcriber { get; } = new();
    public Recorder Recorder { get; } = new();
    public string StatusText { get; private set; } = "";
    public event Action? StatusChanged;

    public TrayApp()
    {
        // Installed before anything is posted or any Progress is created, so Progress callbacks
        // and _ui posts run on this thread.
        SynchronizationContext.SetSynchronizationContext(_ui = new WindowsFormsSynchronizationContext());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Settings…", null, (_, _) => ShowSettings());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _tray = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = "Speakpad",
            ContextMenuStrip = menu, Visible = true,
        };
        _hook = new KeyboardHook(OnKey);
        // Not awaited; LoadModelAsync catches its own errors and reports them through the status.
        _ = LoadModelAsync();
    }

    public void ShowSettings()
    {
        // One form is created on first use and reused by later calls.
        _settingsForm ??= new SettingsForm(this);
        _settingsForm.Show();
        _settingsForm.Activate();
    }

    public void Quit()
    {
        // The hook goes first so no more keys arrive while the recorder and transcriber are torn
        // down.
        _hook.Dispose();
        Recorder.Dispose();
        Transcriber.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        _settingsForm?.Dispose();
        ExitThread();
    }

    /// <summary>
    /// With the default trigger 0xA3 this reads "Ready – hold Right Ctrl to dictate".
    /// </summary>
    string ReadyText => $"Ready – hold {KeyNames.Name(Settings.TriggerVk)} to dictate";

    void SetStatus(string text) { StatusText = text; StatusChanged?.Invoke(); }

    public async Task LoadModelAsync()
    {
        try
        {
            await Transcriber.LoadAsync(ModelChoice.ById(Settings.Model), new Progress<string>(SetStatus));
            SetStatus(ReadyText);
        }
        catch (Exception e)
        {
            SetStatus("Couldn't load the speech model: " + e.Message);
        }
    }

    public void CaptureHotkey(Action<int> done) => _capture = done;

    public void CancelHotkeyCapture() => _capture = null;

    internal bool OnKey(int vk, bool down)
    {
        // Capture takes the next key-down, saves it as the trigger unless it is Esc, reports it to
        // the callback either way and swallows it; key-ups pass through meanwhile.
        if (_capture is { } done)
        {
            if (!down) return false;
            _capture = null;
            if (vk != 0x1B) { Settings.TriggerVk = vk; Settings.Save(); }
            done(vk);
            return true;
        }
        if (vk != Settings.TriggerVk)
        {
            // Any other key pressed during a hold cancels once: the recording is stopped and
            // thrown away, and the release no longer transcribes.
            if (down && _held && !_cancelled)
            {
                _cancelled = true;
                _ui.Post(_ => _ = StopDictationAsync(false), null);
            }
            return false;
        }
        if (down && !_held)
        {
            _held = true;
            _cancelled = false;
            _ui.Post(_ => StartDictation(), null);
        }
        else if (!down && _held)
        {
            _held = false;
            if (!_cancelled) _ui.Post(_ => _ = StopDictationAsync(true), null);
        }
        // Trigger events are swallowed unless the trigger is a modifier, which still reaches other
        // programs.
        return !KeyNames.PassesThrough(vk);
    }

    void StartDictation()
    {
        // An expired licence marks the hold cancelled, so nothing is recorded or transcribed.
        if (License.Status is not (LicenseManager.State.Licensed or LicenseManager.State.Trial))
        {
            _cancelled = true;
            SetStatus("Your free trial has ended. Buy a license to keep dictating.");
            return;
        }
        try
        {
            Recorder.Start(Settings.AvoidBluetoothMic);
            if (Settings.SoundsEnabled) Recorder.PlaySound(true);
            SetStatus("Listening…");
        }
        catch (Exception e)
        {
            _cancelled = true;
            SetStatus("Couldn't start recording: " + e.Message);
        }
    }

    async Task StopDictationAsync(bool transcribe)
    {
        // Returns early when the start failed or a cancel already stopped the take.
        if (!Recorder.IsRecording) return;
        var pcm = Recorder.Stop();
        if (Settings.SoundsEnabled) Recorder.PlaySound(false);
        try
        {
            SetStatus("Transcribing…");
            // A cancelled take yields empty text, so cleanup is skipped, nothing is typed and the
            // status returns to ready.
            var text = transcribe ? await Transcriber.TranscribeAsync(pcm) : "";
            var key = Secrets.Get("anthropic-api-key");
            if (Settings.CleanupEnabled && !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(key))
                text = await Cleanup.PolishAsync(text, key!);
            if (text.Length > 0) KeyboardHook.Type(text);
            SetStatus(ReadyText);
        }
        catch (Exception e)
        {
            SetStatus("Dictation failed: " + e.Message);
        }
    }
}
