// "Start with Windows": the exe path under the app's name in the current user's Run key.
using System.Windows.Forms;
using Microsoft.Win32;

namespace Speakpad;

static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "Speakpad";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) != null;
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
        else key.DeleteValue(Name, false);
    }
}
