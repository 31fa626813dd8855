/*
 * The optional AI cleanup: sends the transcript to Claude through the Anthropic Messages API and
 * returns its tidied text. ANTHROPIC_BASE_URL points it elsewhere (the stand-in in stubs/). Any
 * failure gives back the raw transcript, as the Settings window promises.
 */
using Anthropic;
using Anthropic.Models.Messages;

namespace Speakpad;

static class Cleanup
{
    const string Instruction =
        "You clean up dictated text. Remove filler words (um, uh, like, you know), fix punctuation and "
        + "capitalisation, and apply the speaker's own corrections such as \"no, I mean…\". "
        + "Reply with the cleaned text only.";

    public static async Task<string> PolishAsync(string transcript, string apiKey)
    {
        try
        {
            var client = new AnthropicClient { ApiKey = apiKey, MaxRetries = 0 };
            var message = await client.Messages.Create(new MessageCreateParams
            {
                Model = "claude-haiku-4-5",
                MaxTokens = 1024,
                System = Instruction,
                Messages = [new UserMessageParam { Content = transcript }],
            });
            var text = string.Concat(message.Content.Select(block => block.TryPickText(out var t) ? t!.Text : ""));
            return text.Trim().Length > 0 ? text.Trim() : transcript;
        }
        catch
        {
            return transcript;
        }
    }
}
