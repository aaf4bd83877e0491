// Stand-in for Windows' storage stack (Storage.ps1 in PowerShell, Hyper-V virtual disks, kernel32
// raw disk access). Each file disk<N>.img in one folder is physical disk N, with what Windows would
// report about it in an optional disk<N>.json. A virtual disk is a plain raw file: the VHDX
// container format is not rebuilt, and file systems are neither resized nor copied.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DiskClone;

namespace WindowsDisks {
  public sealed class DiskState {
    public string Name, Serial, Bus;
    public int Sector = 512;
    public bool System, Clustered, Offline, ReadOnly, Removable;
    public long[][] Bad;
  }

  public sealed class Request {
    public string Path, Identity, CancelFile;
    public long Size;
    public int Number, Sector;
    public bool Source, Offline, ReadOnly, Rebuild;
    public DiskInfo Disk;
    public PartitionItem[] Parts, NewParts;
  }

  sealed class Attached { public string Path; public int Number; public bool ReadOnly, Offline; }

  public static class Host {
    const long MiB = 1048576;
    static string folder;
    static readonly List<Attached> attached = new List<Attached>();
    static readonly HashSet<int> locked = new HashSet<int>();
    static readonly object gate = new object();

    public static void Install(string disks) {
      folder = Path.GetFullPath(disks);
      lock (gate) { attached.Clear(); locked.Clear(); }
      WindowsStorage.TestBackend = Ps;
      WindowsStorage.TestOpen = Open;
      WindowsStorage.TestRemovable = d => Physical(d.Number) && State(d.Number).Removable;
      WindowsStorage.TestLock = Lock;
      WindowsStorage.TestHosts = directory => new int[0];
      // With TestBackend set the journal is off unless it has a folder; this is its own.
      DiskJournal.TestDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskClone", "pending");
    }

    static string ImagePath(int number) { return Path.Combine(folder, "disk" + number + ".img"); }
    static string StatePath(int number) { return Path.Combine(folder, "disk" + number + ".json"); }
    static bool Physical(int number) { return File.Exists(ImagePath(number)); }

    static int[] Numbers() {
      return Directory.GetFiles(folder, "disk*.img").Select(p => Regex.Match(Path.GetFileName(p), @"^disk(\d+)\.img$"))
        .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).OrderBy(n => n).ToArray();
    }

    static DiskState State(int number) {
      string path = StatePath(number);
      return File.Exists(path) ? WindowsStorage.Json.Deserialize<DiskState>(File.ReadAllText(path)) ?? new DiskState() : new DiskState();
    }

    /// <summary>
    /// Changes only the named fields of disk<N>.json, so the rest stays as it was written.
    /// </summary>
    static void Keep(int number, bool offline, bool readOnly) {
      string path = StatePath(number);
      var values = File.Exists(path) ? WindowsStorage.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : new Dictionary<string, object>();
      values["Offline"] = offline; values["ReadOnly"] = readOnly;
      File.WriteAllText(path, WindowsStorage.Json.Serialize(values));
    }

