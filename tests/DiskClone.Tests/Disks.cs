/*
 * Builds throwaway disk images and ties the program's static test hooks to one temporary folder:
 * the constructor installs the WindowsDisks host there and points the journal and settings into
 * it, and Dispose clears every hook and deletes the folder. The hooks are static and shared, which
 * is why the assembly runs its tests one at a time. Gpt and Mbr write whole images with tables and
 * boot sectors the layout code recognises, and Sha and Read let tests compare images by digest or
 * byte range.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskClone.Tests {
  /// <summary>
  /// A folder of disk images with the stand-in for Windows installed over it, as WindowsDisks.exe
  /// starts the program; the journal and the settings live in the same folder.
  /// </summary>
  public sealed class Disks : IDisposable {
    public const long MiB = 1048576;
    public const string Basic = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7", Recovery = "de94bba4-06d1-4d40-a16a-bfd50179d6ac";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "diskclone-" + Guid.NewGuid().ToString("N"));

    public Disks() {
      Directory.CreateDirectory(Folder);
      WindowsDisks.Host.Install(Folder);
      DiskJournal.TestDirectory = Path.Combine(Folder, "pending");
      Options.TestLocation = Path.Combine(Folder, "settings.json");
    }

    public void Dispose() {
      // Leaving any hook set would carry this folder into the next test.
      WindowsStorage.TestBackend = null; WindowsStorage.TestOpen = null; WindowsStorage.TestRemovable = null; WindowsStorage.TestLock = null; WindowsStorage.TestHosts = null;
      DiskJournal.TestDirectory = null; Options.TestLocation = null;
      try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    public string File(string name) { return Path.Combine(Folder, name); }
    public string Image(int number) { return File("disk" + number + ".img"); }
    /// <summary>
    /// Single throws unless exactly one listed disk has that number.
    /// </summary>
    public DiskInfo Disk(int number) { return WindowsStorage.List().Single(d => d.Number == number); }
    /// <summary>
    /// JobTests writes a Bad list here to make a byte range of the disk unreadable.
    /// </summary>
    public void Json(int number, string json) { System.IO.File.WriteAllText(File("disk" + number + ".json"), json); }

    /// <summary>
    /// A GPT disk: each part is start MiB, size MiB, type GUID and file system ("NTFS", "FAT32",
    /// "exFAT" or ""), with a boot sector LayoutReader recognises and a MiB of data after it.
    /// </summary>
    public string Gpt(int number, long sizeMiB, params object[][] parts) {
      string path = Image(number);
      using (var disk = new FileStream(path, FileMode.Create)) {
        disk.SetLength(sizeMiB * MiB);
        long sectors = sizeMiB * MiB / 512;
        // Protective MBR: one type 0xEE entry from LBA 1 covering the rest of the disk, plus the
        // 0x55AA signature.
        byte[] mbr = new byte[512]; mbr[446 + 4] = 0xEE; Put(mbr, 446 + 8, 1u); Put(mbr, 446 + 12, (uint)(sectors - 1)); mbr[510] = 0x55; mbr[511] = 0xAA;
        Write(disk, 0, mbr);
        // 128 entries of 128 bytes, 16384 bytes or 32 sectors, placed at LBA 2..33.
        byte[] table = new byte[128 * 128];
        for (int i = 0; i < parts.Length; i++) {
          // For example part {1, 6, ...} gives start LBA 2048 and inclusive end 2048 + 12288 - 1 =
          // 14335.
          long start = Convert.ToInt64(parts[i][0]) * MiB / 512, end = start + Convert.ToInt64(parts[i][1]) * MiB / 512 - 1;
          new Guid((string)parts[i][2]).ToByteArray().CopyTo(table, i * 128);
          Guid.NewGuid().ToByteArray().CopyTo(table, i * 128 + 16);
          Put(table, i * 128 + 32, (ulong)start); Put(table, i * 128 + 40, (ulong)end);
          Encoding.Unicode.GetBytes("Part " + (i + 1)).CopyTo(table, i * 128 + 56);
          Boot(disk, start * 512, (string)parts[i][3]);
        }
        byte[] header = new byte[512];
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(header, 0); Put(header, 8, 0x10000u); Put(header, 12, 92u);
        // First usable LBA 34 follows the primary table; last usable is sectors - 34, leaving the
        // 32-sector backup table and the backup header at the end.
        Put(header, 24, 1UL); Put(header, 32, (ulong)(sectors - 1)); Put(header, 40, 34UL); Put(header, 48, (ulong)(sectors - 34));
        Guid.NewGuid().ToByteArray().CopyTo(header, 56); Put(header, 72, 2UL); Put(header, 80, 128u); Put(header, 84, 128u);
        Put(header, 88, DiskClone.Gpt.Crc(table, 0, table.Length));
        // The backup is cloned before either header CRC is written, so each CRC is computed with
        // its own CRC field still zero; it swaps current and backup LBA and points at the backup
        // table at sectors - 33.
        byte[] backup = (byte[])header.Clone(); Put(backup, 24, (ulong)(sectors - 1)); Put(backup, 32, 1UL); Put(backup, 72, (ulong)(sectors - 33));
        foreach (byte[] h in new[] { header, backup }) Put(h, 16, DiskClone.Gpt.Crc(h, 0, 92));
        Write(disk, 512, header); Write(disk, 1024, table); Write(disk, (sectors - 33) * 512, table); Write(disk, (sectors - 1) * 512, backup);
      }
      return path;
    }

    /// <summary>
    /// An MBR disk: each part is start MiB, size MiB, type byte and file system.
    /// </summary>
    public string Mbr(int number, long sizeMiB, params object[][] parts) {
      string path = Image(number);
      using (var disk = new FileStream(path, FileMode.Create)) {
        disk.SetLength(sizeMiB * MiB);
        // The value at 440 is the disk signature LayoutReader reports as DiskId.
        byte[] mbr = new byte[512]; mbr[510] = 0x55; mbr[511] = 0xAA; Put(mbr, 440, 0x12345678u);
        for (int i = 0; i < parts.Length; i++) {
          int at = 446 + i * 16; mbr[at + 4] = Convert.ToByte(parts[i][2]);
          // Entries hold start LBA and sector count; nothing checks overlap or the disk end, which
          // lets tests build invalid layouts.
          Put(mbr, at + 8, (uint)(Convert.ToInt64(parts[i][0]) * MiB / 512)); Put(mbr, at + 12, (uint)(Convert.ToInt64(parts[i][1]) * MiB / 512));
          Boot(disk, Convert.ToInt64(parts[i][0]) * MiB, (string)parts[i][3]);
        }
        Write(disk, 0, mbr);
      }
      return path;
    }

    static void Boot(Stream disk, long offset, string fileSystem) {
      // Every boot sector gets a jump byte, 512 bytes per sector at offset 11 and the 0x55AA
      // signature; the file system only changes the marker and serial fields.
      byte[] boot = new byte[512]; boot[0] = 0xEB; boot[510] = 0x55; boot[511] = 0xAA; Put(boot, 11, (ushort)512);
      if (fileSystem == "NTFS") Encoding.ASCII.GetBytes("NTFS    ").CopyTo(boot, 3);
      if (fileSystem == "exFAT") { Encoding.ASCII.GetBytes("EXFAT   ").CopyTo(boot, 3); boot[108] = 9; Put(boot, 100, 0xE0E0E0E0u); }
      if (fileSystem == "FAT32") { Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot, 82); Put(boot, 67, 0xF32F32F3u); }
      Write(disk, offset, boot);
      // The pattern MiB starts one MiB past the partition start, not right after the boot sector,
      // so moved or copied data can be checked at that offset.
      byte[] data = Enumerable.Range(0, (int)MiB).Select(i => (byte)(i * 7 + 1)).ToArray();
      Write(disk, offset + MiB, data);
    }

    public static void Write(Stream disk, long at, byte[] bytes) { disk.Position = at; disk.Write(bytes, 0, bytes.Length); }
    static void Put(byte[] b, int at, uint v) { BitConverter.GetBytes(v).CopyTo(b, at); }
    static void Put(byte[] b, int at, ulong v) { BitConverter.GetBytes(v).CopyTo(b, at); }
    static void Put(byte[] b, int at, ushort v) { BitConverter.GetBytes(v).CopyTo(b, at); }

    public static string Sha(string path, long length) {
      // Only the first length bytes are hashed, so an image longer than its source disk still
      // compares.
      using (var file = System.IO.File.OpenRead(path)) return CopyEngine.Digest(file, length, CancellationToken.None, null, "");
    }

    public static byte[] Read(string path, long at, int count) {
      using (var file = System.IO.File.OpenRead(path)) { byte[] b = new byte[count]; file.Position = at; CopyEngine.ExactRead(file, b, count); return b; }
    }
  }
}
