using System;
using System.IO;
using System.Text;

namespace DiskClone {
  // Protokol činnosti: jeden soubor na den ve složce vedle nastavení a deníku disků.
  public static class ActivityLog {
    static readonly object gate = new object();

    /// <summary>
    /// Null when the system has no per-user application data folder.
    /// </summary>
    public static string Folder {
      get {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(root) ? null : Path.Combine(root, "DiskClone", "logs");
      }
    }

    /// <summary>
    /// Safe from any thread. A failed write is dropped: the log must never stop an operation.
    /// </summary>
    public static void Write(string text) {
      try {
        string folder = Folder;
        if (folder == null) return;
        DateTime now = DateTime.Now;
        lock (gate) {
          Directory.CreateDirectory(folder);
          File.AppendAllText(Path.Combine(folder, "DiskClone-" + now.ToString("yyyy-MM-dd") + ".log"), now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
        }
      } catch (Exception) { }
    }
  }
}
