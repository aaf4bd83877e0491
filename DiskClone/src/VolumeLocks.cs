using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;

namespace DiskClone {
  sealed class VolumeLocks : IDisposable {
    readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
    public void Add(SafeFileHandle handle) { handles.Add(handle); }
    /// <summary>
    /// Each handle is unlocked and closed even when unlocking another throws; the first failure
    /// is thrown after the pass.
    /// </summary>
    public void Dispose() {
      Exception failure = null;
      foreach (var handle in handles) { try { WindowsStorage.Unlock(handle); } catch (Exception ex) { if (failure == null) failure = ex; } finally { handle.Dispose(); } }
      // After a full pass, a second Dispose does nothing.
      handles.Clear();
      if (failure != null) throw failure;
    }
  }
}
