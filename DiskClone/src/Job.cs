/*
 * A mutable set of settings for one operation. Sector defaults to 512, BufferMiB to 4 and Verify
 * to true, and the two internal DiskSession references are held here.
 */
namespace DiskClone {
  public sealed class Job {
    public int Mode;
    public DiskInfo Source, Target;
    public string Input;
    public string Output;
    public string Confirmation;
    public int Sector = 512;
    public int BufferMiB = 4;
    public bool Verify = true;
    internal DiskSession SourceLease;
    internal DiskSession TargetLease;
    public bool Rescue;
    public long VirtualSize;
    internal bool TrustedInput;
    internal bool InPlace;

  }
}
