// A trial from the first run, then a key only the licence server activates; kept in license.xml.
using System.Diagnostics;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace Speakpad;

/// <summary>
/// Owns the one Stored record read or created in the constructor; each change to it is written back
/// at once with Save, and Message holds the text for the user after activating or deactivating.
/// </summary>
public sealed class LicenseManager
{
    public enum State { Licensed, Trial, Expired }

    public const int TrialDays = 14;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly XmlSerializer Serializer = new(typeof(Stored));
    static string FilePath => Path.Combine(AppPaths.Data, "license.xml");
    static string ServerUrl => Environment.GetEnvironmentVariable("SPEAKPAD_LICENSE_URL") ?? "https://speakpad.app/api/license";

    public sealed class Stored
    {
        public DateTime TrialStart { get; set; }
        public string? Key { get; set; }
        public string? Activation { get; set; }
        public bool DevMode { get; set; }
    }

    readonly Stored _stored;

    public LicenseManager()
    {
        // The first run records the trial start in UTC and writes the file at once, so later runs
        // measure the trial from the same moment.
        if (!File.Exists(FilePath)) { _stored = new Stored { TrialStart = DateTime.UtcNow }; Save(); }
        else using (var file = File.OpenRead(FilePath)) _stored = (Stored)Serializer.Deserialize(file);
    }

    /// <summary>
    /// Licensed needs both a key and the server's activation reply; otherwise the remaining trial
    /// days decide.
    /// </summary>
    public State Status => _stored.Key != null && _stored.Activation != null ? State.Licensed
        : TrialDaysLeft > 0 ? State.Trial : State.Expired;

    /// <summary>
    /// Rounds the remaining time up: a start half a day ago gives ceil(13.5) = 14, and a start 15
    /// days ago gives ceil(-1) = -1, clamped to 0, so Status is Expired.
    /// </summary>
    public int TrialDaysLeft =>
        Math.Max(0, (int)Math.Ceiling(TrialDays - (DateTime.UtcNow - _stored.TrialStart).TotalDays));

    /// <summary>
    /// Shows only the last four characters, so "ABCD-1234" becomes "•••• 1234"; no key, or four
    /// characters or fewer, gives an empty string.
    /// </summary>
    public string MaskedKey => _stored.Key is { Length: > 4 } key ? "•••• " + key.Substring(key.Length - 4) : "";

    public string? Message { get; private set; }

    public bool DevModeActive => _stored.DevMode;

    public void ExitDevMode() { _stored.DevMode = false; Save(); }

    public void OpenCheckout() => OpenUrl("https://speakpad.app/buy");

    public async Task ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0) { Message = "Enter your license key first."; return; }
        var (ok, reply) = await PostAsync("activate", key);
        // Message first takes the server's reply so a refusal or network error is shown; only
        // success stores the key and token and replaces the message.
        Message = reply;
        if (!ok) return;
        _stored.Key = key;
        _stored.Activation = reply;
        Save();
        Message = "Thank you! Speakpad is activated on this PC.";
    }

    public async Task DeactivateAsync()
    {
        if (_stored.Key == null) return;
        var (ok, reply) = await PostAsync("deactivate", _stored.Key);
        Message = ok ? "This PC has been deactivated." : reply;
        // The key is dropped locally even when the server call fails; TrialStart is kept, so
        // Status falls back to Trial or Expired.
        _stored.Key = _stored.Activation = null;
        Save();
    }

    static async Task<(bool Ok, string Reply)> PostAsync(string action, string key)
    {
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["key"] = key, ["machine"] = Environment.MachineName });
            using var response = await Http.PostAsync(ServerUrl.TrimEnd('/') + "/" + action, form);
            var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            var ok = response.IsSuccessStatusCode;
            // On success the reply is the body's activation field, on failure its error field; a
            // missing field gives a fixed refusal, and parse errors end in the catch below.
            return (ok, body.TryGetValue(ok ? "activation" : "error", out var v) ? v?.ToString() ?? "" : "The license server said no.");
        }
        catch (Exception e)
        {
            return (false, "Couldn't reach the license server: " + e.Message);
        }
    }

    void Save()
    {
        using var file = File.Create(FilePath);
        Serializer.Serialize(file, _stored);
    }

    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch { try { Process.Start("xdg-open", url)?.Dispose(); } catch { } }   // Mono's shell never reaches xdg-open
    }
}
