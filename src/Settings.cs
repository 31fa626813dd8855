// The user's choices, as XML in the app's data folder; the defaults when the file is missing.
using System.Xml.Serialization;

namespace Speakpad;

public sealed class Settings
{
    static readonly XmlSerializer Serializer = new(typeof(Settings));
    static string FilePath => Path.Combine(AppPaths.Data, "settings.xml");

    public string Model { get; set; } = "base.en";
    public bool CleanupEnabled { get; set; }
    public bool AvoidBluetoothMic { get; set; } = true;
    public bool SoundsEnabled { get; set; } = true;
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
