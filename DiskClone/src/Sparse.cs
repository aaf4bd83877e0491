using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskClone {
  // Řídký soubor obrazu: přeskočené nulové úseky nezabírají místo na svazku.
  public static class Sparse {
    const uint SetSparse = 0x000900C4;
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr input, uint inputSize, IntPtr output, uint outputSize, out uint returned, IntPtr overlapped);
    /// <summary>
    /// FSCTL_SET_SPARSE. Failures are ignored, as in Power.KeepAwake: a file that is not sparse is
    /// still a correct image.
    /// </summary>
    public static void Enable(FileStream file) {
      try { uint returned; if (Environment.OSVersion.Platform == PlatformID.Win32NT) DeviceIoControl(file.SafeFileHandle, SetSparse, IntPtr.Zero, 0, IntPtr.Zero, 0, out returned, IntPtr.Zero); }
      catch (Exception) { }
    }
  }
}
