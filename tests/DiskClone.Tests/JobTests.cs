/*
 * Runs whole jobs through Operations.Run on images served by the Disks host, one job per test. As
 * used here, Mode 0 clones disk to disk, 1 disk to image, 2 image to disk, 3 image to VHDX, 4 disk
 * to VHDX and 5 image to image. Jobs that overwrite a disk carry a confirmation naming the
 * target's number, and results are checked against image bytes, digests and the GPT.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DiskClone.Tests {
  /// <summary>
  /// One test a job, through the program's own code on the stand-in for Windows.
  /// </summary>
  public class JobTests : IDisposable {
    const long MiB = Disks.MiB;
    readonly Disks disks = new Disks();
    public void Dispose() { disks.Dispose(); }

    static string Run(Job job) { return Operations.Run(job, CancellationToken.None, null); }

    /// <summary>
    /// 16 MiB GPT disk 1 with NTFS at 1..7 MiB and FAT32 at 8..14 MiB; its boot sectors and pattern
    /// data all lie within 1..15 MiB.
    /// </summary>
    string Source() { return disks.Gpt(1, 16, new object[] { 1, 6, Disks.Basic, "NTFS" }, new object[] { 8, 6, Disks.Basic, "FAT32" }); }

    [Fact]
    public void DiskToLargerDiskCopiesEverySectorAndMovesBackupGpt() {
      Source(); disks.Gpt(2, 24);
      string result = Run(new Job { Mode = 0, Source = disks.Disk(1), Target = disks.Disk(2), Confirmation = "SMAZAT 2" });
      Assert.Contains("Záložní GPT byla přesunuta", result);
      // Comparing 1..15 MiB covers both partitions and leaves out the GPT areas, which differ once
      // the backup moves to the larger disk's end.
      Assert.Equal(Disks.Read(disks.Image(1), MiB, (int)(14 * MiB)), Disks.Read(disks.Image(2), MiB, (int)(14 * MiB)));
      using (var target = File.OpenRead(disks.Image(2))) Gpt.Validate(target, 24 * MiB, 512);
      // The target is left offline, while the source stays online and writable.
      Assert.True(disks.Disk(2).Offline);
      Assert.False(disks.Disk(1).Offline || disks.Disk(1).ReadOnly);
    }

    [Fact]
    public void RescueCloneZeroesUnreadableSectorsAndReportsThem() {
      Source(); disks.Gpt(2, 16);
      // Marks 1024 bytes inside the NTFS partition unreadable; a plain clone must fail and only
      // the rescue run goes through.
      disks.Json(1, "{\"Bad\":[[" + (MiB + 4096) + ",1024]]}");
      Assert.Throws<IOException>(() => Run(new Job { Mode = 0, Source = disks.Disk(1), Target = disks.Disk(2), Confirmation = "SMAZAT 2" }));
      string result = Run(new Job { Mode = 0, Source = disks.Disk(1), Target = disks.Disk(2), Confirmation = "SMAZAT 2", Rescue = true });
      Assert.Contains("1024 B zdroje nešlo přečíst", result);
      Assert.Contains("(1 úseků)", result);
      Assert.Equal(new byte[1024], Disks.Read(disks.Image(2), MiB + 4096, 1024));
      // The sectors just after the bad range still match, so only the unreadable bytes were
      // zeroed.
      Assert.Equal(Disks.Read(disks.Image(1), MiB + 5120, 4096), Disks.Read(disks.Image(2), MiB + 5120, 4096));
    }

    [Fact]
    public void DiskBackupToImgWritesVerifiedImageAndMetadata() {
      Source();
      string output = disks.File("backup.img");
      Assert.Contains("Kopie ověřena SHA-256", Run(new Job { Mode = 1, Source = disks.Disk(1), Output = output }));
      ImageMeta meta = Operations.Meta(output, 4096);
      Assert.Equal(512, meta.Sector);
      Assert.Equal(Disks.Sha(disks.Image(1), 16 * MiB), meta.Hash);
      Assert.Equal(meta.Hash, Disks.Sha(output, 16 * MiB));
      // No .partial file may remain once the image is finished.
      Assert.False(File.Exists(output + ".partial"));
    }

    [Fact]
    public void DiskBackupToVhdxGoesThroughVirtualDisk() {
      Source();
      string output = disks.File("backup.vhdx");
      Run(new Job { Mode = 4, Source = disks.Disk(1), Output = output });
      // The last 17408 bytes, 34 sectors, are left out of the comparison.
      Assert.Equal(Disks.Read(disks.Image(1), 0, (int)(16 * MiB - 17408)), Disks.Read(output, 0, (int)(16 * MiB - 17408)));
      Assert.Contains("\"Format\":\"VHDX\"", File.ReadAllText(output + ".diskclone.json"));
      // Only disk 1 is listed afterwards, so the VHDX used for the copy is no longer attached.
      Assert.Equal(new[] { 1 }, WindowsStorage.List().Select(d => d.Number).ToArray());
    }

    [Fact]
    public void ImgRestoresToDiskOfEqualOrLargerSize() {
      Source(); disks.Gpt(2, 8); disks.Gpt(3, 20);
      string image = disks.File("backup.img");
      Run(new Job { Mode = 1, Source = disks.Disk(1), Output = image });
      // An 8 MiB target is smaller than the 16 MiB image and is refused; 20 MiB is accepted.
      Assert.Throws<IOException>(() => Run(new Job { Mode = 2, Input = image, Target = disks.Disk(2), Confirmation = "SMAZAT 2" }));
      Run(new Job { Mode = 2, Input = image, Target = disks.Disk(3), Confirmation = "SMAZAT 3" });
      Assert.Equal(Disks.Read(disks.Image(1), MiB, (int)(14 * MiB)), Disks.Read(disks.Image(3), MiB, (int)(14 * MiB)));
    }

    [Fact]
    public void ImgConvertsToImgAndToVhdx() {
      string image = Source().Replace("disk1.img", "source.img");
      File.Move(disks.Image(1), image);
      Run(new Job { Mode = 5, Input = image, Output = disks.File("copy.img") });
      Run(new Job { Mode = 3, Input = image, Output = disks.File("copy.vhdx") });
      Assert.Equal(Disks.Sha(image, 16 * MiB), Disks.Sha(disks.File("copy.img"), 16 * MiB));
      Assert.Equal(Disks.Sha(image, 16 * MiB), Disks.Sha(disks.File("copy.vhdx"), 16 * MiB));
    }

    [Fact]
    public void SettingsAreSavedAndLoaded() {
      var options = new Options { Verify = false, Rescue = true, Sector = 4096, BufferMiB = 16, OutputVhdx = true };
      options.Save();
      Options loaded = Options.Load();
      Assert.Equal(new object[] { false, true, 4096, 16, true }, new object[] { loaded.Verify, loaded.Rescue, loaded.Sector, loaded.BufferMiB, loaded.OutputVhdx });
    }

    [Fact]
    public void MountAndDismountAttachAVirtualDiskReadOnly() {
      string vhdx = disks.File("mounted.vhdx");
      File.WriteAllBytes(vhdx, new byte[MiB]);
      // The mounted file must appear as a read-only disk and refuse a writable open.
      WindowsStorage.Ps("Mount", new PathRequest<string>(vhdx));
      DiskInfo mounted = WindowsStorage.List().Single();
      Assert.True(mounted.ReadOnly);
      Assert.Throws<IOException>(() => WindowsStorage.OpenDisk(mounted, true));
      WindowsStorage.Ps("Dismount", new PathRequest<string>(vhdx));
      // A second dismount of the same file must not throw.
      WindowsStorage.Ps("Dismount", new PathRequest<string>(vhdx));
      Assert.Empty(WindowsStorage.List());
    }
  }
}
