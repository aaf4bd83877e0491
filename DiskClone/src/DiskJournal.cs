/*
 * Keeps a small JSON record for each source disk that is taken offline, so that a later run can
 * find and restore disks a crashed run left behind. Remember writes the record before the disk
 * goes offline, Forget deletes it once the disk is back, and Pending reads every record still
 * present. All three resolve the same folder through Folder and swallow every error, so journaling
 * never stops a clone.
 */
using System.IO;
using System.Collections.Generic;
using System;

namespace DiskClone {
  // Průběžné ukládání zdrojových disků stažených offline pro klon. Pokud program
  // spadne před obnovením svazků, zůstal by disk offline/readonly; při dalším
  // spuštění se obnoví stav uložený zde.
  public static class DiskJournal {
    // Testům se cesta předá rovnou.
    internal static string TestDirectory;

    /// <summary>
    /// TestDirectory takes precedence. If only WindowsStorage.TestBackend is set, this returns
    /// null, and that null makes every method below do nothing.
    /// </summary>
    static string Folder {
      get {
        if (TestDirectory != null) return TestDirectory;
        if (WindowsStorage.TestBackend != null) return null;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskClone", "pending");
      }
    }

    static string PathFor(DiskInfo disk) {
      string folder = Folder;
      // The file is named by disk number only, so a second Remember for disk 2 overwrites
      // disk-2.json rather than adding a second record.
      return folder == null ? null : Path.Combine(folder, "disk-" + disk.Number + ".json");
    }

    public static void Remember(DiskInfo disk) {
      // neúspěšné uložení nesmí zabránit klonování
      try {
        string path = PathFor(disk);
        if (path == null) return;
        // The folder is created on first use. Pending treats a missing folder as "no records".
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, WindowsStorage.Json.Serialize(disk));
      } catch { }
    }

    public static void Forget(DiskInfo disk) {
      try {
        string path = PathFor(disk);
        if (path != null) File.Delete(path);
      } catch { }
    }

    public static DiskInfo[] Pending() {
      List<DiskInfo> found = new List<DiskInfo>();
      try {
        string folder = Folder;
        if (folder == null || !Directory.Exists(folder)) return found.ToArray();
        foreach (string file in Directory.GetFiles(folder, "disk-*.json")) {
          try {
            // Files over 64 KiB (65536 bytes) are skipped. Records without an Identity are
            // dropped, and one corrupt file does not stop the others being read.
            if (new FileInfo(file).Length > 64 * 1024) continue;
            DiskInfo disk = WindowsStorage.Json.Deserialize<DiskInfo>(File.ReadAllText(file));
            if (disk != null && !string.IsNullOrEmpty(disk.Identity)) found.Add(disk);
          } catch { }
        }
      } catch { }
      return found.ToArray();
    }
  }
}
