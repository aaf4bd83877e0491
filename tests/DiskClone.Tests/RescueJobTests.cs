/*
 * Runs the rescue job end to end on disk images from Disks. A damaged source is copied, cancelled
 * part way and resumed from its saved map. A scan-only run seeds a later copy, and the main window
 * is started against a disk left offline. Each test gets its own Disks instance, disposed after
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DiskClone.Tests {
  /// <summary>
  /// The rescue copy, the disk map, and the start of the main window.
  /// </summary>
  public class RescueJobTests : IDisposable {
    const long MiB = Disks.MiB;
    readonly Disks disks = new Disks();
    public void Dispose() { disks.Dispose(); }

    /// <summary>
    /// Disk 1 is 12 MiB with one partition, and its JSON lists two failing ranges: 1024 bytes at 2
    /// MiB + 512 and 2048 bytes at 6 MiB. Together they make the 3.0 KiB in 2 ranges the copy test
    /// expects.
    /// </summary>
    void Damaged() {
      disks.Gpt(1, 12, new object[] { 1, 10, Disks.Basic, "NTFS" });
      disks.Json(1, "{\"Bad\":[[" + (2 * MiB + 512) + ",1024],[" + (6 * MiB) + ",2048]]}");
    }

    /// <summary>
    /// Rescues disk 1 into rescue.img and passes only the stage text to the callback. The map and
    /// report files are named after that output path.
    /// </summary>
    string Rescue(bool scanOnly, CancellationToken cancel, Action<string> said = null) {
      var job = new RescueJob { Source = disks.Disk(1), Output = disks.File("rescue.img"), ScanOnly = scanOnly };
      return RescueOperation.Run(job, cancel, (done, total, stage) => { if (said != null) said(stage); }, null);
    }

    [Fact]
    public void RescueCopyResumesAndMapsUnreadableRanges() {
      Damaged();
      var stop = new CancellationTokenSource();
      // Cancelling inside the first-stage callback stops the copy part way, which must leave
      // pending work in the map for the second run to resume.
      Assert.Throws<OperationCanceledException>(() => Rescue(false, stop.Token, stage => { if (stage.StartsWith("Záchrana 1/3")) stop.Cancel(); }));
      Assert.True(RescueMap.Load(disks.File("rescue.img.rescuemap")).Pending > 0);
      string resumed = null;
      string result = Rescue(false, CancellationToken.None, stage => { if (stage.StartsWith("Pokračuji")) resumed = stage; });
      Assert.NotNull(resumed);
      Assert.Contains("nečitelné: 3.0 KiB v 2 úsecích", result);
      byte[] source = File.ReadAllBytes(disks.Image(1)), image = File.ReadAllBytes(disks.File("rescue.img"));
      // Unreadable bytes are expected as zeros in the image, so clearing the same ranges in the
      // source makes the two arrays comparable.
      Array.Clear(source, (int)(2 * MiB + 512), 1024); Array.Clear(source, (int)(6 * MiB), 2048);
      Assert.Equal(source, image);
      // Skip(1) drops the report's first line; each remaining line is start;length;state.
      Assert.Equal(new[] { (2 * MiB + 512) + ";1024;nečitelné", (6 * MiB) + ";2048;nečitelné" }, File.ReadAllLines(disks.File("rescue.img.badmap.txt")).Skip(1).ToArray());
      // The hash kept in the image metadata must match a fresh hash over the image's 12 MiB.
      Assert.Equal(Disks.Sha(disks.File("rescue.img"), 12 * MiB), Operations.Meta(disks.File("rescue.img"), 512).Hash);
    }

    [Fact]
    public void DiskMapReadsOnlyAndSeedsALaterRescue() {
      Damaged();
      // A scan-only run reports damage but creates no image. It marks bad areas in whole MiB, so
      // the two ranges count as 2 MiB.
      Assert.Contains("Disk má nečitelná místa", Rescue(true, CancellationToken.None));
      Assert.False(File.Exists(disks.File("rescue.img")));
      Assert.Equal(2 * MiB, RescueMap.Load(disks.File("rescue.img.scanmap")).Unreadable);
      bool seeded = false;
      Rescue(false, CancellationToken.None, stage => seeded |= stage.StartsWith("Použita mapa z analýzy"));
      Assert.True(seeded);
    }

    [Fact]
    public void MainWindowShowsCardsAndRestoresDiskLeftOffline() {
      disks.Gpt(1, 8); disks.Gpt(2, 8);
      DiskInfo left = disks.Disk(2);
      // Journalling disk 2 and then taking it offline mimics a session that ended without
      // restoring it. The window must bring the disk back and clear the journal.
      DiskJournal.Remember(left);
      WindowsStorage.Offline(left, true);
      int cards = 0, ticks = 0;
      using (var form = new MainForm()) {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms each other open form is answered Yes, so a modal prompt cannot block the
        // loop. The window closes once two cards exist or after 100 ticks, about 10 s.
        timer.Tick += (s, e) => {
          foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) open.DialogResult = DialogResult.Yes;
          cards = All(form).OfType<DiskCard>().Count();
          if (cards == 2 || ++ticks > 100) { timer.Stop(); form.Close(); }
        };
        timer.Start();
        Application.Run(form);
      }
      Assert.Equal(2, cards);
      Assert.False(disks.Disk(2).Offline || disks.Disk(2).ReadOnly);
      Assert.Empty(DiskJournal.Pending());
    }

    /// <summary>
    /// Walks all nested controls depth first, so cards inside panels are found too.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> All(Control root) {
      foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; }
    }
  }
}
