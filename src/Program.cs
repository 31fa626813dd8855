/*
 * Starts WinForms and runs the tray application's message loop until it exits.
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
