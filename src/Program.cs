/*
 * Starts the Windows Forms app on an STA thread, passing command-line arguments to MainForm.
 */
using System;
using System.Windows.Forms;

namespace _20260607_parametricDDC_100
{
  internal static class Program
  {
    [STAThread]
    private static void Main(string[] args)
    {
      ApplicationConfiguration.Initialize();
      Application.Run(new MainForm(args));
    }
  }
}
