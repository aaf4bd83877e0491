using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.SymbolStore;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices.ComTypes;

namespace DiskClone {
  /// <summary>
  /// Version starts at 1. The other fields stay zero, false or null until they are set.
  /// </summary>
  public sealed class ImageMeta {
    public int Version = 1;
    public int Sector;
    public long Size;
    public long BadBytes;
    public bool Complete;
    public bool Verified;
    public string Hash, Source, Format, CreatedUtc;
  }
}
