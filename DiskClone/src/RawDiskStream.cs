using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskClone {
  // Proud nad otevřeným fyzickým diskem (\\.\PhysicalDriveN). Čtení a zápis musí být zarovnané na
  // sektory; volající čtou a zapisují celé sektory.
  public sealed class RawDiskStream : Stream {
    delegate bool Io(SafeFileHandle h, IntPtr buffer, int count, out int done, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool ReadFile(SafeFileHandle h, IntPtr buffer, int count, out int done, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool WriteFile(SafeFileHandle h, IntPtr buffer, int count, out int done, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetFilePointerEx(SafeFileHandle h, long distance, out long position, uint method);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool FlushFileBuffers(SafeFileHandle h);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CancelIoEx(SafeFileHandle h, IntPtr overlapped);

    readonly SafeFileHandle handle;
    readonly long size;
    readonly int sector;
    readonly bool write;
    long position;

    /// <summary>
    /// The Windows error code of the last failed call; RescueRun uses it to tell a disconnected
    /// disk from a bad sector.
    /// </summary>
    public int LastError { get; private set; }

    public RawDiskStream(SafeFileHandle handle, long size, int sector, bool write) {
      this.handle = handle; this.size = size; this.sector = sector; this.write = write;
    }

    public override bool CanRead { get { return !handle.IsClosed; } }
    public override bool CanSeek { get { return !handle.IsClosed; } }
    public override bool CanWrite { get { return write && !handle.IsClosed; } }
    public override long Length { get { return size; } }
    public override long Position { get { return position; } set { if (value < 0) throw new IOException("Neplatná pozice na disku."); position = value; } }

    public override long Seek(long offset, SeekOrigin origin) {
      Position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : size + offset;
      return position;
    }

    public override void SetLength(long value) { throw new NotSupportedException("Velikost fyzického disku nelze měnit."); }

    IOException Fail(string what) {
      LastError = Marshal.GetLastWin32Error();
      return new IOException(what + " na bajtu " + position + " (sektor " + position / sector + ") selhalo (Windows " + LastError + ").");
    }

    /// <summary>
    /// Reads stop at the end of the disk, where 0 is returned.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) {
      count = (int)Math.Min(count, Math.Max(0, size - position));
      if (count == 0) return 0;
      return Transfer(ReadFile, buffer, offset, count, "Čtení disku");
    }

    public override void Write(byte[] buffer, int offset, int count) {
      if (!write) throw new NotSupportedException("Disk je otevřen jen pro čtení.");
      if (position + count > size) throw new IOException("Zápis přesahuje konec disku.");
      int done = Transfer(WriteFile, buffer, offset, count, "Zápis na disk");
      if (done != count) throw new IOException("Zápis na disk skončil po " + done + " z " + count + " B.");
    }

    /// <summary>
    /// One ReadFile or WriteFile call at the stream's position, through the pinned buffer.
    /// </summary>
    int Transfer(Io call, byte[] buffer, int offset, int count, string what) {
      long moved;
      if (!SetFilePointerEx(handle, position, out moved, 0)) throw Fail("Nastavení pozice");
      GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
      try {
        int done;
        if (!call(handle, pin.AddrOfPinnedObject() + offset, count, out done, IntPtr.Zero)) throw Fail(what);
        position += done;
        return done;
      } finally { pin.Free(); }
    }

    public override void Flush() { if (write && !handle.IsClosed && !FlushFileBuffers(handle)) throw Fail("Vyprázdnění mezipaměti disku"); }

    /// <summary>
    /// Called from another thread to abort a read that hangs.
    /// </summary>
    public void CancelPending() { try { if (!handle.IsClosed) CancelIoEx(handle, IntPtr.Zero); } catch (Exception) { } }

    protected override void Dispose(bool disposing) {
      if (disposing) handle.Dispose();
      base.Dispose(disposing);
    }
  }
}
