// Secrets as name-tab-value lines in secrets.bin, encrypted with ProtectedData for the current user.
using System.Security.Cryptography;
using System.Text;

namespace Speakpad;

static class Secrets
{
    static string FilePath => Path.Combine(AppPaths.Data, "secrets.bin");

    /// <summary>
    /// Decrypts the whole file and splits it into lines; a name ends at the line's first tab, so
    /// values may hold tabs, and lines without a tab are skipped. No file gives an empty
    /// dictionary.
    /// </summary>
    static Dictionary<string, string> ReadAll()
    {
        if (!File.Exists(FilePath)) return new();
        var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
        return text.Split('\n').Where(l => l.Contains('\t')).ToDictionary(l => l.Substring(0, l.IndexOf('\t')), l => l.Substring(l.IndexOf('\t') + 1));
    }

    public static string? Get(string name) => ReadAll().TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// The whole set is decrypted, updated and encrypted again, replacing the file.
    /// </summary>
    public static void Set(string name, string value)
    {
        var all = ReadAll();
        all[name] = value;
        var text = string.Join("\n", all.Select(p => p.Key + "\t" + p.Value));
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
    }
}
