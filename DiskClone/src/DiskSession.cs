/*
 * Prepares one disk for a clone and undoes that preparation on Dispose. A removable disk gets its
 * volumes locked. Any other disk is marked for restore and taken offline, and a source disk is
 * journaled first. Holds lets callers check a disk against the snapshot taken at Prepare.
 * MarkWritten stops a target from being restored.
 */
using System;
using System.IO;

namespace DiskClone {
  // Příprava disku pro klon: vyměnitelný disk dostane zamčené svazky,
  // pevný disk se stáhne offline a po skončení se vrátí do původního stavu.
  public sealed class DiskSession : IDisposable {
    readonly DiskInfo original;
    readonly bool source;
    bool restore;
    bool written;
    IDisposable locks;
    bool disposed;

    public bool Removable { get; private set; }

    DiskSession(DiskInfo disk, bool isSource) {
      original = disk;
      source = isSource;
    }

    public static DiskSession Prepare(DiskInfo disk, bool source) {
      DiskSession session = new DiskSession(disk, source);
      try {
        WindowsStorage.Fresh(disk);
        session.Removable = WindowsStorage.IsRemovable(disk);
        if (session.Removable) {
          session.locks = WindowsStorage.LockVolumes(disk, source);
          WindowsStorage.Fresh(disk);
        } else {
          // The restore flag is set before Offline runs, so a failed or partial Offline is still
          // undone by the Dispose in the catch block.
          session.restore = true;
          // The journal entry must exist before the disk goes offline, so that a crash between the
          // two steps still leaves a record to recover from.
          if (source) DiskJournal.Remember(disk);
          WindowsStorage.Offline(disk, source);
        }
        return session;
      } catch {
        // Any cleanup error is discarded so that the original failure is what gets rethrown.
        try { session.Dispose(); } catch { }
        throw;
      }
    }

    internal void MarkWritten() { written = true; }

    /// <summary>
    /// Returns false once disposed, and for a write request on a source session. Otherwise number,
    /// identity, size and sector must all equal the snapshot.
    /// </summary>
    internal bool Holds(DiskInfo disk, bool write) {
      if (disposed || (write && source)) return false;
      return original.Number == disk.Number && original.Identity == disk.Identity
        && original.Size == disk.Size && original.Sector == disk.Sector;
    }

    public void Dispose() {
      // The flag is set first, so a second Dispose does nothing even if this one throws.
      if (disposed) return;
      disposed = true;
      Exception failure = null;
      if (locks != null) {
        // A lock-release failure is kept and the restore is still attempted. If the restore also
        // fails, its exception replaces this one.
        try { locks.Dispose(); } catch (Exception ex) { failure = ex; }
      }
      // A source is always restored. A target is restored only if nothing was written to it. The
      // journal entry is removed only after Restore returns.
      if (restore && (source || !written)) {
        try {
          WindowsStorage.Restore(original);
          if (source) DiskJournal.Forget(original);
        } catch (Exception ex) { failure = ex; }
      }
      if (failure != null)
        throw new IOException("Nelze obnovit původní stav zdroje nebo uvolnit svazky: " + failure.Message, failure);
    }
  }
}
