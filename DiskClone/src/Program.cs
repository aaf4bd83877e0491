/*
 * Runs the Windows Forms main window on a single-threaded apartment thread and reports whether the
 * current Windows user holds the Administrator role.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace DiskClone {
  public static class Program {
    [STAThread]
    public static void Main() {
      Application.EnableVisualStyles();
      // This must come before any form is created; Windows Forms throws if a window already
      // exists.
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainForm());
    }

    /// <summary>
    /// Raw disk access needs administrator rights.
    /// </summary>
    public static bool Admin() {
      using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
  }
}
