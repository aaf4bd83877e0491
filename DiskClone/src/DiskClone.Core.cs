/*
 * Provides the raw-disk helpers for cloning. FatSerial reads the FAT32 or exFAT volume serial from
 * the boot sector of partitions being resized, then writes it back later. For exFAT it rebuilds
 * the boot checksum, and it confirms every write by reading the serial again. WindowsStorage runs
 * a PowerShell script to list and change disks, and caches the list result until a changing action
 * runs or 1.5 s pass. Before handing out a raw stream it checks the disk's identity, number,
 * geometry and serial, and it refuses disks that hold the application or temp folder. LockVolumes
 * locks and dismounts every volume on a disk after checking that the volume lies only on that
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DiskClone {
public static class FatSerial {
 /// <summary>
 /// Seeks to an absolute byte offset and fills exactly length bytes. Callers pass at least 512 so
 /// that offsets 510 and 511 exist.
 /// </summary>
 static byte[] ReadSectors(Stream raw,long at,int length){byte[] bytes=new byte[length];raw.Position=at;CopyEngine.ExactRead(raw,bytes,length);return bytes;}
 static string Kind(byte[] boot){
  // Without the 0x55 0xAA signature at bytes 510–511 the sector is not parsed, so other file
  // systems and blank space yield null.
  if(boot[510]!=0x55||boot[511]!=0xAA)return null;
  // exFAT is tested first by its name at offset 3, since its boot sector has no FAT32 label at
  // offset 82.
  if(Encoding.ASCII.GetString(boot,3,8)=="EXFAT   ")return "exFAT";
  if(Encoding.ASCII.GetString(boot,82,8).StartsWith("FAT32"))return "FAT32";
  return null;
 }
 /// <summary>
 /// partition is a byte offset. It reads max(sector, 512) bytes, so a 4096-byte-sector disk reads a
 /// whole 4096-byte sector and the buffer can later be written back aligned.
 /// </summary>
 public static VolumeSerial Read(Stream raw,long partition,int sector){
  byte[] first=ReadSectors(raw,partition,Math.Max(sector,512));string kind=Kind(first);
  if(kind==null)return null;
  // The serial is the uint at offset 100 for exFAT or offset 67 for FAT32, read in BitConverter's
  // byte order.
  return new VolumeSerial{Offset=partition,FileSystem=kind,Value=BitConverter.ToUInt32(first,kind=="exFAT"?100:67)};
}
 /// <summary>
 /// Sums the first 11 sectors of a boot region, rotating the sum right by one bit before adding
 /// each byte and skipping bytes 106, 107 and 112. Example: sum 1, next byte 0x10 gives 0x80000000
 /// + 0 + 0x10 = 0x80000010. region must hold at least 11 × bytesPerSector bytes.
 /// </summary>
 internal static uint ExFatChecksum(byte[] region,int bytesPerSector){
  uint checksum=0;
  for(int i=0;i<bytesPerSector*11;i++)if(i!=106&&i!=107&&i!=112)checksum=((checksum&1)!=0?0x80000000u:0)+(checksum>>1)+region[i];
  return checksum;
 }
 /// <summary>
 /// Re-reads the boot sector and refuses if the file system kind differs from the captured one. It
 /// returns true only when a read after Commit sees the requested value.
 /// </summary>
 public static bool Write(Stream raw,VolumeSerial serial,int sector){
  byte[] first=ReadSectors(raw,serial.Offset,Math.Max(sector,512));if(Kind(first)!=serial.FileSystem)return false;
  byte[] bytes=BitConverter.GetBytes(serial.Value);
  if(serial.FileSystem=="FAT32"){
   int bytesPerSector=BitConverter.ToUInt16(first,11),backup=BitConverter.ToUInt16(first,50);
   // The file system's sector size must be a multiple of the device sector so every write stays
   // aligned. Example: 512-byte FAT sectors on a 4096-byte disk give 512 % 4096 = 512, so it
   // returns false.
   if(bytesPerSector<512||bytesPerSector%sector!=0)return false;
   // Writes the whole buffer that was read, which is one device sector, so the bytes around offset
   // 67 are preserved.
   Array.Copy(bytes,0,first,67,4);raw.Position=serial.Offset;raw.Write(first,0,first.Length);
   // The word at offset 50 is used as a sector index for a second boot copy, only from 1 to 31.
   // Example: 6 × 512 puts it 3072 bytes in. A copy that does not parse as FAT32 is skipped, and
   // this does not count as a failure.
   if(backup>0&&backup<32){
    long at=serial.Offset+(long)backup*bytesPerSector;byte[] copy=ReadSectors(raw,at,first.Length);
    if(Kind(copy)=="FAT32"){Array.Copy(bytes,0,copy,67,4);raw.Position=at;raw.Write(copy,0,copy.Length);}
   }
  } else {
   // The byte at offset 108 is a power-of-two exponent and must be 9 to 12, meaning 512 to 4096
   // bytes per sector.
   int shift=first[108];if(shift<9||shift>12)return false;
   int bytesPerSector=1<<shift;if(bytesPerSector%sector!=0)return false;
   // Two 12-sector regions are handled, the first at the partition start and the second 12 sectors
   // later. A missing first region aborts the write, while a missing second one is skipped.
   for(int copyIndex=0;copyIndex<2;copyIndex++){
    long at=serial.Offset+copyIndex*12L*bytesPerSector;byte[] boot=ReadSectors(raw,at,12*bytesPerSector);
    if(Encoding.ASCII.GetString(boot,3,8)!="EXFAT   "){if(copyIndex==0)return false;continue;}
    // The serial is patched before the checksum is computed, so the checksum covers the new value.
    Array.Copy(bytes,0,boot,100,4);byte[] checksum=BitConverter.GetBytes(ExFatChecksum(boot,bytesPerSector));
    // The twelfth sector is filled with the 4-byte checksum repeated. With 512-byte sectors that
    // is 128 copies.
    for(int offset=0;offset<bytesPerSector;offset+=4)Array.Copy(checksum,0,boot,11*bytesPerSector+offset,4);
    raw.Position=at;raw.Write(boot,0,boot.Length);
   }
  }
  // Commit runs before the verifying read, so the check sees what reached the disk. Read only
  // looks at the first sector.
  CopyEngine.Commit(raw);VolumeSerial fresh=Read(raw,serial.Offset,sector);return fresh!=null&&fresh.Value==serial.Value;
 }
 /// <summary>
 /// Only partitions marked Rebuild whose Desired size differs from Size are read. Partitions with
 /// other file systems are silently left out.
 /// </summary>
 public static List<VolumeSerial> Capture(Stream raw,IEnumerable<PartitionItem> parts,int sector){
  List<VolumeSerial> serials=new List<VolumeSerial>();
  foreach(PartitionItem partition in parts){if(!partition.Rebuild||partition.Desired==partition.Size)continue;VolumeSerial serial=Read(raw,partition.Offset,sector);if(serial!=null)serials.Add(serial);}
  return serials;
 }
 /// <summary>
 /// Each serial is attempted even after another fails, and the count of verified writes is
 /// returned. Exceptions from stream I/O still propagate.
 /// </summary>
 public static int Restore(Stream raw,IEnumerable<VolumeSerial> serials,int sector){int restored=0;foreach(VolumeSerial serial in serials)if(Write(raw,serial,sector))restored++;return restored;}
}

/// <summary>
/// Offset is the partition's byte offset, FileSystem is "FAT32" or "exFAT" as returned by Kind, and
/// Value is the raw 32-bit serial.
/// </summary>
public sealed class VolumeSerial {
 public long Offset; public string FileSystem; public uint Value;
}

/// <summary>
/// A request that carries one path, serialized as {"Path": ...}.
/// </summary>
public sealed class PathRequest<T> {
 public T Path;
 public PathRequest(T path){Path=path;}
}

/// <summary>
/// Filled by JavaScriptSerializer from the script's JSON by field name. Identity, Size, Sector and
/// Serial are later compared against live queries.
/// </summary>
public sealed class DiskInfo {
 public int Number,Sector; public long Size;
 public string Name,Serial,Identity,Bus,Style;
 public bool Offline,ReadOnly,System,Clustered;
 public string PathName{get{return @"\\.\PhysicalDrive"+Number;}}
 /// <summary>
 /// Size is shown in GiB with one decimal in the current culture. Example: 32017047552 bytes shows
 /// as 29.8.
 /// </summary>
 public override string ToString(){return "Disk "+Number+" · "+Name+" · "+(Size/1073741824.0).ToString("0.0")+" GiB · "+Style+" · "+Sector+" B"+(System?" · SYSTÉMOVÝ":"")+(!string.IsNullOrWhiteSpace(Serial)?" · SN "+Serial:"");}
 /// <summary>
 /// -1 stays when the JSON has no value for these fields.
 /// </summary>
 public long FreeBytes=-1,UsedBytes=-1;
}

public static class WindowsStorage {
 /// <summary>
 /// Milliseconds a cached List result is reused even when no invalidation happened.
 /// </summary>
 const int ListCacheMs=1500;
 const uint DriveRemote=4u,DriveRamDisk=6u;
 /// <summary>
 /// Raises the serializer limit to 2 MiB (2 × 1024 × 1024 characters) for large disk listings.
 /// </summary>
 public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=2097152};
 /// <summary>
 /// When set, these delegates replace the script, host lookup, raw open, media query and volume
 /// locking. TestBackend also changes List, IsRemovable, SameVolume and FreeSpace.
 /// </summary>
 internal static Func<string,object,string> TestBackend;
 internal static Func<string,int[]> TestHosts;
 internal static Func<DiskInfo,bool,FileStream> TestOpen;
 internal static Func<DiskInfo,bool> TestRemovable;
 internal static Func<DiskInfo,bool,IDisposable> TestLock;
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="CreateFile")] static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string p,uint access,uint share,IntPtr security,uint mode,uint flags,IntPtr template);
 [DllImport("kernel32.dll",SetLastError=true,EntryPoint="DeviceIoControl")] static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle h,uint code,IntPtr input,uint inputSize,byte[] output,uint outputSize,out uint returned,IntPtr overlapped);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetVolumePathName")] static extern bool GetVolumePathName(string path,StringBuilder result,uint size);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetVolumeNameForVolumeMountPoint")] static extern bool GetVolumeNameForVolumeMountPoint(string path,StringBuilder result,uint size);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetDriveType")] static extern uint GetDriveType(string root);
 [DllImport("mpr.dll",CharSet=CharSet.Unicode,EntryPoint="WNetGetConnection")] static extern int WNetGetConnection(string local,StringBuilder remote,ref int length);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetDiskFreeSpaceEx")] static extern bool GetDiskFreeSpaceEx(string path,out ulong available,out ulong total,out ulong free);
 /// <summary>
 /// Any action other than the four read-only names invalidates the list cache both before and after
 /// the run, so no List overlapping or following a change reuses stale JSON.
 /// </summary>
 public static string Ps(string action,object request){
  if(TestBackend!=null)return TestBackend(action,request);
  bool mutates=action!="List"&&action!="Dashboard"&&action!="Layout"&&action!="Volumes";
  if(mutates)InvalidateList();
  try{return Run(action,request);}finally{if(mutates)InvalidateList();}
 }
 static string Run(string action,object request){
  // The action goes unquoted onto the command line, so only letters and digits are allowed.
  if(action!=null&&!action.All(char.IsLetterOrDigit))throw new ArgumentException("Neplatná akce.");
  // The request travels as a uniquely named UTF-8 JSON file without a BOM. The finally block
  // deletes it even if PowerShell fails.
  string tempRequest=Path.Combine(Path.GetTempPath(),"DiskClone-"+Guid.NewGuid().ToString("N")+".json");
  File.WriteAllText(tempRequest,Json.Serialize(request),new UTF8Encoding(false));
  try{
   string script=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Storage.ps1");
   string powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe");
   ProcessStartInfo info=new ProcessStartInfo(powershell,
    "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+script+"\" -Action "+action+" -Request \""+tempRequest+"\"");
   info.UseShellExecute=false;info.CreateNoWindow=true;info.RedirectStandardOutput=true;info.RedirectStandardError=true;
   info.StandardOutputEncoding=Encoding.UTF8;info.StandardErrorEncoding=Encoding.UTF8;
   using(Process process=Process.Start(info)){
    string output=null,error=null;
    // Both pipes are drained concurrently, so a full stderr buffer cannot block the child while
    // stdout is being read.
    var readOut=Task.Run(()=>output=process.StandardOutput.ReadToEnd());
    var readErr=Task.Run(()=>error=process.StandardError.ReadToEnd());
    process.WaitForExit();Task.WaitAll(readOut,readErr);
    // A nonzero exit code becomes an IOException carrying the trimmed stderr text.
    if(process.ExitCode!=0)throw new IOException(error.Trim());
    return output.Trim();
   }
  }finally{File.Delete(tempRequest);}
 }
 public static DiskInfo[] Dashboard(){return Json.Deserialize<DiskInfo[]>(Ps("Dashboard",new{}))??new DiskInfo[0];}
 static readonly object listLock=new object();
 static readonly Stopwatch listAge=new Stopwatch();
 static string listJson;
 /// <summary>
 /// cachedVersion starts at -1 so it never matches before the first fetch. Each InvalidateList call
 /// bumps listVersion.
 /// </summary>
 static int cachedVersion=-1,listVersion;
 public static void InvalidateList(){Interlocked.Increment(ref listVersion);}
 /// <summary>
 /// Re-runs the script when nothing is cached, the version changed, or the JSON is older than 1500
 /// ms. The lock serializes script runs, and deserializing after the lock gives each caller its own
 /// objects.
 /// </summary>
 public static DiskInfo[] List(){
  if(TestBackend!=null)return Json.Deserialize<DiskInfo[]>(Ps("List",new{}))??new DiskInfo[0];
  string json;
  lock(listLock){
   // CompareExchange with 0 and 0 acts as an atomic read of listVersion.
   int version=Interlocked.CompareExchange(ref listVersion,0,0);
   if(listJson==null||cachedVersion!=version||listAge.ElapsedMilliseconds>ListCacheMs){
    listJson=Ps("List",new{});cachedVersion=version;listAge.Restart();
   }
   json=listJson;
  }
  return Json.Deserialize<DiskInfo[]>(json)??new DiskInfo[0];
 }
 /// <summary>
 /// Re-lists the disks and requires the same number, a non-empty identity other than "|", and an
 /// unchanged identity, size and sector size. SingleOrDefault throws if two entries share a number.
 /// </summary>
 public static DiskInfo Fresh(DiskInfo old){
  DiskInfo fresh=List().SingleOrDefault(d=>d.Number==old.Number);
  if(fresh==null||string.IsNullOrEmpty(fresh.Identity)||fresh.Identity=="|"||fresh.Identity!=old.Identity||fresh.Size!=old.Size||fresh.Sector!=old.Sector)throw new IOException("Změnila se identita disku. Obnovte seznam.");
  return fresh;
 }
 /// <summary>
 /// After the script runs, the refreshed disk must be offline, and for a source it must also be
 /// read-only.
 /// </summary>
 public static void Offline(DiskInfo d,bool source){Ps("Offline",new{d.Number,d.Identity,d.Size,d.Sector,Source=source});DiskInfo fresh=Fresh(d);if(!fresh.Offline||(source&&!fresh.ReadOnly))throw new IOException("Disk se nepodařilo odpojit.");}
 public static void Restore(DiskInfo d){Ps("RestoreSource",d);}
 static bool IsUnc(string path){
  return path.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)
   ||(path.StartsWith(@"\\")&&!path.StartsWith(@"\\?\")&&!path.StartsWith(@"\\.\"));
 }
 /// <summary>
 /// Returns the first path component after the UNC prefix. Example: \\server\share\ and
 /// \\?\UNC\server\share both give "server". Device paths give null.
 /// </summary>
 internal static string UncHost(string path){
  if(string.IsNullOrEmpty(path))return null;
  string rest;
  if(path.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase))rest=path.Substring(8);
  else if(path.StartsWith(@"\\")&&!path.StartsWith(@"\\?\")&&!path.StartsWith(@"\\.\"))rest=path.Substring(2);
  else return null;
  int end=rest.IndexOf('\\');
  string host=end<0?rest:rest.Substring(0,end);
  return host.Length==0?null:host;
 }
 /// <summary>
 /// Empty names, ".", localhost and this machine's name count as local. Otherwise every resolved
 /// address is checked against loopback and this host's own addresses.
 /// </summary>
 internal static bool IsLocalHost(string host){
  if(string.IsNullOrWhiteSpace(host))return true;
  host=host.Trim().TrimEnd('.');
  if(host=="."||host.Equals("localhost",StringComparison.OrdinalIgnoreCase)
   ||host.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase))return true;
  try{
   IPAddress[] mine=Dns.GetHostAddresses(Dns.GetHostName());
   foreach(IPAddress address in Dns.GetHostAddresses(host))
    if(IPAddress.IsLoopback(address)||mine.Any(m=>m.Equals(address)))return true;
   return false;
  }catch{return true;} // nelze poznat cíl -> zablokovat místní fyzický disk
 }
 /// <summary>
 /// WinPE is detected by the presence of the MiniNT registry key. A failed lookup counts as not
 /// WinPE.
 /// </summary>
 static bool WinPe(){
  try{using(Microsoft.Win32.RegistryKey key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))return key!=null;}
  catch{return false;}
 }
 /// <summary>
 /// Returns the physical disk numbers under the directory's volume, or an empty array for a share
 /// on another machine. Any case it cannot settle throws.
 /// </summary>
 public static int[] HostDisks(string directory){
  if(TestHosts!=null)return TestHosts(directory);
  StringBuilder vol=new StringBuilder(4096),mount=new StringBuilder(4096);
  if(!Directory.Exists(directory)||!GetVolumePathName(Path.GetFullPath(directory),vol,4096))throw new IOException("Nelze bezpečně určit fyzický disk souboru. Použijte místní disk.");
  string volume=vol.ToString();
  // Síťový svazek na jiném počítači neleží na žádném místním fyzickém disku.
  if(IsUnc(volume)||GetDriveType(volume)==DriveRemote){
   string host=UncHost(volume);
   // A mapped drive letter is resolved to its UNC target. Example: "Z:\" is queried as "Z:".
   if(host==null){StringBuilder remote=new StringBuilder(1024);int length=remote.Capacity;if(WNetGetConnection(volume.TrimEnd('\\'),remote,ref length)==0)host=UncHost(remote.ToString());}
   if(host==null||IsLocalHost(host))throw new IOException("Síťová cesta vede na tento počítač nebo ji nelze ověřit. Použijte místní cestu, nebo sdílení na jiném počítači.");
   return new int[0];}
  if(!GetVolumeNameForVolumeMountPoint(volume,mount,4096))throw new IOException("Nelze bezpečně určit fyzický disk souboru. Použijte místní disk.");
  // The volume is opened without data access, only to query its extents.
  using(var vh=CreateFile(mount.ToString().TrimEnd('\\'),0,3,IntPtr.Zero,3,0,IntPtr.Zero)){
   byte[] extents=new byte[65536];uint returned;
   if(vh.IsInvalid)throw new IOException("Nelze určit fyzické disky cílového svazku.");
   // IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS=0x00560000. Buffer má fixní velikost, aby dodala i maximální mapa svazku.
   if(!DeviceIoControl(vh,0x00560000,IntPtr.Zero,0,extents,(uint)extents.Length,out returned,IntPtr.Zero)){
    int win32=Marshal.GetLastWin32Error();
    bool noDiskAccess=win32==1||win32==50;
    // WinPE RAM disk: poskytuje jej samotný WinPE, tudíž nemůže obsahovat hostitele.
    bool winpeDisk=WinPe()&&string.Equals(volume,Path.GetPathRoot(Environment.SystemDirectory),StringComparison.OrdinalIgnoreCase);
    // Jen platformní chyba NENÍ fyzickým diskem: INVALID_FUNCTION=1, NOT_SUPPORTED=50.
    if(noDiskAccess&&(GetDriveType(volume)==DriveRamDisk||winpeDisk))return new int[0];
    throw new IOException("Nelze určit fyzické disky cílového svazku.");}
   // The buffer starts with an extent count. Each 24-byte extent begins at offset 8 with its disk
   // number. Example: count 2 needs at least 56 returned bytes and reads numbers at 8 and 32.
   int count=BitConverter.ToInt32(extents,0);
   if(count<1||count>100||8+24*count>returned)throw new IOException("Neplatná mapa fyzických disků.");
   return Enumerable.Range(0,count).Select(i=>BitConverter.ToInt32(extents,8+24*i)).ToArray();}
 }
 public static void ProtectHost(DiskInfo d,string directory){
  // Throws when the chosen disk holds any extent of the directory's volume.
  int[] host=HostDisks(directory);
  if(host.Contains(d.Number))throw new IOException("Disk "+d.Number+" obsahuje aplikaci, pracovní soubory nebo obraz. Nelze jej odpojit/přepsat.");
 }
 /// <summary>
 /// The checks run from cheapest to costliest and end by shielding the application folder and the
 /// temp folder that Run writes request files into.
 /// </summary>
 public static void CheckRemovable(DiskInfo d){
  if(string.IsNullOrWhiteSpace(d.Serial))throw new IOException("Disk nemá ověřitelné sériové číslo. Přímý přístup je pro tuto verzi zablokován.");
  if(d.System||d.Clustered||d.Bus=="Spaces"||d.Bus=="Storage Spaces")throw new IOException("Tento disk nelze použít. Systémový disk klonujte z jiného Windows/WinPE.");
  if(d.Sector!=512&&d.Sector!=4096)throw new IOException("Podporované sektory jsou 512 a 4096 B.");
  if(String.IsNullOrWhiteSpace(d.Identity)||d.Identity=="|")throw new IOException("Nelze ověřit identitu disku.");
  ProtectHost(d,AppDomain.CurrentDomain.BaseDirectory);
  ProtectHost(d,Path.GetTempPath());
 }
 /// <summary>
 /// Opening for write changes both the access value and the flags value. The handle is disposed on
 /// any failed check; on success the returned RawDiskStream receives it.
 /// </summary>
 public static Stream OpenDisk(DiskInfo d,bool write){
  if(TestOpen!=null)return TestOpen(d,write);
  var h=CreateFile(d.PathName,write?0xC0000000:0x80000000,3,IntPtr.Zero,3,write?0x80000000:0,IntPtr.Zero);
  if(h.IsInvalid){int err=Marshal.GetLastWin32Error();h.Dispose();throw new IOException("Disk nelze otevřít (Windows "+err+").");}
  try{
   byte[] num=new byte[12],geo=new byte[256];uint ret;
   // The 12-byte result must hold the selected disk number as the int at offset 4.
   if(!DeviceIoControl(h,0x2D1080,IntPtr.Zero,0,num,12,out ret,IntPtr.Zero)||ret<12||BitConverter.ToInt32(num,4)!=d.Number)throw new IOException("Otevřený disk neodpovídá výběru.");
   // At least 32 bytes must return, and the int at offset 20 and the long at offset 24 must match
   // Sector and Size.
   if(!DeviceIoControl(h,0x0700A0,IntPtr.Zero,0,geo,256,out ret,IntPtr.Zero)||ret<32||BitConverter.ToInt32(geo,20)!=d.Sector||BitConverter.ToInt64(geo,24)!=d.Size)throw new IOException("Změnila se geometrie disku.");
   if(!String.IsNullOrWhiteSpace(d.Serial)){
    // The query is 12 zero bytes.
    IntPtr query=Marshal.AllocHGlobal(12);
    try{for(int i=0;i<12;i++)Marshal.WriteByte(query,i,0);
     byte[] desc=new byte[4096];
     if(!DeviceIoControl(h,0x002D1400,query,12,desc,(uint)desc.Length,out ret,IntPtr.Zero)||ret<36)throw new IOException("Nelze ověřit sériové číslo otevřeného disku.");
     // The int at offset 24 points to a NUL-terminated ASCII serial, which must lie past the
     // 36-byte header and inside the returned data.
     int serialAt=BitConverter.ToInt32(desc,24);if(serialAt<36||serialAt>=ret)throw new IOException("Otevřený disk nemá sériové číslo.");
     int end=serialAt;while(end<ret&&desc[end]!=0)end++;
     string serial=Encoding.ASCII.GetString(desc,serialAt,end-serialAt).Trim();
     if(serial!=d.Serial.Trim())throw new IOException("Sériové číslo otevřeného disku neodpovídá výběru.");
    }finally{Marshal.FreeHGlobal(query);}}
   // The list is re-checked after the handle opens, so a disk swapped during opening is rejected.
   Fresh(d);
   return new RawDiskStream(h,d.Size,d.Sector,write);
  }catch{h.Dispose();throw;}
 }
 public static bool IsRemovable(DiskInfo d){
  // With only TestBackend set, every disk reports as not removable.
  if(TestRemovable!=null)return TestRemovable(d);
  if(TestBackend!=null)return false;
  using(var h=CreateFile(d.PathName,0,3,IntPtr.Zero,3,0,IntPtr.Zero)){
   if(h.IsInvalid)throw new IOException("Nelze zjistit typ média.");
   IntPtr query=Marshal.AllocHGlobal(12);
   try{for(int i=0;i<12;i++)Marshal.WriteByte(query,i,0);
    uint ret;byte[] desc=new byte[4096];
    if(!DeviceIoControl(h,0x002D1400,query,12,desc,(uint)desc.Length,out ret,IntPtr.Zero)||ret<36)throw new IOException("Zařízení neumožňuje ověřit, zda podporuje offline režim.");
    Fresh(d);
    // RemovableMedia je v STORAGE_DEVICE_DESCRIPTOR na bajtu 10.
    return desc[10]!=0;
   }finally{Marshal.FreeHGlobal(query);}
  }
 }
 /// <summary>
 /// The script supplies the disk's volume names. Source volumes open read-only and targets open
 /// read-write. Each volume must lie wholly on this disk, and is then locked and dismounted. The
 /// caller disposes the returned locks.
 /// </summary>
 public static IDisposable LockVolumes(DiskInfo d,bool source){
  if(TestLock!=null)return TestLock(d,source);
  string[] names=Json.Deserialize<string[]>(Ps("Volumes",d))??new string[0];
  VolumeLocks locks=new VolumeLocks();
  try{
   foreach(string name in names.Distinct(StringComparer.OrdinalIgnoreCase)){
    // Substring(10, Length - 11) keeps the braced part. Example: \\?\Volume{g}\ yields {g} for
    // Guid.TryParse.
    Guid id;if(!name.StartsWith(@"\\?\Volume{",StringComparison.OrdinalIgnoreCase)||!name.EndsWith("}\\")||!Guid.TryParse(name.Substring(10,name.Length-11),out id))throw new IOException("Neplatný název svazku.");
    // Dropping the trailing backslash opens the volume device rather than its root directory.
    string path=name.TrimEnd('\\');
    var h=CreateFile(path,source?0x80000000:0xC0000000,3,IntPtr.Zero,3,0,IntPtr.Zero);
    if(h.IsInvalid){int win32=Marshal.GetLastWin32Error();h.Dispose();throw new IOException("Svazek nelze otevřít (Windows "+win32+"). Zavřete soubory a okna na USB médiu.");}
    // Adding the handle before the checks lets the catch block close it on any later failure.
    locks.Add(h);
    byte[] extents=new byte[65536];uint returned;
    // Před zamčením ověř, že svazek leží pouze na cílovém disku.
    if(!DeviceIoControl(h,0x00560000,IntPtr.Zero,0,extents,(uint)extents.Length,out returned,IntPtr.Zero)||returned<32)throw new IOException("Nelze ověřit disk svazku před zamčením.");
    int count=BitConverter.ToInt32(extents,0);
    if(count<1||count>100||8+24*count>returned||Enumerable.Range(0,count).Any(i=>BitConverter.ToInt32(extents,8+24*i)!=d.Number))throw new IOException("Svazek leží na jiném nebo více fyzických discích.");
    // 0x00090018 FSCTL_LOCK_VOLUME, 0x00090020 FSCTL_DISMOUNT_VOLUME
    if(!DeviceIoControl(h,0x00090018,IntPtr.Zero,0,null,0,out returned,IntPtr.Zero))throw new IOException("Svazek USB média je používán (Windows "+Marshal.GetLastWin32Error()+"). Zavřete otevřené soubory, okna Průzkumníka a další programy pracující s tímto médiem; potom operaci zopakujte.");
    if(!DeviceIoControl(h,0x00090020,IntPtr.Zero,0,null,0,out returned,IntPtr.Zero))throw new IOException("Zamčený svazek USB média nelze odpojit (Windows "+Marshal.GetLastWin32Error()+"). Na cíl se nezapisovalo.");
   }
   return locks;
  }catch{locks.Dispose();throw;}
 }
 /// <summary>
 /// Invalid or closed handles are skipped, and the result of the control call is ignored.
 /// </summary>
 internal static void Unlock(Microsoft.Win32.SafeHandles.SafeFileHandle h){if(h.IsInvalid||h.IsClosed)return;uint returned;DeviceIoControl(h,0x0009001C,IntPtr.Zero,0,null,0,out returned,IntPtr.Zero);}
 public static bool SameVolume(string a,string b){
  // Under TestBackend only the path roots are compared, case-insensitively.
  if(TestBackend!=null)return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)),Path.GetPathRoot(Path.GetFullPath(b)),StringComparison.OrdinalIgnoreCase);
  return VolumeId(a)==VolumeId(b);
 }
 static string VolumeId(string directory){
  StringBuilder root=new StringBuilder(4096),name=new StringBuilder(4096);
  if(!GetVolumePathName(Path.GetFullPath(directory),root,4096))throw new IOException("Nelze určit svazek pracovní/výstupní složky.");
  // Without a volume GUID name, for example on a network share, the upper-cased mount root with a
  // "ROOT:" prefix serves as the identifier.
  if(!GetVolumeNameForVolumeMountPoint(root.ToString(),name,4096))return "ROOT:"+root.ToString().ToUpperInvariant();
  return name.ToString().ToUpperInvariant();
 }
 public static void FreeSpace(string path,long required){
  if(TestBackend!=null)return;
  StringBuilder root=new StringBuilder(4096);
  // The volume is taken from the path's parent directory, so the file itself need not exist yet.
  if(!GetVolumePathName(Path.GetDirectoryName(Path.GetFullPath(path)),root,4096))throw new IOException("Nelze určit cílový svazek.");
  ulong available,total,free;
  // required is compared with the bytes available to the caller, which can be less than the
  // volume's total free space.
  if(!GetDiskFreeSpaceEx(root.ToString(),out available,out total,out free)||(ulong)required>available)throw new IOException("Na cílovém svazku není dostatek volného místa.");
 }
}
}
