// The whisper.cpp models offered in Settings, downloaded from BaseUrl (SPEAKPAD_MODEL_URL overrides it).
namespace Speakpad;

sealed class ModelChoice
{
    /// <summary>
    /// Read on each access, so changing SPEAKPAD_MODEL_URL affects the next Url built.
    /// </summary>
    static string BaseUrl => Environment.GetEnvironmentVariable("SPEAKPAD_MODEL_URL")
        ?? "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";

    public static readonly ModelChoice[] All =
    {
        new("tiny.en", "Tiny – fastest, English", "en"),
        new("base.en", "Base – balanced, English (recommended)", "en"),
        new("small.en", "Small – most accurate, English", "en"),
        new("base", "Base – any language", "auto"),
    };

    /// <summary>
    /// Private, so the four entries in All are the only choices.
    /// </summary>
    ModelChoice(string id, string label, string language) => (Id, Label, Language) = (id, label, language);

    public string Id { get; }
    public string Label { get; }
    public string Language { get; }
    /// <summary>
    /// For example tiny.en gives ggml-tiny.en.bin, which Url appends to the base with one slash.
    /// </summary>
    public string FileName => $"ggml-{Id}.bin";
    public string Url => BaseUrl.TrimEnd('/') + "/" + FileName;

    /// <summary>
    /// A null or unknown id falls back to All[1], base.en.
    /// </summary>
    public static ModelChoice ById(string? id) => All.FirstOrDefault(m => m.Id == id) ?? All[1];
}
