using System.Windows.Forms;

namespace _20260607_parametricDDC_100
{
  /// <summary>
  /// What .NET 6+ Windows Forms generates from its project, written out for net48.
  /// </summary>
  internal static class ApplicationConfiguration
  {
    /// <summary>
    /// Turns on visual styles and GDI+ text rendering before the first window is made.
    /// </summary>
    public static void Initialize()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
    }
  }
}
