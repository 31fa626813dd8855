/*
 * Gives the current user's application data folder for Speakpad, creating it on every read.
 */
namespace Speakpad;

static class AppPaths
{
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
