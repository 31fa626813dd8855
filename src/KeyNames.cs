using System.Windows.Forms;

namespace Speakpad;

static class KeyNames
{
    public static string Name(int vk) => vk switch
    {
        0xA0 => "Left Shift", 0xA1 => "Right Shift",
        0xA2 => "Left Ctrl", 0xA3 => "Right Ctrl",
        0xA4 => "Left Alt", 0xA5 => "Right Alt",
        0x5B => "Left Win", 0x5C => "Right Win",
        0x14 => "Caps Lock", 0x20 => "Space", 0x1B => "Esc",
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        _ => ((Keys)vk).ToString(),
    };

    // Modifiers keep their job as triggers (another key while holding one cancels); the rest are swallowed.
    public static bool PassesThrough(int vk) => vk is >= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5 or 0x5B or 0x5C;
}
