using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DiskClone {
  sealed class VolumeLocks : IDisposable {
    readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
    public void Add(SafeFileHandle handle) { handles.Add(handle); }
    /// <summary>
    /// Each handle is closed even when unlocking it throws.
    /// </summary>
    public void Dispose() {
      foreach (var handle in handles) { try { WindowsStorage.Unlock(handle); } finally { handle.Dispose(); } }
      // After a full pass, a second Dispose does nothing.
      handles.Clear();
    }
  }
}
