/*
 * Enables visual styles, then runs the launcher window as the main form until it exits.
 */
namespace Launcher
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new LauncherForm());
        }
    }
}
