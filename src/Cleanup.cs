// The AI cleanup through the Anthropic Messages API; any failure gives back the raw transcript.
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

namespace Speakpad;

static class Cleanup
{
    /// <summary>
    /// Sent as the system prompt, so the reply should be the cleaned text alone; PolishAsync uses
    /// it as is apart from trimming.
    /// </summary>
    const string Instruction =
        "You clean up dictated text. Remove filler words (um, uh, like, you know), fix punctuation and "
        + "capitalisation, and apply the speaker's own corrections such as \"no, I mean…\". "
        + "Reply with the cleaned text only.";

    /// <summary>
    /// One client shared by all calls; the 30-second timeout makes a stalled request throw, which
    /// the catch turns into the raw transcript.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<string> PolishAsync(string transcript, string apiKey)
    {
        try
        {
            var json = new JavaScriptSerializer();
            // ANTHROPIC_BASE_URL redirects the request; a trailing slash is trimmed so the path
            // joins with exactly one slash.
            var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") ?? "https://api.anthropic.com";
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/messages");
            request.Headers.Add("x-api-key", apiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");
            request.Content = new StringContent(json.Serialize(new
            {
                model = "claude-haiku-4-5",
                max_tokens = 1024,
                system = Instruction,
                messages = new[] { new { role = "user", content = transcript } },
            }), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var reply = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            // The reply's content is a list of blocks; their text is joined in order, and a block
            // without text adds nothing.
            var text = string.Concat(((System.Collections.IEnumerable)reply["content"]).Cast<Dictionary<string, object>>()
                .Select(block => block.TryGetValue("text", out var t) ? t as string : ""));
            // A reply that is empty or only whitespace gives back the transcript instead.
            return text.Trim().Length > 0 ? text.Trim() : transcript;
        }
        catch
        {
            return transcript;
        }
    }
}
