/*
 * Drives PartitionWorkflow on Disks images: a layout is planned with PartitionPlan and
 * ResizeRules, then saved to an image, restored from an image, applied in place to NTFS, or
 * rebuilt through a working copy. Each test reads the result back with LayoutReader and checks
 * sizes, offsets, file systems, kept partition GUIDs and where data ended up.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DiskClone.Tests {
  /// <summary>
  /// The partition jobs: a save with a changed layout and the editor's three writes.
  /// </summary>
  public class LayoutJobTests : IDisposable {
    const long MiB = Disks.MiB;
    readonly Disks disks = new Disks();
    public void Dispose() { disks.Dispose(); }

    PartitionRestoreJob Job(PartitionPlan plan) {
      Directory.CreateDirectory(disks.File("work"));
      // All jobs share one work folder, so a test can check it is empty afterwards.
      return new PartitionRestoreJob { Plan = plan, Directory = disks.File("work"), Verify = true };
    }

    [Fact]
    public void SaveWithGrownNtfsNewPartitionAndRecoveryAtTheEnd() {
      disks.Gpt(1, 64, new object[] { 1, 32, Disks.Basic, "NTFS" }, new object[] { 40, 16, Disks.Recovery, "NTFS" });
      PartitionLayout layout = LayoutReader.CopySource(disks.Disk(1));
      var plan = new PartitionPlan { Original = layout.Copy(), Capacity = 200 * MiB };
      plan.Fit();
      plan.Original.Parts[0].Desired = ResizeRules.Size(plan, 0, 48 * MiB);
      plan.Add(50 * MiB, 128 * MiB, "FAT32");
      PartitionRestoreJob job = Job(plan); job.Source = disks.Disk(1); job.SaveOnly = true; job.Output = disks.File("planned.img");
      PartitionWorkflow.Restore(job, CancellationToken.None, null);
      PartitionLayout saved = LayoutReader.Image(job.Output, 512);
      // The recovery part lands at 200 - 16 - 1 = 183 MiB, one MiB short of the end, and the new
      // FAT32 at 50 MiB ends at 178 MiB, before it.
      Assert.Equal(new[] { 1 * MiB, 50 * MiB, 183 * MiB }, saved.Parts.Select(p => p.Offset).ToArray());
      Assert.Equal(new[] { 48 * MiB, 128 * MiB, 16 * MiB }, saved.Parts.Select(p => p.Size).ToArray());
      Assert.Equal(new[] { "NTFS", "FAT32", "NTFS" }, saved.Parts.Select(p => p.FileSystem).ToArray());
      Assert.Equal(layout.Parts[0].Guid, saved.Parts[0].Guid);
      Assert.Equal(layout.Parts[1].Guid, saved.Parts[2].Guid);
      // The recovery part's pattern data, one MiB past its old start of 40 MiB, must now sit one
      // MiB past 183 MiB.
      Assert.Equal(Disks.Read(disks.Image(1), 41 * MiB, (int)MiB), Disks.Read(job.Output, 184 * MiB, (int)MiB));
      Assert.Empty(Directory.GetFiles(disks.File("work")));
    }

    [Fact]
    public void RestoreImgWithNewLayoutToDisk() {
      disks.Gpt(1, 32, new object[] { 1, 8, Disks.Basic, "NTFS" });
      disks.Gpt(2, 48);
      string image = disks.File("source.img");
      Operations.Run(new Job { Mode = 1, Source = disks.Disk(1), Output = image }, CancellationToken.None, null);
      var plan = new PartitionPlan { Original = LayoutReader.Image(image, 512), Capacity = disks.Disk(2).Size };
      // Desired is set directly, without ResizeRules, growing the 8 MiB NTFS part to 40 MiB on the
      // 48 MiB target.
      plan.Original.Parts[0].Desired = 40 * MiB;
      PartitionRestoreJob job = Job(plan); job.Image = image; job.Target = disks.Disk(2); job.Confirmation = "SMAZAT 2";
      Assert.Contains("Operace s novým rozložením dokončena", PartitionWorkflow.Restore(job, CancellationToken.None, null));
      PartitionLayout written = LayoutReader.Read(File.OpenRead(disks.Image(2)), 48 * MiB, 512);
      Assert.Equal(40 * MiB, written.Parts.Single().Size);
      Assert.Equal(plan.Original.Parts[0].Guid, written.Parts[0].Guid);
    }

    [Fact]
    public void ResizeDiskChangesNtfsSizeInPlace() {
      disks.Gpt(1, 32, new object[] { 1, 8, Disks.Basic, "NTFS" }, new object[] { 12, 8, Disks.Basic, "NTFS" });
      var plan = new PartitionPlan { Original = LayoutReader.Physical(disks.Disk(1)), Capacity = 32 * MiB };
      // 11 MiB takes part 0 from 1 MiB exactly up to part 1's start at 12 MiB, while part 1
      // shrinks from 8 to 4 MiB.
      plan.Original.Parts[0].Desired = ResizeRules.Size(plan, 0, 11 * MiB);
      plan.Original.Parts[1].Desired = ResizeRules.Size(plan, 1, 4 * MiB);
      Assert.Contains("Windows potvrdil", PartitionWorkflow.ResizeDisk(disks.Disk(1), plan, CancellationToken.None));
      PartitionLayout now = LayoutReader.Physical(disks.Disk(1));
      Assert.Equal(new[] { 11 * MiB, 4 * MiB }, now.Parts.Select(p => p.Size).ToArray());
    }

    [Fact]
    public void RebuildDiskGrowsFat32ThroughVerifiedWorkingCopy() {
      disks.Gpt(1, 40, new object[] { 1, 8, Disks.Basic, "FAT32" }, new object[] { 20, 8, Disks.Basic, "NTFS" });
      var plan = new PartitionPlan { Original = LayoutReader.Physical(disks.Disk(1)), Capacity = 40 * MiB };
      plan.Original.Parts[0].Desired = ResizeRules.Size(plan, 0, 16 * MiB);
      // The confirmation names the disk number; the working copy goes in the test folder.
      string result = PartitionWorkflow.RebuildDisk(disks.Disk(1), plan, disks.File("."), "PRESTAVET 1", CancellationToken.None, null);
      Assert.Contains("Původní ověřená záloha je zachovaná", result);
      PartitionLayout now = LayoutReader.Physical(disks.Disk(1));
      Assert.Equal(16 * MiB, now.Parts[0].Size);
      Assert.Equal("FAT32", now.Parts[0].FileSystem);
      // The serial Disks.Boot wrote at FAT32 offset 67 must survive the rebuild.
      Assert.Equal(0xF32F32F3u, FatSerial.Read(File.OpenRead(disks.Image(1)), MiB, 512).Value);
      Assert.Equal(plan.Original.Parts[1].Guid, now.Parts[1].Guid);
      // The disk must be back online with no journal entry left pending.
      Assert.False(disks.Disk(1).Offline);
      Assert.Empty(DiskJournal.Pending());
    }
  }
}
