namespace Speakpad;

static class AppPaths
{
    /// <summary>The app's folder under the user's application data, created on every access.</summary>
    public static string Data
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Speakpad");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
