using System.Windows.Forms;

namespace Updater
{
  /// <summary>
  /// What newer .NET generates for a Windows Forms project, which net48 does not.
  /// </summary>
  internal static class ApplicationConfiguration
  {
    public static void Initialize()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
    }
  }
}
