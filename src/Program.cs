/*
 * The entry point: starts the tray app on a single-threaded apartment and runs its message loop
 * until Quit.
 */
using System.Windows.Forms;

namespace Speakpad;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApp());
    }
}
