/*
 * Exercises CopyEngine's copy rules on in-memory streams: skipping all-zero data, rescue reads
 * that zero unreadable sectors and record them, verification of the written copy, and which buffer
 * and sector sizes are accepted. FailingStream injects read errors by byte range, and Data builds
 * sources with no zero bytes, so only ranges a test clears can count as empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DiskClone.Tests {
  /// <summary>
  /// A source whose reads fail where they touch an unreadable range, and which can die altogether.
  /// </summary>
  sealed class FailingStream : MemoryStream {
    /// <summary>
    /// Each entry is {start, length} in bytes; a read fails when its span overlaps any entry, even
    /// by one byte.
    /// </summary>
    public long[][] Bad = new long[0][];
    public long DeadFrom = long.MaxValue;
    public int StallMs;
    bool dead;
    public FailingStream(byte[] data) : base(data) { }
    public override int Read(byte[] buffer, int offset, int count) {
      long at = Position;
      if (dead && at + count <= DeadFrom) Thread.Sleep(StallMs);
      // Once a read crosses DeadFrom the stream stays dead and every later read throws, those
      // wholly before DeadFrom after sleeping StallMs first; with DeadFrom left at long.MaxValue
      // the dead flag never sets.
      if (dead || at + count > DeadFrom) { dead = DeadFrom != long.MaxValue; throw new IOException("read error"); }
      if (Bad.Any(r => at < r[0] + r[1] && r[0] < at + count)) throw new IOException("read error");
      return base.Read(buffer, offset, count);
    }
  }

  public class CopyRulesTests {
    const int MiB = 1048576;
    /// <summary>
    /// Values run 1..251, so no byte is ever zero.
    /// </summary>
    static byte[] Data(int length) { return Enumerable.Range(0, length).Select(i => (byte)(i % 251 + 1)).ToArray(); }

    [Fact]
    public void ZeroStepsAreSkippedAndTheRestLandsInPlace() {
      byte[] source = Data(3 * MiB); Array.Clear(source, MiB, MiB);
      var target = new MemoryStream(Enumerable.Repeat((byte)0xFF, 3 * MiB).ToArray());
      // The cleared middle MiB is counted as skipped and must stay 0xFF in the target, showing
      // nothing was written there, while the MiB on each side lands at its own offset.
      CopyResult result = CopyEngine.Copy(new MemoryStream(source), target, 3 * MiB, 512, false, CancellationToken.None, null, 4, new CopyOptions { SkipZeros = true });
      Assert.Equal(MiB, result.SkippedBytes);
      byte[] written = target.ToArray();
      Assert.Equal(source.Take(MiB), written.Take(MiB));
      Assert.All(written.Skip(MiB).Take(MiB), b => Assert.Equal(0xFF, b));
      Assert.Equal(source.Skip(2 * MiB), written.Skip(2 * MiB));

      byte[] tail = Data(2 * MiB); Array.Clear(tail, MiB, MiB);
      var file = new MemoryStream();
      // Here the zero MiB is the tail, so with FileTarget the file must still reach the full 2 MiB
      // instead of ending after the last data.
      CopyEngine.Copy(new MemoryStream(tail), file, 2 * MiB, 512, true, CancellationToken.None, null, 1, new CopyOptions { SkipZeros = true, FileTarget = true });
      Assert.Equal(tail, file.ToArray());
    }

    [Fact]
    public void RescueReadZeroesOnlyUnreadableSectorsAndJoinsThem() {
      byte[] data = Data(2 * MiB);
      var source = new FailingStream(data) { Bad = new[] { new long[] { 70000, 600 }, new long[] { MiB + 512, 10 } } };
      var options = new CopyOptions { Rescue = true };
      var target = new MemoryStream();
      CopyResult result = CopyEngine.Copy(source, target, 2 * MiB, 512, true, CancellationToken.None, null, 1, options);
      // With 512-byte sectors, bytes 70000..70600 touch sectors 69632..70656, two sectors or 1024
      // bytes, and MiB+512..MiB+522 touches one sector: 3 × 512 in all.
      Assert.Equal(3 * 512, result.BadBytes);
      Assert.Equal(new[] { 69632L, MiB + 512L }, options.Bad.Select(b => b.Start).ToArray());
      Assert.Equal(new[] { 1024L, 512L }, options.Bad.Select(b => b.Length).ToArray());
      Assert.Equal("69632;1024;nečitelné", options.Map().Split('\n')[1].Trim());
      Array.Clear(data, 69632, 1024); Array.Clear(data, MiB + 512, 512);
      Assert.Equal(data, target.ToArray());
      // Without rescue options the first failing read aborts the copy.
      Assert.Throws<IOException>(() => CopyEngine.Copy(new FailingStream(Data(MiB)) { Bad = new[] { new long[] { 0, 1 } } }, new MemoryStream(), MiB, 512, false, CancellationToken.None, null, 1));
      // A source shorter than the given length is not rescued: the copy ends with
      // EndOfStreamException.
      Assert.Throws<EndOfStreamException>(() => CopyEngine.Copy(new FailingStream(Data(MiB)), new MemoryStream(), 2 * MiB, 512, false, CancellationToken.None, null, 1, new CopyOptions { Rescue = true }));
    }

    /// <summary>
    /// Flips the low bit of the first byte of every write, on a clone so the caller's buffer stays
    /// intact.
    /// </summary>
    sealed class Corrupting : MemoryStream { public override void Write(byte[] b, int o, int c) { byte[] copy = (byte[])b.Clone(); copy[o] ^= 1; base.Write(copy, o, c); } }

    [Fact]
    public void VerifyFindsACopyThatDiffers() {
      var error = Assert.Throws<IOException>(() => CopyEngine.Copy(new MemoryStream(Data(MiB)), new Corrupting(), MiB, 512, true, CancellationToken.None, null, 1));
      Assert.Contains("Ověření selhalo", error.Message);
      string path = Path.GetTempFileName();
      File.WriteAllBytes(path, Data(MiB));
      Assert.Throws<IOException>(() => CopyEngine.VerifyFile(path, MiB, "00", CancellationToken.None, null));
      File.Delete(path);
    }

    [Fact]
    public void OnlyTheListedBufferSizesAndWholeSectorsAreAccepted() {
      Assert.Equal(64 * MiB, CopyEngine.BufferBytes(64));
      Assert.Throws<IOException>(() => CopyEngine.BufferBytes(8));
      Assert.Throws<IOException>(() => CopyEngine.Copy(new MemoryStream(Data(MiB)), new MemoryStream(), 1000, 512, false, CancellationToken.None, null));
      // MiB divides by 1024, so this refusal rests on the sector size, not the length.
      Assert.Throws<IOException>(() => CopyEngine.Copy(new MemoryStream(Data(MiB)), new MemoryStream(), MiB, 1024, false, CancellationToken.None, null));
    }
  }
}
