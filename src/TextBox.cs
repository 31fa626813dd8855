namespace Speakpad;

/// <summary>
/// The framework's TextBox with the PlaceholderText that .NET Framework 4.8 lacks. The text is
/// kept for callers; net48 has no way to draw it.
/// </summary>
sealed class TextBox : System.Windows.Forms.TextBox
{
    public string PlaceholderText { get; set; } = "";
}
