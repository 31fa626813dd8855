namespace Speakpad;

// TextBox with the PlaceholderText that net48 lacks (kept, not drawn).
sealed class TextBox : System.Windows.Forms.TextBox
{
    public string PlaceholderText { get; set; } = "";
}
