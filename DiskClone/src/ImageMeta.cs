/*
 * A mutable field bag for an image, where Version starts at 1.
 */
namespace DiskClone {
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
