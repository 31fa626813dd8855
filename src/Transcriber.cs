/*
 * Loads a Whisper model from the app's Models folder, downloading it first if the file is missing,
 * and turns recorded PCM audio into tidied text. LoadAsync unloads any earlier model, makes sure
 * the file exists, then builds the factory and processor on a worker thread. TranscribeAsync needs
 * a loaded processor and decodes on the thread pool. The factory, processor and loaded file name
 * are shared state, cleared together by Unload and Dispose. Downloads are written to a .part file
 * and renamed to the final name only after the whole body has been read.
 */
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Whisper.net;

namespace Speakpad;

/// <summary>
/// Runs Whisper locally. The models are never bundled - they're downloaded to the
/// Models folder the first time they're used.
/// </summary>
sealed class Transcriber : IDisposable
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// The folder is created on every access so callers can write into it at once; CreateDirectory
    /// does nothing if it already exists.
    /// </summary>
    public static string ModelsDir
    {
        get
        {
            var dir = Path.Combine(AppPaths.Data, "Models");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    WhisperFactory? _factory;
    WhisperProcessor? _processor;
    string? _loadedFile;

    public bool IsReady => _processor != null;

    /// <summary>Loads the chosen model, downloading it first if it isn't on disk yet.</summary>
    public async Task LoadAsync(ModelChoice model, IProgress<string> progress)
    {
        // If the same file is already loaded, nothing happens. Otherwise the old model is unloaded
        // first, so a failed load leaves IsReady false rather than keeping the old model.
        if (_loadedFile == model.FileName && _processor != null) return;
        Unload();

        var path = Path.Combine(ModelsDir, model.FileName);
        // A file at the final path counts as complete, because downloads reach that name only
        // after finishing.
        if (!File.Exists(path)) await DownloadAsync(model, path, progress);

        progress.Report("Loading speech model…");
        // Loading a model takes a second or two; never block the UI thread doing it.
        await Task.Run(() =>
        {
            _factory = WhisperFactory.FromPath(path);
            _processor = _factory.CreateBuilder().WithLanguage(model.Language).Build();
        });
        // Recorded only after both the factory and the processor have been built.
        _loadedFile = model.FileName;
    }

    static async Task DownloadAsync(ModelChoice model, string path, IProgress<string> progress)
    {
        var partial = path + ".part";
        progress.Report("Downloading speech model…");

        // ResponseHeadersRead lets the body stream in chunks instead of being buffered whole in
        // memory.
        using var response = await Http.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        using (var src = await response.Content.ReadAsStreamAsync())
        using (var dst = File.Create(partial))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            int lastPercent = -1;
            int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await dst.WriteAsync(buffer, 0, read);
                done += read;
                // Progress percentages are reported only when the length is known and positive,
                // and only when the whole percent changes. With total = 200,000,000, done =
                // 3,000,000 gives 1, and nothing more is reported until done reaches 4,000,000.
                if (total > 0)
                {
                    var percent = (int)(done * 100 / total.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress.Report($"Downloading speech model… {percent}%");
                    }
                }
            }
        }

        // The streams are closed by now, and any existing file at the final path is overwritten.
        File.Delete(path);
        File.Move(partial, path);
    }

    /// <summary>
    /// Runs Whisper over the recorded audio. The audio is wrapped as WAV with
    /// <see cref="Recorder.ToWav"/> first.
    /// </summary>
    public async Task<string> TranscribeAsync(byte[] pcm)
    {
        // Throws before starting any work if no model is loaded.
        var processor = _processor ?? throw new InvalidOperationException("The speech model isn't loaded yet.");

        // Decoding is CPU-heavy, so keep it off the UI thread.
        return await Task.Run(async () =>
        {
            using var wav = Recorder.ToWav(pcm, 16000);   // 16 kHz is what Whisper expects
            var text = new StringBuilder();
            await foreach (var segment in processor.ProcessAsync(wav))
                text.Append(segment.Text);
            return Tidy(text.ToString());
        });
    }

    /// <summary>
    /// Whisper tags non-speech with bracketed cues like [BLANK_AUDIO] or [Music playing]
    /// and occasionally emits <|special tokens|>; strip both, then normalise whitespace.
    /// </summary>
    public static string Tidy(string text)
    {
        // Example: "Hello [BLANK_AUDIO]  world <|endoftext|>" becomes "Hello   world " after the
        // first two replacements and "Hello world" after collapsing and trimming. Any bracketed
        // text is removed, not only Whisper's cues.
        text = Regex.Replace(text, @"\[[^\]]*\]", "");
        text = Regex.Replace(text, @"<\|[^|]*\|>", "");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    void Unload()
    {
        // The processor is disposed before the factory that built it, and all three fields are
        // reset so IsReady turns false.
        _processor?.Dispose();
        _factory?.Dispose();
        _processor = null;
        _factory = null;
        _loadedFile = null;
    }

    public void Dispose() => Unload();
}
