/*
 * The user's choices, kept as XML in one file in the app's data folder. Load gives the defaults
 * when the file is missing; every change in the Settings window is followed by Save.
 */
using System.Xml.Serialization;

namespace Speakpad;

public sealed class Settings
{
    static readonly XmlSerializer Serializer = new(typeof(Settings));
    static string FilePath => Path.Combine(AppPaths.Data, "settings.xml");

    /// <summary>A <see cref="ModelChoice"/> Id.</summary>
    public string Model { get; set; } = "base.en";
    public bool CleanupEnabled { get; set; }
    public bool AvoidBluetoothMic { get; set; } = true;
    public bool SoundsEnabled { get; set; } = true;
    /// <summary>The Windows virtual-key code of the dictation key; Right Ctrl by default.</summary>
    public int TriggerVk { get; set; } = 0xA3;

    public static Settings Load()
    {
        if (!File.Exists(FilePath)) return new Settings();
        using var file = File.OpenRead(FilePath);
        return (Settings)Serializer.Deserialize(file);
    }

    public void Save()
    {
        using var file = File.Create(FilePath);
        Serializer.Serialize(file, this);
    }
}
