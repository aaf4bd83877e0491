/*
 * Checks the safety rules around disks and image files. These cover sessions that take a disk
 * offline and read-only and later undo it, volume locks that close their handles, and checks that
 * refuse untrustworthy disks. They also cover recognising network and local hosts, image metadata
 * taken from a sidecar file, and the typed confirmation that writing operations demand. Disks come
 * from a Disks instance disposed after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DiskClone.Tests {
  public class StorageRulesTests : IDisposable {
    const long MiB = Disks.MiB;
    readonly Disks disks = new Disks();
    public void Dispose() { disks.Dispose(); }

    [Fact]
    public void SessionRestoresSourceAlwaysAndTargetOnlyWhenUnwritten() {
      disks.Gpt(1, 8); disks.Gpt(2, 8); disks.Gpt(3, 8);
      // A source session takes the disk offline and read-only and journals it; disposing undoes
      // both and empties the journal.
      using (DiskSession.Prepare(disks.Disk(1), true)) {
        Assert.True(disks.Disk(1).Offline && disks.Disk(1).ReadOnly);
        Assert.Single(DiskJournal.Pending());
      }
      Assert.False(disks.Disk(1).Offline || disks.Disk(1).ReadOnly);
      Assert.Empty(DiskJournal.Pending());
      // A target session does not hold disk 1. A target marked written stays offline after
      // dispose, while an unwritten one goes back online.
      DiskSession written = DiskSession.Prepare(disks.Disk(2), false);
      Assert.False(written.Holds(disks.Disk(1), true));
      written.MarkWritten(); written.Dispose();
      Assert.True(disks.Disk(2).Offline);
      DiskSession.Prepare(disks.Disk(3), false).Dispose();
      Assert.False(disks.Disk(3).Offline);
      disks.Json(3, "{\"Removable\":true}");
      // A removable source is not taken offline, yet a second session on the same disk is refused
      // while the first is open.
      using (DiskSession usb = DiskSession.Prepare(disks.Disk(3), true)) {
        Assert.True(usb.Removable);
        Assert.False(disks.Disk(3).Offline);
        Assert.Throws<IOException>(() => DiskSession.Prepare(disks.Disk(3), true));
      }
      FileStream[] files = { File.OpenRead(disks.Image(1)), File.OpenRead(disks.Image(2)) };
      var handles = files.Select(file => file.SafeFileHandle).ToArray();
      var locks = new VolumeLocks();
      foreach (var handle in handles) locks.Add(handle);
      // Dispose may throw, but every handle must still end closed. KeepAlive stops the FileStreams
      // being finalised, which would close the handles and let the check pass on its own.
      try { locks.Dispose(); } catch (Exception) { }
      Assert.All(handles, handle => Assert.True(handle.IsClosed));
      GC.KeepAlive(files);
    }

    [Fact]
    public void FreshAndCheckRemovableRefuseDisksThatCannotBeTrusted() {
      disks.Gpt(1, 8);
      DiskInfo disk = disks.Disk(1);
      WindowsStorage.CheckRemovable(disk);
      // Changing the serial after the DiskInfo was read makes Fresh refuse it as a different disk.
      disks.Json(1, "{\"Serial\":\"OTHER\"}");
      Assert.Contains("identita", Assert.Throws<IOException>(() => WindowsStorage.Fresh(disk)).Message);
      // A blank serial, a system disk, a clustered disk and a Spaces bus are each refused.
      foreach (string json in new[] { "{\"Serial\":\" \"}", "{\"System\":true}", "{\"Clustered\":true}", "{\"Bus\":\"Spaces\"}" }) {
        disks.Json(1, json);
        Assert.Throws<IOException>(() => WindowsStorage.CheckRemovable(disks.Disk(1)));
      }
      // With the other faults cleared, only the 1024-byte sector remains, and it is refused with a
      // message naming 512 and 4096. An identity that is just the separator is refused as well.
      DiskInfo odd = disks.Disk(1); odd.System = false; odd.Serial = "X"; odd.Bus = "SATA"; odd.Sector = 1024;
      Assert.Contains("512 a 4096", Assert.Throws<IOException>(() => WindowsStorage.CheckRemovable(odd)).Message);
      odd.Sector = 512; odd.Identity = "|";
      Assert.Throws<IOException>(() => WindowsStorage.CheckRemovable(odd));
      // TestHosts replaces the host lookup, and any returned entry makes ProtectHost refuse the
      // disk for that folder.
      WindowsStorage.TestHosts = directory => new[] { 1 };
      Assert.Contains("obsahuje aplikaci", Assert.Throws<IOException>(() => WindowsStorage.ProtectHost(disks.Disk(1), disks.Folder)).Message);
    }

    [Fact]
    public void UncHostsAndLocalHostsAreRecognised() {
      // UncHost returns the server for plain and \\?\UNC\ paths, and null for local, device and
      // long-path forms.
      Assert.Equal("server", WindowsStorage.UncHost(@"\\server\share\dir"));
      Assert.Equal("nas", WindowsStorage.UncHost(@"\\?\UNC\nas\share"));
      Assert.Null(WindowsStorage.UncHost(@"C:\data"));
      Assert.Null(WindowsStorage.UncHost(@"\\.\PhysicalDrive1"));
      Assert.Null(WindowsStorage.UncHost(@"\\?\C:\data"));
      // An empty host, localhost with a trailing dot, this machine's name and the IPv6 loopback
      // all count as local.
      Assert.True(WindowsStorage.IsLocalHost(""));
      Assert.True(WindowsStorage.IsLocalHost("localhost."));
      Assert.True(WindowsStorage.IsLocalHost(Environment.MachineName));
      Assert.True(WindowsStorage.IsLocalHost("::1"));
    }

    [Fact]
    public void MetaTrustsTheSidecarOverTheCallerAndRefusesMismatches() {
      string image = disks.File("a.img");
      File.WriteAllBytes(image, new byte[8192]);
      // Without a sidecar, the caller's sector size is used. A sidecar overrides it, but a sidecar
      // size that differs from the 8192-byte file is refused.
      Assert.Equal(4096, Operations.Meta(image, 4096).Sector);
      File.WriteAllText(image + ".diskclone.json", "{\"Version\":1,\"Sector\":512,\"Size\":8192,\"Complete\":true,\"Format\":\"IMG\"}");
      Assert.Equal(512, Operations.Meta(image, 4096).Sector);
      File.WriteAllText(image + ".diskclone.json", "{\"Version\":1,\"Sector\":512,\"Size\":4096,\"Complete\":true,\"Format\":\"IMG\"}");
      Assert.Throws<IOException>(() => Operations.Meta(image, 512));
      File.Delete(image + ".diskclone.json");
      // 5000 bytes is not a whole number of 512-byte sectors, so Meta refuses it. Any .rdmap file
      // beside the image, even an empty one, is refused too, and so is a missing image.
      File.WriteAllBytes(image, new byte[5000]);
      Assert.Throws<IOException>(() => Operations.Meta(image, 512));
      File.WriteAllText(image + ".rdmap", "");
      Assert.Throws<IOException>(() => Operations.Meta(image, 512));
      Assert.Throws<IOException>(() => Operations.Meta(disks.File("a.bin"), 512));
    }

    [Fact]
    public void WritesNeedTheTypedConfirmationOfThatDisk() {
      disks.Gpt(1, 8, new object[] { 1, 4, Disks.Basic, "NTFS" }); disks.Gpt(2, 8);
      string before = Disks.Sha(disks.Image(2), 8 * MiB);
      // Each phrase names the wrong disk or none at all: the copy targets disk 2, and the rebuild
      // targets disk 1.
      Assert.Contains("potvrzení", Assert.Throws<IOException>(() => Operations.Run(new Job { Mode = 0, Source = disks.Disk(1), Target = disks.Disk(2), Confirmation = "SMAZAT 1" }, CancellationToken.None, null)).Message);
      var plan = new PartitionPlan { Original = LayoutReader.Physical(disks.Disk(1)), Capacity = 8 * MiB };
      Assert.Contains("potvrzení", Assert.Throws<IOException>(() => PartitionWorkflow.RebuildDisk(disks.Disk(1), plan, disks.Folder, "PRESTAVET 2", CancellationToken.None, null)).Message);
      Assert.Contains("potvrzení", Assert.Throws<IOException>(() => PartitionWorkflow.Restore(new PartitionRestoreJob { Source = disks.Disk(1), Target = disks.Disk(2), Plan = plan, Confirmation = "SMAZAT", Directory = disks.Folder }, CancellationToken.None, null)).Message);
      // Refusal comes before anything changes: disk 2's hash is the same and neither disk was
      // taken offline.
      Assert.Equal(before, Disks.Sha(disks.Image(2), 8 * MiB));
      Assert.False(disks.Disk(1).Offline || disks.Disk(2).Offline);
    }
  }
}