    static string Style(string path, int sector) {
      byte[] head = new byte[2 * sector];
      using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) if (file.Read(head, 0, head.Length) < head.Length) return "RAW";
      if (Encoding.ASCII.GetString(head, sector, 8) == "EFI PART") return "GPT";
      return head[510] == 0x55 && head[511] == 0xAA ? "MBR" : "RAW";
    }

    static DiskInfo Info(int number) {
      string path = ImagePath(number);
      DiskState state = State(number);
      int sector = state.Sector == 4096 ? 4096 : 512;
      string serial = state.Serial;
      if (serial == null) using (var sha = SHA256.Create()) serial = "IMG" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path))).Replace("-", "").Substring(0, 12);
      return new DiskInfo { Number = number, Sector = sector, Size = new FileInfo(path).Length, Name = state.Name ?? "Obraz disku " + Path.GetFileName(path), Serial = serial.Trim(), Identity = serial.Trim() + "|" + path,
        Bus = state.Bus ?? "SATA", Style = Style(path, sector), Offline = state.Offline, ReadOnly = state.ReadOnly, System = state.System, Clustered = state.Clustered };
    }

    static DiskInfo Info(Attached disk) {
      return new DiskInfo { Number = disk.Number, Sector = 512, Size = new FileInfo(disk.Path).Length, Name = "Virtuální disk " + Path.GetFileName(disk.Path), Serial = "", Identity = "VHDX|" + disk.Path,
        Bus = "File Backed Virtual", Style = Style(disk.Path, 512), Offline = disk.Offline, ReadOnly = disk.ReadOnly };
    }

    static DiskInfo[] List() {
      lock (gate) return Numbers().Select(Info).Concat(attached.Select(Info)).ToArray();
    }

    static Attached Virtual(int number) { lock (gate) return attached.FirstOrDefault(a => a.Number == number); }
    static Attached Virtual(string path) { string full = Path.GetFullPath(path); lock (gate) return attached.FirstOrDefault(a => a.Path == full); }

    static string PathOf(int number) {
      if (Physical(number)) return ImagePath(number);
      Attached disk = Virtual(number);
      if (disk == null) throw new IOException("Disk " + number + " neexistuje.");
      return disk.Path;
    }

    /// <summary>
    /// The check Storage.ps1 makes before it changes a disk: the number must still name the disk
    /// with that identity, size and sector.
    /// </summary>
    static DiskInfo Same(int number, string identity, long size, int sector) {
      DiskInfo current = List().FirstOrDefault(d => d.Number == number);
      if (current == null || current.Identity != identity || current.Size != size || current.Sector != sector) throw new IOException("Změnila se identita disku " + number + ". Obnovte seznam.");
      return current;
    }

    static void SetState(int number, bool offline, bool readOnly) {
      Attached disk = Virtual(number);
      if (disk != null) lock (gate) { disk.Offline = offline; disk.ReadOnly = readOnly; }
      else Keep(number, offline, readOnly);
    }

    static DiskInfo Attach(string path, bool readOnly) {
      string full = Path.GetFullPath(path);
      if (!File.Exists(full)) throw new IOException("Virtuální disk neexistuje: " + path);
      lock (gate) {
        Attached disk = attached.FirstOrDefault(a => a.Path == full);
        if (disk == null) {
          int number = Numbers().Concat(attached.Select(a => a.Number)).DefaultIfEmpty(-1).Max() + 1;
          attached.Add(disk = new Attached { Path = full, Number = number, ReadOnly = readOnly });
        }
        return Info(disk);
      }
    }

    static string Ps(string action, object request) {
      Request r = WindowsStorage.Json.Deserialize<Request>(WindowsStorage.Json.Serialize(request ?? new object()));
      switch (action) {
        case "List": return WindowsStorage.Json.Serialize(List());
        case "Dashboard": return WindowsStorage.Json.Serialize(List().Select(Used).ToArray());
        case "Layout": return WindowsStorage.Json.Serialize(Layout(PathOf(r.Number), r.Size, r.Sector, false));
        case "Offline": SetState(r.Number, true, r.Source || Same(r.Number, r.Identity, r.Size, r.Sector).ReadOnly); return "";
        case "RestoreSource": Same(r.Number, r.Identity, r.Size, r.Sector); SetState(r.Number, r.Offline, r.ReadOnly); return "";
        case "CreateVhdx":
          using (var file = new FileStream(r.Path, FileMode.CreateNew, FileAccess.Write)) file.SetLength(r.Size);
          return WindowsStorage.Json.Serialize(Attach(r.Path, false));
        case "WorkspaceAttach": return WindowsStorage.Json.Serialize(Attach(r.Path, false));
        case "Mount": return WindowsStorage.Json.Serialize(Attach(r.Path, true));
        case "Dismount": { Attached disk = Virtual(r.Path); if (disk != null) lock (gate) attached.Remove(disk); return ""; }
        case "WorkspaceLayout": {
          DiskInfo disk = Attach(r.Path, false);
          PartitionLayout layout = Layout(PathOf(disk.Number), disk.Size, disk.Sector, false);
          layout.Disk = disk;
          return WindowsStorage.Json.Serialize(layout);
        }
        case "ResizePlan": return WindowsStorage.Json.Serialize(ResizePlan(r));
        case "Health": return WindowsStorage.Json.Serialize(Health(r.Number));
      }
      throw new IOException("Náhrada Windows nezná akci " + action + ".");
    }

    static DiskInfo Used(DiskInfo disk) {
      try { disk.UsedBytes = Layout(PathOf(disk.Number), disk.Size, disk.Sector, true).Parts.Sum(p => p.Size); }
      catch (IOException) { disk.UsedBytes = 0; }
      disk.FreeBytes = disk.Size - disk.UsedBytes;
      return disk;
    }

    /// <summary>
    /// The partitions as LayoutReader reads them, with what Windows adds: Maximum reaches the next
    /// partition or the end of the usable area, Minimum is the end of the last MiB holding data
    /// (an NTFS volume's backup boot sector in the last sector is left out: Windows moves it),
    /// Used counts the MiBs holding data, and Floor is Used.
    /// </summary>
    static PartitionLayout Layout(string path, long size, int sector, bool tableOnly) {
      using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
        PartitionLayout layout = LayoutReader.Read(file, size, sector);
        if (tableOnly) return layout;
        long dataEnd = layout.Capacity - layout.TailReserve;
        byte[] chunk = new byte[MiB];
        foreach (PartitionItem part in layout.Parts) {
          part.Maximum = layout.Parts.Where(p => p.Offset > part.Offset).Select(p => p.Offset).DefaultIfEmpty(dataEnd).Min() - part.Offset;
          long last = 0, used = 0, end = part.Size - (part.FileSystem == "NTFS" ? sector : 0);
          for (long at = 0; at < end; at += MiB) {
            int n = (int)Math.Min(MiB, end - at);
            file.Position = part.Offset + at; CopyEngine.ExactRead(file, chunk, n);
            if (Array.FindIndex(chunk, 0, n, b => b != 0) >= 0) { last = at + n; used += n; }
          }
          part.Minimum = Math.Min(part.Size, Math.Max(MiB, (last + MiB - 1) / MiB * MiB));
          part.Used = used;
          part.Floor = Math.Min(part.Minimum, Math.Max(MiB, used));
        }
        return layout;
      }
    }

    static object ResizePlan(Request r) {
      string path = r.Rebuild ? Virtual(r.Path)?.Path : PathOf(r.Disk.Number);
      if (path == null) throw new IOException("Pracovní VHDX není připojený.");
      DiskInfo disk = r.Rebuild ? Info(Virtual(path)) : Same(r.Disk.Number, r.Disk.Identity, r.Disk.Size, r.Disk.Sector);
      if (disk.ReadOnly) throw new IOException("Disk je jen pro čtení.");
      PartitionLayout now = Layout(path, disk.Size, disk.Sector, false);
      using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
        var table = new Table(file, disk.Sector);
        // Shrinks go before growths, as Windows needs room for each step.
        foreach (PartitionItem part in r.Parts.Where(p => p.Desired != p.Size).OrderBy(p => p.Desired > p.Size)) {
          Cancelled(r);
          PartitionItem current = now.Parts.SingleOrDefault(p => p.Offset == part.Offset);
          if (current == null) throw new IOException("Oddíl na pozici " + part.Offset + " neexistuje.");
          // In the working copy Windows frees the end of an NTFS volume down to its Floor.
          long lowest = r.Rebuild && current.FileSystem == "NTFS" ? current.Floor : current.Minimum;
          if (part.Desired < lowest || part.Desired > current.Maximum) throw new IOException("Windows nepodporuje velikost oddílu " + part.Number + ": povoleno " + lowest + " až " + current.Maximum + " B.");
          bool rebuild = r.Rebuild && current.Rebuild;
          table.Resize(part.Offset, part.Desired, rebuild);
          if (rebuild) Format(file, part.Offset, current.FileSystem, disk.Sector);
        }
        foreach (PartitionItem part in r.NewParts ?? new PartitionItem[0]) {
          Cancelled(r);
          table.Add(part.Offset, part.Desired, part.FileSystem);
          Format(file, part.Offset, part.FileSystem, disk.Sector);
        }
        table.Save();
        PartitionLayout result = LayoutReader.Read(file, disk.Size, disk.Sector);
        if (r.Rebuild) { result.Disk = disk; result.Note = "Náhrada Windows upravila jen tabulku oddílů a zaváděcí sektory; soubory nekopírovala."; }
        return result;
      }
    }

    static void Cancelled(Request r) {
      if (!string.IsNullOrEmpty(r.CancelFile) && File.Exists(r.CancelFile)) throw new IOException("Operace byla zrušena.");
    }

    /// <summary>
    /// A fresh boot sector with the file system's signature and a new serial; for exFAT the whole
    /// boot region with its checksum sector.
    /// </summary>
    static void Format(Stream disk, long offset, string fileSystem, int sector) {
      int bytesPerSector = Math.Max(512, sector);
      byte[] boot = new byte[12 * bytesPerSector];
      byte[] serial = Guid.NewGuid().ToByteArray();
      boot[0] = 0xEB; boot[2] = 0x90; boot[510] = 0x55; boot[511] = 0xAA;
      Array.Copy(BitConverter.GetBytes((ushort)bytesPerSector), 0, boot, 11, 2);
      if (fileSystem == "exFAT") {
        Encoding.ASCII.GetBytes("EXFAT   ").CopyTo(boot, 3);
        Array.Copy(serial, 0, boot, 100, 4);
        boot[108] = (byte)(bytesPerSector == 4096 ? 12 : 9);
        Array.Clear(boot, 11, 2);
        byte[] checksum = BitConverter.GetBytes(FatSerial.ExFatChecksum(boot, bytesPerSector));
        for (int at = 0; at < bytesPerSector; at += 4) Array.Copy(checksum, 0, boot, 11 * bytesPerSector + at, 4);
      } else if (fileSystem == "FAT32") {
        Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(boot, 3);
        Array.Copy(serial, 0, boot, 67, 4);
        Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot, 82);
      } else Encoding.ASCII.GetBytes("NTFS    ").CopyTo(boot, 3);
      disk.Position = offset; disk.Write(boot, 0, fileSystem == "exFAT" ? boot.Length : bytesPerSector);
    }

    static string[] Health(int number) {
      DiskInfo disk = List().FirstOrDefault(d => d.Number == number);
      if (disk == null) return new string[0];
      long[][] bad = Physical(number) ? State(number).Bad ?? new long[0][] : new long[0][];
      return new[] {
        "Stav disku " + number + " (náhrada Windows): " + (disk.Offline ? "offline" : "online") + (disk.ReadOnly ? ", jen pro čtení" : ""),
        "Nečitelné úseky podle disk" + number + ".json: " + bad.Length + " (" + bad.Sum(b => b[1]) + " B)"
      };
    }

    static FileStream Open(DiskInfo d, bool write) {
      DiskInfo current = WindowsStorage.Fresh(d);
      bool physical = Physical(d.Number);
      if (write && current.ReadOnly) throw new IOException("Disk " + d.Number + " je jen pro čtení (Windows 19).");
      return new DiskStream(PathOf(d.Number), write, physical ? State(d.Number).Bad : null);
    }

    static IDisposable Lock(DiskInfo d, bool source) {
      lock (gate) if (!locked.Add(d.Number)) throw new IOException("Svazek USB média je používán (Windows 5). Zavřete otevřené soubory a operaci zopakujte.");
      return new VolumeLock(d.Number);
    }

    sealed class VolumeLock : IDisposable {
      readonly int number;
      public VolumeLock(int disk) { number = disk; }
      public void Dispose() { lock (gate) locked.Remove(number); }
    }
  }

  /// <summary>
  /// The disk as kernel32 opens it: a read that touches an unreadable range fails.
  /// </summary>
  sealed class DiskStream : FileStream {
    readonly long[][] bad;
    public DiskStream(string path, bool write, long[][] unreadable) : base(path, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite) { bad = unreadable ?? new long[0][]; }
    public override int Read(byte[] array, int offset, int count) {
      long at = Position;
      foreach (long[] range in bad)
        if (at < range[0] + range[1] && range[0] < at + count) throw new IOException("Chyba CRC dat na bajtu " + Math.Max(at, range[0]) + " (Windows 23).");
      return base.Read(array, offset, count);
    }
  }

  /// <summary>
  /// The partition table of a GPT or MBR disk, changed entry by entry and written back whole.
  /// </summary>
  sealed class Table {
    readonly Stream disk;
    readonly int sector;
    readonly byte[] header, entries, mbr;
    readonly int count, size;

    public Table(Stream disk, int sector) {
      this.disk = disk; this.sector = sector;
      mbr = new byte[sector]; disk.Position = 0; CopyEngine.ExactRead(disk, mbr, sector);
      byte[] first = new byte[sector]; CopyEngine.ExactRead(disk, first, sector);
      if (Encoding.ASCII.GetString(first, 0, 8) == "EFI PART") entries = PartitionMover.ReadTable(disk, sector, out header, out count, out size);
    }

    int Find(long offset) {
      for (int i = 0; i < (entries != null ? count : 4); i++) {
        bool used = entries != null ? entries.Skip(i * size).Take(16).Any(b => b != 0) : mbr[446 + i * 16 + 4] != 0;
        long start = entries != null ? (long)BitConverter.ToUInt64(entries, i * size + 32) * sector : BitConverter.ToUInt32(mbr, 446 + i * 16 + 8) * (long)sector;
        if (used && start == offset) return i;
      }
      throw new IOException("Oddíl na pozici " + offset + " neexistuje.");
    }

    /// <summary>
    /// A recreated partition keeps its type and gets a new GUID.
    /// </summary>
    public void Resize(long offset, long bytes, bool recreate) {
      int i = Find(offset);
      if (entries == null) { Array.Copy(BitConverter.GetBytes((uint)(bytes / sector)), 0, mbr, 446 + i * 16 + 12, 4); return; }
      Array.Copy(BitConverter.GetBytes((ulong)((offset + bytes) / sector - 1)), 0, entries, i * size + 40, 8);
      if (recreate) Array.Copy(Guid.NewGuid().ToByteArray(), 0, entries, i * size + 16, 16);
    }

    public void Add(long offset, long bytes, string fileSystem) {
      for (int i = 0; i < (entries != null ? count : 4); i++) {
        if (entries == null) {
          if (mbr[446 + i * 16 + 4] != 0) continue;
          int at = 446 + i * 16;
          mbr[at + 4] = (byte)(fileSystem == "FAT32" ? 0x0C : 0x07);
          Array.Copy(BitConverter.GetBytes((uint)(offset / sector)), 0, mbr, at + 8, 4);
          Array.Copy(BitConverter.GetBytes((uint)(bytes / sector)), 0, mbr, at + 12, 4);
          return;
        }
        if (entries.Skip(i * size).Take(16).Any(b => b != 0)) continue;
        int e = i * size;
        Array.Clear(entries, e, size);
        new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7").ToByteArray().CopyTo(entries, e);
        Guid.NewGuid().ToByteArray().CopyTo(entries, e + 16);
        Array.Copy(BitConverter.GetBytes((ulong)(offset / sector)), 0, entries, e + 32, 8);
        Array.Copy(BitConverter.GetBytes((ulong)((offset + bytes) / sector - 1)), 0, entries, e + 40, 8);
        Encoding.Unicode.GetBytes("Basic data partition").CopyTo(entries, e + 56);
        return;
      }
      throw new IOException("Tabulka oddílů je plná.");
    }

    public void Save() {
      if (entries != null) PartitionMover.WriteTable(disk, sector, header, entries);
      else { disk.Position = 0; disk.Write(mbr, 0, sector); CopyEngine.Commit(disk); }
    }
  }
}
