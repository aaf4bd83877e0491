// Stand-in for Windows' storage stack: sets DiskClone's seams to the image-file disks of one
// folder, then starts DiskClone itself.
using System;
using System.IO;

namespace WindowsDisks {
  static class Program {
    [STAThread]
    static void Main(string[] args) {
      Host.Install(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
      // "Protokoly" starts explorer.exe; the stand-in beside this program only lists the folder.
      Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
      DiskClone.Program.Main();
    }
  }
}
