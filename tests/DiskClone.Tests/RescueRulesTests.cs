/*
 * Tests RescueMap, RescueRun and RescueMarker directly, without disk images. It covers segment
 * bookkeeping, the saved map format, how crashes are classed, the column summary, and how a run
 * ends on bad sectors or a vanished source. Runs read from FailingStream over an in-memory array.
 * Maps go to a per-test temp folder that is deleted on dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DiskClone.Tests {
  public class RescueRulesTests : IDisposable {
    const long MiB = Disks.MiB;
    readonly string folder = Path.Combine(Path.GetTempPath(), "rescue-" + Guid.NewGuid().ToString("N"));
    public RescueRulesTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    [Fact]
    public void SetAndConvertMergeNeighboursAndCountOnlyMatchingBytes() {
      // With 1-byte sectors, offsets are exact. The two adjacent Done ranges merge, leaving
      // Untried 0-100, Done 100-300 and Untried 300-1000. Convert then changes only Untried bytes
      // in 250-350, so just 300-350 become Bad and it returns 50.
      var map = new RescueMap(1000, 1);
      map.Set(100, 100, RescueState.Done);
      map.Set(200, 100, RescueState.Done);
      Assert.Equal(3, map.Segments().Length);
      Assert.Equal(50, map.Convert(250, 100, RescueState.Bad, RescueState.Untried));
      Assert.Equal(RescueState.Done, map.At(299));
      Assert.Equal(RescueState.Bad, map.At(300));
      // Setting 300-350 back to Untried merges it into the tail, so three segments remain. A range
      // running past the 1000-byte end is refused.
      map.Set(300, 50, RescueState.Untried);
      Assert.Equal(3, map.Segments().Length);
      Assert.Throws<IOException>(() => map.Set(990, 20, RescueState.Done));
    }

    [Fact]
    public void SaveAndLoadRoundTripAndRejectACorruptMap() {
      var map = new RescueMap(4096, 512) { Identity = "SN:X|4096|512", ScanOnly = true };
      map.Set(512, 1024, RescueState.Final); map.Set(2048, 512, RescueState.Hang);
      string path = Path.Combine(folder, "a.map");
      // Saving twice to one path checks that an existing map file is replaced.
      map.Save(path); map.Save(path);
      RescueMap loaded = RescueMap.Load(path);
      Assert.Equal(map.Segments(), loaded.Segments());
      Assert.Equal(new object[] { "SN:X|4096|512", true, 4096L, 512 }, new object[] { loaded.Identity, loaded.ScanOnly, loaded.Size, loaded.Sector });
      // Moving one segment's start from 512 to 600 breaks the contiguous, sector-aligned chain of
      // segments, and Load must throw rather than return it. An unknown state letter is refused
      // the same way.
      File.WriteAllText(path, File.ReadAllText(path).Replace("512 1024 X", "600 1024 X"));
      Assert.Throws<IOException>(() => RescueMap.Load(path));
      File.WriteAllText(path, "size=4096\nsector=512\n0 4096 Q\n");
      Assert.Throws<IOException>(() => RescueMap.Load(path));
    }

    [Fact]
    public void ApplyCrashMarksByLengthAndSeedSkipsOnlyUntried() {
      var settings = new RescueSettings();
      var map = new RescueMap(64 * MiB, 512);
      map.Set(0, MiB, RescueState.Done);
      // Crashes are classed by the length of the failed read under default settings. An 8 MiB read
      // turns its not-yet-done part into Careful for small-block retries, 128 KiB becomes Hang and
      // 4096 bytes becomes Final, while the already Done first MiB is kept.
      Assert.Contains("po malých blocích", map.ApplyCrash(0, 8 * MiB, settings));
      Assert.Equal(RescueState.Done, map.At(0));
      Assert.Equal(RescueState.Careful, map.At(MiB));
      Assert.Contains("vadný", map.ApplyCrash(10 * MiB, 128 * 1024, settings));
      Assert.Equal(RescueState.Hang, map.At(10 * MiB));
      Assert.Contains("nečitelný", map.ApplyCrash(20 * MiB, 4096, settings));
      Assert.Equal(RescueState.Final, map.At(20 * MiB));

      var scan = new RescueMap(64 * MiB, 512);
      scan.Set(0, 2 * MiB, RescueState.Bad); scan.Set(30 * MiB, MiB, RescueState.Bad);
      // Seeding writes onto Untried ranges only. The scan's Bad 0-2 MiB leaves Done and Careful
      // alone, but 30 MiB, still Untried, becomes Skipped.
      map.SeedFromScan(scan);
      Assert.Equal(RescueState.Done, map.At(0));
      Assert.Equal(RescueState.Careful, map.At(MiB));
      Assert.Equal(RescueState.Skipped, map.At(30 * MiB));
    }

    [Fact]
    public void CellsShowTheWorstStateOfEachColumn() {
      var map = new RescueMap(1000, 1);
      map.Set(0, 1000, RescueState.Done);
      map.Set(150, 1, RescueState.Final); map.Set(160, 20, RescueState.Skipped);
      // With 10 columns over 1000 bytes, the second column covers 150 and 160-180 and shows Final,
      // so Final outranks Skipped. A null map yields only Untried cells.
      Assert.Equal(new[] { RescueState.Done, RescueState.Final, RescueState.Done }, RescueMap.Cells(map, 10).Take(3).ToArray());
      Assert.All(RescueMap.Cells(null, 4), c => Assert.Equal(RescueState.Untried, c));
    }

    /// <summary>
    /// Runs a map to the end with no timeout, then checks the position marker is no longer active,
    /// so a finished run leaves nothing to resume from.
    /// </summary>
    RescueMap Run(FailingStream source, bool scanOnly, MemoryStream target, Func<bool> present = null) {
      var map = new RescueMap(source.Length, 512) { ScanOnly = scanOnly };
      string path = Path.Combine(folder, "run.map");
      using (var marker = new RescueMarker(path + ".pos")) {
        var run = new RescueRun(source, target, map, path, marker, new RescueSettings { TimeoutMs = 0 }, CancellationToken.None, null) { Present = present };
        run.Execute();
      }
      long start, length;
      Assert.False(RescueMarker.Active(path + ".pos", out start, out length));
      return map;
    }

    [Fact]
    public void BadRangesEndBadInAScanAndFinalInACopy() {
      // The pattern i % 13 + 1 never yields zero, so the cleared bad sector stands out in the
      // image.
      byte[] data = Enumerable.Range(0, (int)(8 * MiB)).Select(i => (byte)(i % 13 + 1)).ToArray();
      long[][] bad = { new long[] { 3 * MiB + 1024, 512 } };
      RescueMap scan = Run(new FailingStream(data) { Bad = bad }, true, null);
      // A scan marks a whole MiB Bad around the one failing sector. A copy narrows it to exactly
      // 512 Final bytes and copies everything else.
      Assert.Equal(MiB, scan.Total(RescueState.Bad));
      var image = new MemoryStream(new byte[8 * MiB]);
      RescueMap copy = Run(new FailingStream(data) { Bad = bad }, false, image);
      Assert.Equal(512, copy.Total(RescueState.Final));
      Assert.Equal(8 * MiB - 512, copy.Total(RescueState.Done));
      Array.Clear(data, (int)(3 * MiB + 1024), 512);
      Assert.Equal(data, image.ToArray());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(5000)]
    public void DisconnectRestoresTheCheckpointAndStops(int probeStallMs) {
      // The source dies at 2 MiB. A StallMs of 5000 is paired with a 500 ms timeout and grace, and
      // a StallMs of 0 with none.
      var source = new FailingStream(new byte[16 * MiB]) { DeadFrom = 2 * MiB, StallMs = probeStallMs };
      var map = new RescueMap(16 * MiB, 512);
      string path = Path.Combine(folder, "dead.map");
      using (var marker = new RescueMarker(path + ".pos")) {
        // Present returning false reports the device gone, so the run must stop with
        // RescueStalledException instead of marking the rest bad.
        var run = new RescueRun(source, null, map, path, marker, new RescueSettings { TimeoutMs = probeStallMs / 10, GraceMs = probeStallMs / 10 }, CancellationToken.None, null) { Present = () => false };
        Assert.Throws<RescueStalledException>(() => run.Execute());
      }
      RescueMap saved = RescueMap.Load(path);
      // The saved map keeps the 2 MiB read before the failure and marks nothing Unreadable or
      // Skipped, so a resume retries the rest.
      Assert.Equal(2 * MiB, saved.Total(RescueState.Done));
      Assert.Equal(0, saved.Unreadable + saved.Total(RescueState.Skipped));
    }
  }
}
