/*
 * The whisper.cpp ggml models offered in the Settings window. Each is downloaded from BaseUrl,
 * which SPEAKPAD_MODEL_URL can point elsewhere (the stand-in in stubs/).
 */
namespace Speakpad;

sealed class ModelChoice
{
    static string BaseUrl => Environment.GetEnvironmentVariable("SPEAKPAD_MODEL_URL")
        ?? "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";

    public static readonly ModelChoice[] All =
    {
        new("tiny.en", "Tiny – fastest, English", "en"),
        new("base.en", "Base – balanced, English (recommended)", "en"),
        new("small.en", "Small – most accurate, English", "en"),
        new("base", "Base – any language", "auto"),
    };

    ModelChoice(string id, string label, string language) => (Id, Label, Language) = (id, label, language);

    public string Id { get; }
    public string Label { get; }
    public string Language { get; }
    public string FileName => $"ggml-{Id}.bin";
    public string Url => BaseUrl.TrimEnd('/') + "/" + FileName;

    /// <summary>The model with this Id, or the default (base.en) for an unknown one.</summary>
    public static ModelChoice ById(string? id) => All.FirstOrDefault(m => m.Id == id) ?? All[1];
}
