using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DiskClone {
  // Přesun dat jednoho oddílu GPT na nový začátek a úprava jeho záznamu v obou tabulkách.
  public static class PartitionMover {
    const int Chunk = 4 * 1024 * 1024;

    /// <summary>
    /// Reads the primary GPT header and its entry array, rounded up to whole sectors.
    /// </summary>
    internal static byte[] ReadTable(Stream disk, int sector, out byte[] header, out int count, out int size) {
      header = new byte[sector]; disk.Position = sector; CopyEngine.ExactRead(disk, header, sector);
      if (Encoding.ASCII.GetString(header, 0, 8) != "EFI PART") throw new IOException("Přesouvat lze jen oddíl na disku GPT.");
      count = checked((int)BitConverter.ToUInt32(header, 80)); size = checked((int)BitConverter.ToUInt32(header, 84));
      byte[] table = new byte[checked((int)((count * (long)size + sector - 1L) / sector * sector))];
      disk.Position = checked((long)BitConverter.ToUInt64(header, 72) * sector); CopyEngine.ExactRead(disk, table, table.Length);
      return table;
    }

    /// <summary>
    /// Writes the entry array to both its places, then both headers with the new array CRC and
    /// their own CRCs. Headers go last, as in WorkspaceIdentity.
    /// </summary>
    internal static void WriteTable(Stream disk, int sector, byte[] header, byte[] table) {
      uint crc = Gpt.Crc(table, 0, checked((int)(BitConverter.ToUInt32(header, 80) * (long)BitConverter.ToUInt32(header, 84))));
      long backupAt = checked((long)BitConverter.ToUInt64(header, 32) * sector);
      byte[] backup = new byte[sector]; disk.Position = backupAt; CopyEngine.ExactRead(disk, backup, sector);
      foreach (byte[] h in new[] { header, backup }) {
        disk.Position = checked((long)BitConverter.ToUInt64(h, 72) * sector); disk.Write(table, 0, table.Length);
        Array.Copy(BitConverter.GetBytes(crc), 0, h, 88, 4); Array.Clear(h, 16, 4);
        Array.Copy(BitConverter.GetBytes(Gpt.Crc(h, 0, (int)BitConverter.ToUInt32(h, 12))), 0, h, 16, 4);
      }
      disk.Position = sector; disk.Write(header, 0, sector);
      disk.Position = backupAt; disk.Write(backup, 0, sector);
      CopyEngine.Commit(disk);
    }

    public static void Move(Stream disk, long capacity, int sector, long from, long to, long length, CancellationToken cancel, Action<long, long, string> progress) {
      if (from % sector != 0 || to % sector != 0 || length % sector != 0 || length <= 0 || to < 0 || checked(to + length) > capacity) throw new IOException("Neplatný cíl přesunu oddílu.");
      byte[] header; int count, size; byte[] table = ReadTable(disk, sector, out header, out count, out size);
      int entry = -1;
      for (int i = 0; i < count && entry < 0; i++) {
        bool used = false; for (int k = 0; k < 16; k++) used |= table[i * size + k] != 0;
        if (used && (long)BitConverter.ToUInt64(table, i * size + 32) * sector == from) entry = i * size;
      }
      if (entry < 0) throw new IOException("Na pozici " + from + " nezačíná žádný oddíl GPT.");

      // Moving up copies from the end and moving down from the start, so overlapping ranges
      // never overwrite data that is still to be copied.
      byte[] buffer = new byte[Chunk];
      for (long done = 0; done < length;) {
        cancel.ThrowIfCancellationRequested();
        int n = (int)Math.Min(Chunk, length - done);
        long at = to > from ? length - done - n : done;
        disk.Position = from + at; CopyEngine.ExactRead(disk, buffer, n);
        disk.Position = to + at; disk.Write(buffer, 0, n);
        done += n;
        if (progress != null) progress(done, length, "Přesun oddílu");
      }
      CopyEngine.Commit(disk);

      Array.Copy(BitConverter.GetBytes((ulong)(to / sector)), 0, table, entry + 32, 8);
      Array.Copy(BitConverter.GetBytes((ulong)((to + length) / sector - 1)), 0, table, entry + 40, 8);
      WriteTable(disk, sector, header, table);
      Gpt.Validate(disk, capacity, sector);
    }
  }
}
