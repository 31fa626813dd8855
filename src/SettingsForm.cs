/*
 * Builds the Settings window from titled sections whose controls read their starting values from
 * the shared TrayApp and write each change straight back, saving at once. Button and checkbox
 * handlers call into the app (licence actions, hotkey capture, model loading), then RefreshAll
 * re-reads the licence state, hotkey and model status into the labels. The app's StatusChanged
 * event also runs RefreshAll, moved onto the UI thread, and is unsubscribed when the form closes.
 * When the user closes the window it is only hidden, so the same instance can be shown again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Speakpad;

/// <summary>
/// The Settings window: resizable, scrolling, with sections grouped vertically and
/// labels laid out above their controls, so it can grow bigger without overlapping itself.
/// </summary>
sealed class SettingsForm : Form
{
    /// <summary>
    /// Every handler goes through this object for settings, licence actions, hotkey capture and
    /// status text.
    /// </summary>
    readonly TrayApp _app;

    readonly Label _licenseStatus = Note("");
    readonly Button _buy = new() { AutoSize = true };
    readonly TextBox _keyBox = new() { Width = 300, PlaceholderText = "License key" };
    readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    readonly Button _deactivate = new() { Text = "Deactivate on this PC", AutoSize = true };
    readonly Label _licenseMessage = Note("");
    /// <summary>
    /// Assigned in the constructor because it wraps _keyBox and _activate. RefreshAll shows or
    /// hides the key box and Activate button together through this panel.
    /// </summary>
    readonly Panel _purchaseRow;
    readonly Button _exitDev = new() { Text = "Exit Developer Mode", AutoSize = true };
    readonly Label _devBadge = new() { Text = "🔨 Developer mode (not a purchase)", AutoSize = true, ForeColor = Color.DarkOrange };

    readonly Label _hotkeyName = new()
    {
        AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Margin = new Padding(3, 7, 10, 3)
    };
    readonly Button _changeHotkey = new() { Text = "Change…", AutoSize = true };
    readonly Label _hotkeyHint = Note("");
    /// <summary>
    /// True from clicking Change… until the capture ends or is cancelled. While it is set,
    /// RefreshHotkey leaves the prompt text alone and the Change button acts as Cancel.
    /// </summary>
    bool _capturing;

    readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    readonly Label _modelStatus = Note("");
    readonly CheckBox _cleanup = new() { Text = "Polish dictation with Claude", AutoSize = true };
    readonly TextBox _apiKey = new()
    {
        Width = 300, UseSystemPasswordChar = true, PlaceholderText = "Anthropic API key"
    };
    readonly Button _saveKey = new() { Text = "Save Key", AutoSize = true };
    readonly Label _keySaved = Note("");

    readonly CheckBox _avoidBluetooth = new()
    {
        Text = "Use this PC's microphone when AirPods or Bluetooth headphones are connected (recommended)",
        AutoSize = true,
        MaximumSize = new Size(470, 0),
    };
    readonly CheckBox _sounds = new() { Text = "Play a sound when listening starts and stops", AutoSize = true };
    readonly CheckBox _startup = new() { Text = "Start Speakpad when Windows starts", AutoSize = true };

    public SettingsForm(TrayApp app)
    {
        _app = app;
        Text = "Speakpad Settings";
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.5f);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = true;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 720);
        MinimumSize = new Size(520, 400);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // Fills the window and stacks the sections top to bottom without wrapping. It scrolls when
        // the window is made smaller than its content.
        var outer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            Padding = new Padding(14),
        };
        Controls.Add(outer);

        _buy.Text = "Buy Speakpad – $19, one-time";
        _buy.Click += (_, _) => _app.License.OpenCheckout();

        // The button is disabled during the await so a second click cannot start another
        // activation. RefreshAll afterwards shows the new state and any message from the licence
        // manager.
        _activate.Click += async (_, _) =>
        {
            _activate.Enabled = false;
            await _app.License.ActivateAsync(_keyBox.Text);
            _activate.Enabled = true;
            RefreshAll();
        };
        _deactivate.Click += async (_, _) =>
        {
            await _app.License.DeactivateAsync();
            RefreshAll();
        };

        _purchaseRow = Row(_keyBox, _activate);
        _exitDev.Click += (_, _) => { _app.License.ExitDevMode(); RefreshAll(); };

        outer.Controls.Add(Section("License",
            _devBadge, _exitDev, _licenseStatus, _buy, _purchaseRow, _deactivate, _licenseMessage));

        // The same button starts or cancels a capture, depending on _capturing.
        _changeHotkey.Click += (_, _) =>
        {
            if (_capturing)
            {
                _app.CancelHotkeyCapture();
                EndCapture();
                return;
            }
            _capturing = true;
            _hotkeyName.Text = "Press any key… (Esc to cancel)";
            _changeHotkey.Text = "Cancel";
            // EndCapture is posted to the UI thread with BeginInvoke and skipped once the form is
            // disposed. The captured key is ignored because RefreshHotkey reads the new key from
            // Settings.
            _app.CaptureHotkey(_ => { if (!IsDisposed) BeginInvoke(EndCapture); });
        };

        outer.Controls.Add(Section("Shortcut",
            Caption("Hold this key to dictate:"),
            Row(_hotkeyName, _changeHotkey),
            _hotkeyHint));

        foreach (var choice in ModelChoice.All) _model.Items.Add(choice.Label);
        // Picks the entry whose Id matches the one ById resolves from the saved setting. This is
        // set before the handler below is attached, so filling in the form does not trigger a save
        // or a model load.
        _model.SelectedIndex = Array.FindIndex(ModelChoice.All,
            m => m.Id == ModelChoice.ById(_app.Settings.Model).Id);
        // Each new selection saves the model Id, then awaits LoadModelAsync. The status label
        // follows along because RefreshAll copies StatusText whenever the app raises
        // StatusChanged.
        _model.SelectedIndexChanged += async (_, _) =>
        {
            _app.Settings.Model = ModelChoice.All[_model.SelectedIndex].Id;
            _app.Settings.Save();
            await _app.LoadModelAsync();
        };
        outer.Controls.Add(Section("Speech model – runs privately on this PC", _model, _modelStatus));

        // As with the model list, the starting value is set before the handler is attached, so it
        // is not written back.
        _cleanup.Checked = _app.Settings.CleanupEnabled;
        _cleanup.CheckedChanged += (_, _) => { _app.Settings.CleanupEnabled = _cleanup.Checked; _app.Settings.Save(); };
        // Shows the stored key, or an empty box if none is stored. Typing clears the "Saved"
        // label, so it only ever reflects the most recent save.
        _apiKey.Text = Secrets.Get("anthropic-api-key") ?? "";
        _apiKey.TextChanged += (_, _) => _keySaved.Text = "";
        _saveKey.Click += (_, _) =>
        {
            // The key is stored only when Save Key is clicked, trimmed of surrounding whitespace.
            Secrets.Set("anthropic-api-key", _apiKey.Text.Trim());
            _keySaved.Text = "Saved";
        };
        outer.Controls.Add(Section("AI cleanup (optional)",
            _cleanup,
            Row(_apiKey, _saveKey),
            _keySaved,
            Note("Removes filler words, fixes punctuation and applies corrections like \"no, I mean…\". "
                + "Only the text is sent to Anthropic, never your audio. If cleanup fails, the raw transcript is typed instead.")));

        _avoidBluetooth.Checked = _app.Settings.AvoidBluetoothMic;
        _avoidBluetooth.CheckedChanged += (_, _) => { _app.Settings.AvoidBluetoothMic = _avoidBluetooth.Checked; _app.Settings.Save(); };
        _sounds.Checked = _app.Settings.SoundsEnabled;
        _sounds.CheckedChanged += (_, _) => { _app.Settings.SoundsEnabled = _sounds.Checked; _app.Settings.Save(); };
        _startup.Checked = StartupRegistration.IsEnabled;
        // Any exception from the registration is ignored, and the checkbox keeps what the user
        // clicked.
        _startup.CheckedChanged += (_, _) => { try { StartupRegistration.Set(_startup.Checked); } catch { } };
        var openMic = new Button { Text = "Open microphone privacy settings", AutoSize = true };
        openMic.Click += (_, _) => LicenseManager.OpenUrl("ms-settings:privacy-microphone");
        outer.Controls.Add(Section("General",
            _avoidBluetooth, _sounds, _startup,
            Note("If Speakpad doesn't hear you, make sure \"Let desktop apps access your microphone\" is on:"),
            openMic));

        _app.StatusChanged += OnStatusChanged;
        // Because user closes are cancelled in OnFormClosing, this runs only for other close
        // reasons.
        FormClosed += (_, _) => _app.StatusChanged -= OnStatusChanged;
        RefreshAll();
    }

    /// <summary>
    /// The event may come from any thread. After disposal it is ignored; off the UI thread
    /// RefreshAll is posted with BeginInvoke; otherwise it runs directly.
    /// </summary>
    void OnStatusChanged()
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(RefreshAll); return; }
        RefreshAll();
    }

    void EndCapture()
    {
        // This must be cleared before RefreshHotkey runs, which returns early while a capture is
        // in progress.
        _capturing = false;
        _changeHotkey.Text = "Change…";
        RefreshHotkey();
    }

    void RefreshHotkey()
    {
        if (_capturing) return;
        var key = _app.Settings.TriggerVk;
        _hotkeyName.Text = KeyNames.Name(key);
        // PassesThrough chooses the hint: one explains how to change the key, the other warns that
        // the key's usual action is lost in other apps.
        _hotkeyHint.Text = KeyNames.PassesThrough(key)
            ? "Click Change… and press any key, such as Left Ctrl, Right Alt or an F-key. Pressing another key while holding cancels, so shortcuts like Ctrl+C still work."
            : "While it's your dictation key, " + KeyNames.Name(key) + " won't do its usual job in other apps. Click Change… to pick a different key.";
    }

    /// <summary>
    /// Re-reads every live value into the window: the hotkey, the model status and the licence
    /// section.
    /// </summary>
    void RefreshAll()
    {
        RefreshHotkey();
        _modelStatus.Text = _app.StatusText;

        var lic = _app.License;
        var dev = lic.DevModeActive;
        _devBadge.Visible = dev;
        _exitDev.Visible = dev;
        // Licensed hides Buy and the key entry and shows Deactivate. Trial and every other state
        // show Buy and the key entry and hide Deactivate. For example, TrialDaysLeft 1 gives "1
        // day left" and 3 gives "3 days left".
        switch (lic.Status)
        {
            case LicenseManager.State.Licensed:
                _licenseStatus.Text = "✔ Licensed " + lic.MaskedKey;
                _licenseStatus.ForeColor = Color.ForestGreen;
                _buy.Visible = false;
                _purchaseRow.Visible = false;
                _deactivate.Visible = true;
                break;
            case LicenseManager.State.Trial:
                _licenseStatus.Text = $"Free trial: {lic.TrialDaysLeft} day{(lic.TrialDaysLeft == 1 ? "" : "s")} left";
                _licenseStatus.ForeColor = SystemColors.ControlText;
                _buy.Visible = true;
                _purchaseRow.Visible = true;
                _deactivate.Visible = false;
                break;
            default:
                _licenseStatus.Text = "Your free trial has ended. Buy a license to keep dictating.";
                _licenseStatus.ForeColor = Color.Firebrick;
                _buy.Visible = true;
                _purchaseRow.Visible = true;
                _deactivate.Visible = false;
                break;
        }
        _licenseMessage.Text = lic.Message ?? "";
        // Hidden when the message is null or empty, so it takes no space in the flow.
        _licenseMessage.Visible = !string.IsNullOrEmpty(lic.Message);
    }

    /// <summary>Stacks controls vertically that each start on a new line, inside a titled group.</summary>
    static GroupBox Section(string title, params Control[] controls)
    {
        // Sizes itself to its children at the top of the group box, so each section grows with its
        // content.
        var body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Padding = new Padding(4),
        };
        foreach (var c in controls)
        {
            // This replaces any margin already set on a direct child. For example, a Row passed in
            // here loses its empty margin and gets 3,4,3,4.
            c.Margin = new Padding(3, 4, 3, 4);
            body.Controls.Add(c);
        }
        // The 500-pixel minimum width keeps all sections the same width, and the bottom margin of
        // 12 spaces them apart.
        return new GroupBox
        {
            Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(500, 0), Padding = new Padding(8), Margin = new Padding(0, 0, 0, 12),
            Controls = { body },
        };
    }

    /// <summary>Lays controls out side by side (e.g. a text box and its button).</summary>
    static Panel Row(params Control[] controls)
    {
        // No wrapping, so the controls stay on one line. Its empty margin only survives when the
        // row is not a direct child of a Section.
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty,
        };
        row.Controls.AddRange(controls);
        return row;
    }

    static Label Caption(string text) => new() { Text = text, AutoSize = true };

    /// <summary>
    /// With AutoSize on, a maximum width of 470 and a height of 0 make the text wrap onto new lines
    /// rather than widen the window; the height stays unlimited.
    /// </summary>
    static Label Note(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = SystemColors.GrayText,
    };

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are cancelled; other close reasons go ahead normally.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // Any capture in progress is cancelled first, so the app does not keep waiting for a
            // key behind a hidden window.
            if (_capturing)
            {
                _app.CancelHotkeyCapture();
                EndCapture();
            }
            // Keep the app running; just hide the window.
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }
}
