/*
 * Replaces a disk's identifiers with fresh ones and later writes the source's identifiers back.
 * Isolate rewrites the disk in place and records, per partition byte offset, each original GUID
 * and its replacement. PreserveOriginal then takes the disk ID and GUIDs from the source layout,
 * and Rekey follows partitions that move. Restore runs the same rewrite from that state, also
 * putting back MBR types and boot flags or GPT attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiskClone {
 // Disk identity isolation. The original partition identifiers are retained,
 // the working copy receives fresh identifiers during writes, and restore writes
 // back the original identifiers.
 public sealed class WorkspaceIdentity {
  /// <summary>
  /// Keyed by partition start in bytes (start LBA times sector size); filled only for GPT disks.
  /// </summary>
  readonly Dictionary<long, Guid> original = new Dictionary<long, Guid>();
  readonly Dictionary<long, Guid> temporary = new Dictionary<long, Guid>();
  /// <summary>
  /// diskId holds 4 bytes for MBR and 16 for GPT.
  /// </summary>
  byte[] diskId; bool gpt; PartitionLayout sourceLayout;
  static uint U32(byte[] b, int at) { return BitConverter.ToUInt32(b, at); }
  static ulong U64(byte[] b, int at) { return BitConverter.ToUInt64(b, at); }
  static void Put(byte[] b, int at, uint n) { Array.Copy(BitConverter.GetBytes(n), 0, b, at, 4); }
  public static WorkspaceIdentity Isolate(Stream raw, long capacity, int sector) { WorkspaceIdentity id = new WorkspaceIdentity(); id.Rewrite(raw, capacity, sector, false); return id; }
  /// <summary>
  /// Parts of the copy whose offset has a temporary GUID get its string form; other parts keep
  /// theirs.
  /// </summary>
  public PartitionPlan TemporaryPlan(PartitionPlan plan) { PartitionPlan temp = plan.Copy(); Guid g; foreach (PartitionItem it in temp.Original.Parts) if (temporary.TryGetValue(it.Offset, out g)) it.Guid = g.ToString(); return temp; }
  /// <summary>
  /// Must follow Isolate: every GPT source part must already have an original recorded at its
  /// offset, otherwise IOException. An MBR disk ID is parsed as hex, so "1A2B3C4D" becomes
  /// 0x1A2B3C4D.
  /// </summary>
  public void PreserveOriginal(PartitionLayout source) { sourceLayout = source.Copy(); if (string.IsNullOrEmpty(source.DiskId)) throw new IOException("Chybí původní identifikátor disku."); diskId = source.Style == "GPT" ? new Guid(source.DiskId).ToByteArray() : BitConverter.GetBytes(Convert.ToUInt32(source.DiskId, 16)); if (source.Style == "GPT") foreach (PartitionItem it in source.Parts) { if (!original.ContainsKey(it.Offset)) throw new IOException("Pracovní kopie změnila oddíly."); original[it.Offset] = new Guid(it.Guid); } }
  public void Restore(Stream raw, long capacity, int sector) { Rewrite(raw, capacity, sector, true); }
  /// <summary>
  /// Moves each store's entry from the old start to the new one, so Restore still matches
  /// partitions by offset.
  /// </summary>
  public void Rekey(long from, long to) { Guid g; if (original.TryGetValue(from, out g)) { original.Remove(from); original[to] = g; } if (temporary.TryGetValue(from, out g)) { temporary.Remove(from); temporary[to] = g; } if (sourceLayout != null) foreach (PartitionItem it in sourceLayout.Parts) if (it.Offset == from) it.Offset = to; }

  void Rewrite(Stream raw, long capacity, int sector, bool restore) {
   PartitionLayout layout = LayoutReader.Read(raw, capacity, sector); gpt = layout.Style == "GPT";
   // The MBR signature sits at bytes 440–443, and a new one is the first 4 bytes of a new GUID. On
   // restore, each primary entry at 446+16i with a nonzero type byte is matched by start: LBA 2048
   // with 512-byte sectors gives offset 1048576.
   if (!gpt) { byte[] mbr = new byte[sector]; raw.Position = 0; CopyEngine.ExactRead(raw, mbr, sector); if (!restore) { diskId = mbr.Skip(440).Take(4).ToArray(); Guid g = Guid.NewGuid(); Array.Copy(g.ToByteArray(), 0, mbr, 440, 4); }
    else { Array.Copy(diskId, 0, mbr, 440, 4); if (sourceLayout != null) for (int i = 0; i < 4; i++) { int z = 446 + i * 16; if (mbr[z + 4] != 0) { long offset = U32(mbr, z + 8) * (long)sector; PartitionItem found = sourceLayout.Parts.SingleOrDefault(p => p.Offset == offset); if (found != null) { mbr[z + 4] = Convert.ToByte(found.Kind.Substring(4), 16); mbr[z] = found.BootProtected ? (byte)0x80 : (byte)0; } } } }
    raw.Position = 0; raw.Write(mbr, 0, sector); raw.Flush(); return; }
   // Entry count and size come from header bytes 80 and 84, and the read rounds up to whole
   // sectors: 1000 bytes with 512-byte sectors reads 1024. Checked arithmetic throws instead of
   // wrapping.
   byte[] h = new byte[sector]; raw.Position = sector; CopyEngine.ExactRead(raw, h, sector); int entries = checked((int)U32(h, 80)), size = checked((int)U32(h, 84)); int len = checked(entries * size), alloc = checked((int)(((long)len + sector - 1) / sector * sector));
   byte[] arr = new byte[alloc]; raw.Position = checked((long)U64(h, 72) * sector); CopyEngine.ExactRead(raw, arr, arr.Length);
   if (!restore) { diskId = h.Skip(56).Take(16).ToArray(); Array.Copy(Guid.NewGuid().ToByteArray(), 0, h, 56, 16); } else Array.Copy(diskId, 0, h, 56, 16);
   // An entry counts as used when its first 16 bytes (type GUID) are nonzero. Single throws unless
   // the source layout has exactly one part at that offset.
   for (int i = 0; i < entries; i++) { int at = i * size; bool used = false; for (int j = 0; j < 16; j++) used |= arr[at + j] != 0; if (!used) continue; long offset = checked((long)U64(arr, at + 32) * sector); Guid g; if (!restore) { byte[] unique = new byte[16]; Array.Copy(arr, at + 16, unique, 0, 16); original.Add(offset, new Guid(unique)); g = Guid.NewGuid(); temporary.Add(offset, g); } else if (!original.TryGetValue(offset, out g)) continue; Array.Copy(g.ToByteArray(), 0, arr, at + 16, 16); if (restore && sourceLayout != null) { PartitionItem item = sourceLayout.Parts.Single(x => x.Offset == offset); Array.Copy(BitConverter.GetBytes(item.Attributes), 0, arr, at + 48, 8); } }
   // The array CRC covers len bytes, not the padding. The header CRC field is zeroed before
   // hashing the header size read from byte 12.
   uint crc = Gpt.Crc(arr, 0, len); Put(h, 88, crc); Put(h, 16, 0); Put(h, 16, Gpt.Crc(h, 0, (int)U32(h, 12)));
   // The backup header in the last sector gets the same disk GUID and array CRC but its own CRC.
   byte[] backup = new byte[sector]; raw.Position = capacity - sector; CopyEngine.ExactRead(raw, backup, sector); Array.Copy(h, 56, backup, 56, 16); Put(backup, 88, crc); Put(backup, 16, 0); Put(backup, 16, Gpt.Crc(backup, 0, (int)U32(backup, 12)));
   raw.Position = checked((long)U64(h, 72) * sector); raw.Write(arr, 0, arr.Length); raw.Position = checked((long)U64(backup, 72) * sector); raw.Write(arr, 0, arr.Length);
   // Headers are written after both arrays, then Validate rereads the result.
   raw.Position = sector; raw.Write(h, 0, h.Length); raw.Position = capacity - sector; raw.Write(backup, 0, backup.Length); raw.Flush(); Gpt.Validate(raw, capacity, sector); }
 }

 // Rescue segment and its state.
 public enum RescueState { Untried, Careful, Skipped, Bad, Hang, Final, Done } public struct RescueSegment { public long Start, Length; public RescueState State; }
}
