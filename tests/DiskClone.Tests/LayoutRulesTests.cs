/*
 * Checks the rules under the layout code directly on small Disks images and hand-built plans: GPT
 * validation, fitting a GPT into a smaller capacity, LayoutReader on GPT and MBR, PartitionPlan
 * and ResizeRules arithmetic, serial writing for FAT32 and exFAT, isolating and restoring disk
 * identities, and moving a partition's data and entry. Plan and Ntfs build layouts in memory with
 * 512-byte sectors and a 33-sector tail reserve, so plan tests need no image.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DiskClone.Tests {
  public class LayoutRulesTests : IDisposable {
    const long MiB = Disks.MiB;
    readonly Disks disks = new Disks();
    public void Dispose() { disks.Dispose(); }

    FileStream Open(string path) { return new FileStream(path, FileMode.Open, FileAccess.ReadWrite); }

    [Fact]
    public void GptValidateRejectsDamagedTables() {
      string path = disks.Gpt(1, 8, new object[] { 1, 4, Disks.Basic, "NTFS" });
      using (var disk = Open(path)) {
        Gpt.Validate(disk, 8 * MiB, 512);
        // A wrong length or sector size must each be refused with its own message.
        Assert.Contains("délce", Assert.Throws<IOException>(() => Gpt.Validate(disk, 9 * MiB, 512)).Message);
        Assert.Contains("sektoru", Assert.Throws<IOException>(() => Gpt.Validate(disk, 8 * MiB, 4096)).Message);
        // Zeroing the last sector removes the backup header.
        Disks.Write(disk, 8 * MiB - 512, new byte[512]);
        Assert.Contains("Chybí záložní GPT", Assert.Throws<IOException>(() => Gpt.Validate(disk, 8 * MiB, 512)).Message);
        // Offset 20 of the primary header lies inside the 92 bytes its CRC covers.
        Disks.Write(disk, 512 + 20, new byte[] { 0x55 });
        Assert.Contains("CRC", Assert.Throws<IOException>(() => Gpt.Validate(disk, 8 * MiB, 512)).Message);
      }
      // A part from 1 to 9 MiB on an 8 MiB disk ends at LBA 18431, past the last usable LBA 16350.
      string outside = disks.Gpt(2, 8, new object[] { 1, 8, Disks.Basic, "NTFS" });
      using (var disk = Open(outside)) Assert.Contains("mimo použitelný rozsah", Assert.Throws<IOException>(() => Gpt.Validate(disk, 8 * MiB, 512)).Message);
    }

    [Fact]
    public void FitCapacityShrinksWhenPartitionsFitAndRefusesWhenNot() {
      using (var disk = Open(disks.Gpt(1, 16, new object[] { 1, 4, Disks.Basic, "NTFS" }))) {
        // The only partition ends at 5 MiB, inside the usable range of an 8 MiB disk, so the
        // shrink succeeds and validates.
        Assert.True(Gpt.FitCapacity(disk, 16 * MiB, 8 * MiB, 512));
        Gpt.Validate(disk, 8 * MiB, 512);
        Assert.Throws<IOException>(() => Gpt.Relocate(disk, 8 * MiB, 6 * MiB, 512));
        // At 5 MiB the last usable LBA is 10240 - 34 = 10206, but the partition ends at LBA 10239.
        Assert.Contains("přesahuje", Assert.Throws<IOException>(() => Gpt.FitCapacity(disk, 8 * MiB, 5 * MiB, 512)).Message);
        Assert.False(Gpt.FitCapacity(disk, 8 * MiB, 8 * MiB, 512));
      }
    }

    [Fact]
    public void LayoutReaderReadsGptAndMbrAndRejectsBadRanges() {
      using (var disk = Open(disks.Gpt(1, 16, new object[] { 1, 4, Disks.Basic, "NTFS" }, new object[] { 5, 4, Disks.Basic, "FAT32" }, new object[] { 9, 4, Disks.Recovery, "NTFS" }))) {
        PartitionLayout layout = LayoutReader.Read(disk, 16 * MiB, 512);
        Assert.Equal("GPT", layout.Style);
        // 16896 bytes is 33 sectors: the 32-sector backup table plus the backup header.
        Assert.Equal(16896, layout.TailReserve);
        Assert.Equal(new[] { "NTFS", "FAT32", "NTFS" }, layout.Parts.Select(p => p.FileSystem));
        // Only the FAT32 part can be rebuilt and only the Recovery-typed part moved, and that one
        // is not editable.
        Assert.Equal(new[] { true, true, false }, layout.Parts.Select(p => p.Editable));
        Assert.Equal(new[] { false, true, false }, layout.Parts.Select(p => p.Rebuild));
        Assert.Equal(new[] { false, false, true }, layout.Parts.Select(p => p.Movable));
        Assert.Equal("Recovery", layout.Parts[2].Name);
      }
      using (var disk = Open(disks.Mbr(2, 16, new object[] { 1, 4, 0x07, "NTFS" }, new object[] { 6, 4, 0x0C, "FAT32" }))) {
        PartitionLayout layout = LayoutReader.Read(disk, 16 * MiB, 512);
        Assert.Equal(new[] { "MBR:07", "MBR:0C" }, layout.Parts.Select(p => p.Kind));
        Assert.Equal(new[] { MiB, 6 * MiB }, layout.Parts.Select(p => p.Offset));
        // DiskId is the value Mbr stored at offset 440, in hex.
        Assert.Equal("12345678", layout.DiskId);
      }
      // 1..7 MiB and 4..8 MiB overlap, so reading must fail.
      using (var disk = Open(disks.Mbr(3, 16, new object[] { 1, 6, 0x07, "NTFS" }, new object[] { 4, 4, 0x07, "NTFS" })))
        Assert.Throws<IOException>(() => LayoutReader.Read(disk, 16 * MiB, 512));
      // 10..18 MiB runs past a 16 MiB disk.
      using (var disk = Open(disks.Mbr(4, 16, new object[] { 10, 8, 0x07, "NTFS" })))
        Assert.Throws<IOException>(() => LayoutReader.Read(disk, 16 * MiB, 512));
    }

    static PartitionPlan Plan(long capacity, params PartitionItem[] parts) {
      // Movable parts get the Recovery type and the rest Basic, matching how LayoutReader marks
      // only Recovery parts movable.
      foreach (var p in parts) { p.Desired = p.Size; p.Kind = p.Movable ? Disks.Recovery : Disks.Basic; }
      return new PartitionPlan { Original = new PartitionLayout { Capacity = capacity, Sector = 512, Style = "GPT", TailReserve = 16896, Parts = parts }, Capacity = capacity };
    }

    static PartitionItem Ntfs(long offset, long size) { return new PartitionItem { Number = (int)(offset / MiB), Offset = offset, Size = size, FileSystem = "NTFS", Editable = true, Minimum = MiB }; }

    [Fact]
    public void PartitionPlanValidatesFitsMovesTheTailAndRollsBackAdd() {
      PartitionPlan plan = Plan(1024 * MiB, Ntfs(MiB, 700 * MiB), new PartitionItem { Number = 2, Offset = 800 * MiB, Size = 100 * MiB, Movable = true, Minimum = 100 * MiB });
      plan.MoveTail();
      // MoveTail puts the 100 MiB movable part at 1024 - 100 - 1 = 923 MiB.
      Assert.Equal(923 * MiB, plan.Original.Parts[1].Move);
      // The NTFS add at 702 MiB is refused although a larger exFAT add at the same offset is
      // accepted below; the FAT32 add at 700 MiB overlaps part 0, which ends at 701 MiB, and
      // neither failure leaves a new part behind.
      Assert.Throws<IOException>(() => plan.Add(702 * MiB, 100 * MiB, "NTFS"));
      Assert.Throws<IOException>(() => plan.Add(700 * MiB, 200 * MiB, "FAT32"));
      Assert.Empty(plan.NewParts);
      plan.Add(702 * MiB, 200 * MiB, "exFAT");
      Assert.Single(plan.NewParts);

      PartitionPlan smaller = Plan(1024 * MiB, Ntfs(MiB, 700 * MiB), new PartitionItem { Number = 2, Offset = 800 * MiB, Size = 100 * MiB, Movable = true, Minimum = 100 * MiB });
      smaller.Capacity = 600 * MiB;
      smaller.Fit();
      // At 600 MiB the tail moves to 600 - 100 - 1 = 499 MiB and part 0 shrinks to 498 MiB, ending
      // exactly there.
      Assert.Equal(499 * MiB, smaller.Original.Parts[1].Move);
      Assert.Equal(498 * MiB, smaller.Original.Parts[0].Desired);
      smaller.Original.Parts[0].Desired = 600 * MiB;
      Assert.Throws<IOException>(() => smaller.Validate());
      smaller.Original.Parts[0].Minimum = 550 * MiB; smaller.Original.Parts[0].Desired = 700 * MiB;
      // A 550 MiB minimum from 1 MiB would end at 551, past 499, so Fit fails and leaves Desired
      // unchanged.
      Assert.Throws<IOException>(() => smaller.Fit());
      Assert.Equal(700 * MiB, smaller.Original.Parts[0].Desired);

      PartitionPlan two = Plan(1024 * MiB, Ntfs(MiB, 700 * MiB), new PartitionItem { Number = 2, Offset = 800 * MiB, Size = 100 * MiB, Movable = true, Minimum = 100 * MiB }, new PartitionItem { Number = 3, Offset = 900 * MiB, Size = 100 * MiB, Movable = true, Minimum = 100 * MiB });
      two.Capacity = 950 * MiB;
      two.Fit();
      // Two tail parts stack from the end: 950 - 1 - 100 = 849 and 849 - 100 = 749 MiB; part 0 is
      // not moved, so its Move stays 0.
      Assert.Equal(new[] { 0, 749 * MiB, 849 * MiB }, two.Original.Parts.Select(p => p.Move));
    }

    [Fact]
    public void ResizeRulesRoundAndKeepWithinLimits() {
      PartitionPlan plan = Plan(1024 * MiB, Ntfs(MiB, 400 * MiB), new PartitionItem { Number = 2, Offset = 600 * MiB, Size = 100 * MiB, Reason = "Systémový oddíl" });
      plan.Original.Parts[0].Minimum = 200 * MiB;
      Assert.Equal(300 * MiB, ResizeRules.Size(plan, 0, 300 * MiB + 5000));
      // Part 0 starts at 1 MiB and part 1 at 600 MiB, so 599 MiB is the largest size; 600 overlaps
      // and 100 is below the 200 MiB minimum.
      Assert.Equal(599 * MiB, ResizeRules.Size(plan, 0, 599 * MiB));
      Assert.Throws<IOException>(() => ResizeRules.Size(plan, 0, 600 * MiB));
      Assert.Throws<IOException>(() => ResizeRules.Size(plan, 0, 100 * MiB));
      // A part with a Reason cannot be resized, and the Reason becomes the error message.
      Assert.Equal("Systémový oddíl", Assert.Throws<IOException>(() => ResizeRules.Size(plan, 1, 50 * MiB)).Message);
      var fat = new PartitionItem { Editable = true, Rebuild = true, FileSystem = "FAT32", Offset = MiB, Size = 30L << 30, Minimum = MiB };
      // Growing FAT32 to 33 GiB is refused although the 64 GiB disk has room.
      Assert.Throws<IOException>(() => ResizeRules.Size(Plan(64L << 30, fat), 0, 33L << 30));
      var used = new PartitionItem { Used = 40L << 30, ShrinkNow = 50L << 30, Floor = 30L << 30 };
      // 20 GiB is ShrinkNow 50 GiB minus Floor 30 GiB.
      Assert.Contains("Nepřesunutelná data brání dalším 20 GiB", ResizeRules.Shrink(used, false));
      Assert.Contains("v pracovní kopii", ResizeRules.Shrink(used, true));
    }

    [Fact]
    public void FatSerialRestoresFat32WithBackupAndExFatWithChecksum() {
      var fat32 = new MemoryStream(new byte[8 * 512]);
      // Byte 50 names sector 6 as the backup boot sector, where the test places the second copy.
      byte[] boot = new byte[512]; Encoding.ASCII.GetBytes("FAT32   ").CopyTo(boot, 82); boot[510] = 0x55; boot[511] = 0xAA; BitConverter.GetBytes((ushort)512).CopyTo(boot, 11); boot[50] = 6;
      Disks.Write(fat32, 0, boot); Disks.Write(fat32, 6 * 512, boot);
      Assert.True(FatSerial.Write(fat32, new VolumeSerial { Offset = 0, FileSystem = "FAT32", Value = 0xCAFEBABE }, 512));
      Assert.Equal(0xCAFEBABE, BitConverter.ToUInt32(fat32.ToArray(), 6 * 512 + 67));

      var exfat = new MemoryStream(new byte[24 * 512]);
      // Each exFAT boot region is 12 sectors; the copy at 12 × 512 is the backup region.
      byte[] region = new byte[12 * 512]; Encoding.ASCII.GetBytes("EXFAT   ").CopyTo(region, 3); region[108] = 9; region[510] = 0x55; region[511] = 0xAA;
      Disks.Write(exfat, 0, region); Disks.Write(exfat, 12 * 512, region);
      // The region has no FAT32 marker, so a FAT32 write returns false.
      Assert.False(FatSerial.Write(exfat, new VolumeSerial { FileSystem = "FAT32", Value = 1 }, 512));
      Assert.True(FatSerial.Write(exfat, new VolumeSerial { Offset = 0, FileSystem = "exFAT", Value = 0x12345678 }, 512));
      foreach (int copy in new[] { 0, 12 * 512 }) {
        byte[] written = exfat.ToArray().Skip(copy).Take(12 * 512).ToArray();
        Assert.Equal(0x12345678u, BitConverter.ToUInt32(written, 100));
        // Both regions must carry the new serial at offset 100 and a recomputed checksum in sector
        // 11 at offset 508.
        Assert.Equal(FatSerial.ExFatChecksum(written, 512), BitConverter.ToUInt32(written, 11 * 512 + 508));
      }
    }

    [Fact]
    public void WorkspaceIdentityIsolatesAndRestoresIdentifiers() {
      string path = disks.Gpt(1, 16, new object[] { 1, 4, Disks.Basic, "NTFS" }, new object[] { 6, 4, Disks.Basic, "NTFS" });
      using (var disk = Open(path)) {
        PartitionLayout before = LayoutReader.Read(disk, 16 * MiB, 512);
        // Isolate writes a new disk ID and new partition GUIDs into the image itself.
        WorkspaceIdentity identity = WorkspaceIdentity.Isolate(disk, 16 * MiB, 512);
        PartitionLayout isolated = LayoutReader.Read(disk, 16 * MiB, 512);
        Assert.NotEqual(before.DiskId, isolated.DiskId);
        Assert.NotEqual(before.Parts[0].Guid, isolated.Parts[0].Guid);
        identity.PreserveOriginal(before);
        // TemporaryPlan turns a plan on the original layout into one carrying the isolated GUIDs.
        Assert.Equal(isolated.Parts.Select(p => p.Guid), identity.TemporaryPlan(new PartitionPlan { Original = before, Capacity = 16 * MiB }).Original.Parts.Select(p => p.Guid));
        identity.Restore(disk, 16 * MiB, 512);
        PartitionLayout after = LayoutReader.Read(disk, 16 * MiB, 512);
        Assert.Equal(before.Signature(), after.Signature());
      }
    }

    [Fact]
    public void PartitionMoverMovesDataAndEntryBothWays() {
      string path = disks.Gpt(1, 32, new object[] { 1, 4, Disks.Basic, "NTFS" }, new object[] { 8, 4, Disks.Recovery, "NTFS" });
      byte[] data = Disks.Read(path, 8 * MiB, (int)(4 * MiB));
      using (var disk = Open(path)) {
        // 8 → 10 MiB moves forward and 10 → 6 MiB backward, each over a range overlapping its
        // source, and the data must come out intact at 6 MiB.
        PartitionMover.Move(disk, 32 * MiB, 512, 8 * MiB, 10 * MiB, 4 * MiB, System.Threading.CancellationToken.None, null);
        Assert.Equal(10 * MiB, LayoutReader.Read(disk, 32 * MiB, 512).Parts[1].Offset);
        PartitionMover.Move(disk, 32 * MiB, 512, 10 * MiB, 6 * MiB, 4 * MiB, System.Threading.CancellationToken.None, null);
        Assert.Equal(6 * MiB, LayoutReader.Read(disk, 32 * MiB, 512).Parts[1].Offset);
        // No partition starts at 20 MiB, so the move is refused.
        Assert.Throws<IOException>(() => PartitionMover.Move(disk, 32 * MiB, 512, 20 * MiB, 24 * MiB, MiB, System.Threading.CancellationToken.None, null));
      }
      Assert.Equal(data, Disks.Read(path, 6 * MiB, (int)(4 * MiB)));
      // Moves are refused on MBR disks.
      using (var disk = Open(disks.Mbr(2, 16, new object[] { 1, 4, 0x07, "NTFS" })))
        Assert.Throws<IOException>(() => PartitionMover.Move(disk, 16 * MiB, 512, MiB, 2 * MiB, MiB, System.Threading.CancellationToken.None, null));
    }
  }
}
