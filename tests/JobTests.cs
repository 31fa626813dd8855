// Run by `bash stubs/start test`, with its stand-ins.
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Xml.Serialization;
using Speakpad;
using Xunit;

/// <summary>
/// The tests that build a TrayApp run on one dedicated thread and drive it through OnKey and Pump,
/// checking its status, the settings on disk and the files under SPEAKPAD_RUN.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The name parameter is reassigned to the full path under SPEAKPAD_RUN; a missing file reads
    /// as an empty string.
    /// </summary>
    static string Read(string name) => File.Exists(name = Environment.GetEnvironmentVariable("SPEAKPAD_RUN") + "/" + name) ? File.ReadAllText(name) : "";

    static void Pump(Func<bool> done)
    {
        // Processes queued messages every 20 ms for up to 60 seconds, then fails the test if the
        // condition still isn't met.
        for (var end = DateTime.Now.AddSeconds(60); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    // Mono's WinForms posts every SynchronizationContext callback to the first thread that made one,
    // so whatever builds a TrayApp runs on this one thread.
    static readonly BlockingCollection<Action> Ui = new();

    /// <summary>
    /// A background thread runs queued work one item at a time and never holds up process exit.
    /// </summary>
    static JobTests() => new Thread(() => { foreach (var work in Ui.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();

    static void OnUi(Action test)
    {
        var done = new TaskCompletionSource<bool>();
        // The exception is carried back through the TaskCompletionSource, and GetResult rethrows
        // it on the calling thread.
        Ui.Add(() => { try { test(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
        done.Task.GetAwaiter().GetResult();
    }

    // No download may still be writing when the next test starts one.
    static TrayApp StartApp()
    {
        var app = new TrayApp();
        Pump(() => app.Transcriber.IsReady);
        return app;
    }

    [Fact]
    public void StartsShowsOneSettingsWindowAndQuits() => OnUi(() =>
    {
        var app = StartApp();
        app.ShowSettings();
        // Single fails unless exactly one settings form is open.
        var form = Application.OpenForms.OfType<SettingsForm>().Single();
        form.Close();
        Assert.False(form.Visible);
        app.ShowSettings();
        // Showing again must bring back the same closed form.
        Assert.True(form.Visible);
        app.Quit();
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public async Task ModelDownloadsWithPercentagesAndA404LeavesNoFile()
    {
        var steps = new List<string>();
        using var transcriber = new Transcriber();
        await transcriber.LoadAsync(ModelChoice.ById("tiny.en"), new Progress<string>(steps.Add));
        Assert.True(transcriber.IsReady);
        Assert.Contains(steps, s => s.EndsWith("%"));
        var url = Environment.GetEnvironmentVariable("SPEAKPAD_MODEL_URL");
        // Pointing the base URL at a missing path makes the small.en download fail.
        Environment.SetEnvironmentVariable("SPEAKPAD_MODEL_URL", url + "/missing");
        await Assert.ThrowsAnyAsync<Exception>(() => transcriber.LoadAsync(ModelChoice.ById("small.en"), new Progress<string>()));
        Environment.SetEnvironmentVariable("SPEAKPAD_MODEL_URL", url);
        // After the failure the transcriber must not report ready and no partial file may remain.
        Assert.False(transcriber.IsReady || File.Exists(Path.Combine(Transcriber.ModelsDir, "ggml-small.en.bin")));
    }

    [Fact]
    public async Task TrialRefusalAndExpiryHold()
    {
        var path = Path.Combine(AppPaths.Data, "license.xml");
        File.Delete(path);
        var license = new LicenseManager();
        // A freshly created licence file starts a 14-day trial.
        Assert.Equal((LicenseManager.State.Trial, 14), (license.Status, license.TrialDaysLeft));
        await license.ActivateAsync(" ");
        Assert.Equal("Enter your license key first.", license.Message);
        await license.ActivateAsync("ABCD-1234");
        Assert.Equal(("This license key isn't valid.", LicenseManager.State.Trial, ""), (license.Message, license.Status, license.MaskedKey));
        using (var file = File.Create(path))
            new XmlSerializer(typeof(LicenseManager.Stored)).Serialize(file, new LicenseManager.Stored { TrialStart = DateTime.UtcNow.AddDays(-15) });
        OnUi(() =>
        {
            var app = StartApp();
            Assert.Equal(LicenseManager.State.Expired, app.License.Status);
            // Pressing the trigger while expired must post the refusal status and never open the
            // microphone.
            app.OnKey(app.Settings.TriggerVk, true);
            Pump(() => app.StatusText.Contains("trial has ended"));
            Assert.False(app.Recorder.IsRecording);
            app.Quit();
        });
        File.Delete(path);
    }

    [Fact]
    public void CaptureSavesTheKeyEscKeepsItAndAnotherKeyCancels() => OnUi(() =>
    {
        var app = StartApp();
        var got = 0;
        app.CaptureHotkey(vk => got = vk);
        // 0x77 is F8, not a modifier, so the capture and later trigger presses are swallowed and
        // return true.
        Assert.True(app.OnKey(0x77, true));
        Assert.Equal((0x77, 0x77, "F8", false), (got, Settings.Load().TriggerVk, KeyNames.Name(0x77), KeyNames.PassesThrough(0x77)));
        app.CaptureHotkey(vk => got = vk);
        app.OnKey(0x1B, true);
        // Esc reaches the callback but leaves the saved trigger unchanged.
        Assert.Equal((0x1B, 0x77), (got, app.Settings.TriggerVk));
        app.Settings.SoundsEnabled = false;
        var sounds = Read("sounds.log");
        Assert.True(app.OnKey(0x77, true));
        Pump(() => app.Recorder.IsRecording);
        // 0x41, the A key, passes through and cancels the hold; its recording stops without
        // transcription.
        Assert.False(app.OnKey(0x41, true));
        Pump(() => !app.Recorder.IsRecording);
        Assert.True(app.OnKey(0x77, false));
        // An unchanged sounds log shows that turning SoundsEnabled off silenced both sounds.
        Assert.Equal(sounds, Read("sounds.log"));
        // Removing settings.xml gives the later tests the default trigger again.
        File.Delete(Path.Combine(AppPaths.Data, "settings.xml"));
        app.Quit();
    });

    [Fact]
    public void HoldingTheTriggerTypesTheCleanedTranscriptWithSounds() => OnUi(() =>
    {
        Secrets.Set("anthropic-api-key", "sk-test-1234");
        var app = StartApp();
        app.Settings.CleanupEnabled = true;
        // 0xA3, the default Right Ctrl trigger, is a modifier, so press and release both pass
        // through and return false.
        Assert.False(app.OnKey(0xA3, true));
        Pump(() => app.Recorder.IsRecording);
        Assert.False(app.OnKey(0xA3, false));
        Pump(() => Read("typed.txt").Length > 0);
        // The typed text must be one cleaned sentence: a capital, lower-case words and spaces, and
        // a final full stop.
        Assert.Matches(@"^[A-Z][a-z ]+\.$", Read("typed.txt"));
        Assert.Equal("DeviceConnect\nDeviceDisconnect\n", Read("sounds.log"));
        app.Quit();
    });

    [Fact]
    public async Task CleanupFallsBackSecretsAreHiddenAndStartupToggles()
    {
        // The cleanup reply should drop the filler and apply the spoken correction.
        Assert.Equal("I want tea.", await Cleanup.PolishAsync("um I want coffee no, I mean tea", "key"));
        Assert.Equal("uh raw", await Cleanup.PolishAsync("uh raw", ""));
        Secrets.Set("anthropic-api-key", "sk-test-1234");
        Assert.Equal("sk-test-1234", Secrets.Get("anthropic-api-key"));
        // The encrypted file must not contain the key in plain text.
        Assert.DoesNotContain("sk-test", File.ReadAllText(Path.Combine(AppPaths.Data, "secrets.bin")));
        StartupRegistration.Set(true);
        Assert.True(StartupRegistration.IsEnabled);
        StartupRegistration.Set(false);
        Assert.False(StartupRegistration.IsEnabled);
    }

    [Fact]
    public void BluetoothDefaultIsAvoidedOnlyWhenOnAndTheWavHeaderFits()
    {
        var mics = new[] { "Headset (AirPods)", "Microphone Array" };
        // Avoidance on picks index 1 over a headset listed first; off, or with the headset second,
        // the mapper (-1) is used.
        Assert.Equal((1, -1, -1), (Recorder.PickDevice(mics, true), Recorder.PickDevice(mics, false), Recorder.PickDevice(new[] { mics[1], mics[0] }, true)));
        var wav = Recorder.ToWav(new byte[10], 16000).ToArray();
        // Offsets 4, 24, 28 and 40 hold the RIFF size, sample rate, byte rate and data length.
        Assert.Equal((54, 46, 16000, 32000, 10), (wav.Length, BitConverter.ToInt32(wav, 4), BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 28), BitConverter.ToInt32(wav, 40)));
    }
}
