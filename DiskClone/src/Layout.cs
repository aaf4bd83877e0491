/*
 * Reads an MBR or GPT partition table from a disk or image into a PartitionLayout and sorts each
 * partition into editable, rebuildable or fixed from its boot sector and type. A PartitionPlan
 * records resizes, new partitions and moves of the partition kind the code names Recovery, and
 * checks all of them together. Plans change the PartitionItem objects of their Original layout
 * directly through Fit, MoveTail and Reset, while Copy and Shifted work on a JSON round-tripped
 * copy. CopySource and Physical overlay values from WindowsStorage.Ps("Layout"), matching
 * partitions by exact offset and size.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
namespace DiskClone
{
/// <summary>
/// Offset and Size are the extent as read. Desired is the requested size. Move is a requested new
/// offset, where 0 means no move, and Start resolves to whichever of Move and Offset applies.
/// </summary>
public sealed class PartitionItem
{
    public int Number;
    public long Offset,Size,Desired;
    public long Minimum,Maximum;
    public string Kind="",FileSystem="",Name="",Guid="",Reason="";
    public bool Editable,BootProtected;
    public bool Rebuild;
    public ulong Attributes;
    public long Move,Used,Floor,ShrinkNow;
    public bool Movable;
    public long Start{get{return Move>0L?Move:Offset;}}
    /// <summary>
    /// End ignores Move and Desired, and a sum that overflows throws OverflowException instead of
    /// wrapping.
    /// </summary>
    public long End{get{return checked(Offset+Size);}}
    public override string ToString(){return "Oddíl "+Number+" · "+Name+" · "+FileSystem;}
}
public sealed class PartitionLayout
{
    public long Capacity,TailReserve;
    public int Sector;
    public string Style,DiskId="",Note="";
    public PartitionItem[] Parts=new PartitionItem[0];
    public DiskInfo Disk;
    public string Signature()
    {
        // Name, Desired and Move are left out of the hash. Two reads of an unchanged table
        // therefore give the same uppercase hex string, while a change of geometry, type, unique
        // GUID, file system, attributes or boot flag alters it.
        string text=Capacity+"|"+Sector+"|"+Style+"|"+DiskId+"|"+string.Join(";",Parts.Select(p=>p.Offset+":"+p.Size+":"+p.Kind.ToLowerInvariant()+":"+p.Guid.ToLowerInvariant()+":"+p.FileSystem+":"+p.Attributes+":"+p.BootProtected));
        using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-","");
    }
    /// <summary>
    /// Copies through a serialize and deserialize round trip with WindowsStorage.Json rather than
    /// member by member.
    /// </summary>
    public PartitionLayout Copy(){return WindowsStorage.Json.Deserialize<PartitionLayout>(WindowsStorage.Json.Serialize(this));}
}
public sealed class PartitionPlan
{
    public PartitionLayout Original;
    public PartitionItem[] NewParts=new PartitionItem[0];
    public long Capacity;
    public PartitionPlan Copy(){return WindowsStorage.Json.Deserialize<PartitionPlan>(WindowsStorage.Json.Serialize(this));}
    /// <summary>
    /// The type is the Basic GPT kind on GPT, or an MBR type chosen by file system. If Validate
    /// throws, the item is removed before rethrowing, so a rejected Add leaves NewParts as it was.
    /// </summary>
    public void Add(long offset,long bytes,string fs)
    {
        if(fs!="NTFS"&&fs!="FAT32"&&fs!="exFAT")throw new IOException("Nepodporovaný systém souborů.");
        PartitionItem p=new PartitionItem{Offset=offset,Size=bytes,Desired=bytes,FileSystem=fs,Name="Nový oddíl",Kind=Original.Style=="GPT"?"ebd0a0a2-b9e5-4433-87c0-68b6b72699c7":(fs=="FAT32"?"MBR:0C":"MBR:07")};
        NewParts=NewParts.Concat(new[]{p}).ToArray();
        try{Validate();}catch{NewParts=NewParts.Where(x=>x!=p).ToArray();throw;}
    }
    /// <summary>
    /// A Move equal to Offset counts as no move.
    /// </summary>
    public bool Moves{get{return Original.Parts.Any(p=>p.Move>0L&&p.Move!=p.Offset);}}
    public bool Changed{get{return NewParts.Length>0||Moves||Original.Parts.Any(p=>p.Desired!=p.Size);}}
    /// <summary>
    /// Unlike Changed, a resize of a partition without Rebuild does not count here.
    /// </summary>
    public bool NeedsRebuild{get{return NewParts.Length>0||Moves||Original.Parts.Any(p=>p.Rebuild&&p.Desired!=p.Size);}}
    /// <summary>
    /// Sums the current Size of the resized Rebuild partitions; for example, FAT32 partitions of
    /// 200 MiB and 300 MiB both being resized give 500 MiB.
    /// </summary>
    public long StageBytes{get{return Original.Parts.Where(p=>p.Rebuild&&p.Desired!=p.Size).Sum(p=>p.Size);}}
    /// <summary>
    /// Applies pending moves on a copy by setting Offset to Move and Move to 0, then re-sorts by
    /// offset. With rightOnly, only moves to a higher offset are applied and moves downward stay
    /// pending; this plan is left unchanged.
    /// </summary>
    public PartitionPlan Shifted(bool rightOnly)
    {
        var plan=Copy();
        foreach(var part in plan.Original.Parts)
            if(part.Move>0L&&part.Move!=part.Offset&&(!rightOnly||part.Move>part.Offset)){part.Offset=part.Move;part.Move=0L;}
        plan.Original.Parts=plan.Original.Parts.OrderBy(p=>p.Offset).ToArray();
        return plan;
    }
    /// <summary>
    /// Clears every move, then on GPT walks from the highest offset down. Each Movable original
    /// partition is placed to end at or below `before`, rounded down to 1 MiB, and the walk stops
    /// at the first new or non-movable part.
    /// </summary>
    public void MoveTail()
    {
        foreach(var item in Original.Parts)item.Move=0L;
        if(Original.Style!="GPT")return;
        long before=DataEnd;
        foreach(var part in Original.Parts.Concat(NewParts).OrderByDescending(x=>x.Offset))
        {
            if(!part.Movable||!Original.Parts.Contains(part))break;
            // Example: with before = 1000 MiB + 16896 bytes and Size = 500 MiB, the target is 500
            // MiB + 16896 bytes rounded down, which is 500 MiB.
            long target=(before-part.Size)/1048576L*1048576L;
            if(target<1048576L)break;
            bool movesInside=checked(part.Offset+part.Size)>before;
            bool movesDown=target-part.Offset>=1048576L;
            // Moves only when the partition currently runs past `before`, or when the target lies
            // at least 1 MiB above its present offset.
            if(movesInside||movesDown)part.Move=target;
            // The next lower partition must end before this one's possibly new start.
            before=part.Start;
        }
    }
    public long EndLimit(PartitionItem part)
    {
        // Uses Start, so pending moves of the other original and new parts count. With no later
        // part, the result is DataEnd.
        long next=(Original.Parts.Concat(NewParts).Where(p=>p.Start>part.Start).Select(p=>p.Start).DefaultIfEmpty(DataEnd)).Min();
        return Math.Min(next,DataEnd);
    }
    public long DataEnd
    {
        get
        {
            // MBR may use the whole capacity. GPT keeps TailReserve free at the end, or 34 sectors
            // when TailReserve is 0.
            return Capacity-(Original.Style=="GPT"?(Original.TailReserve>0L?Original.TailReserve:Original.Sector*34L):0L);
        }
    }
    public long MaxSize(PartitionItem p)
    {
        long limit=EndLimit(p)-p.Start;
        // Room up to the next part, capped at 32 GiB for FAT32 rebuilds and at Maximum when
        // Maximum is positive.
        if(p.Rebuild&&p.FileSystem=="FAT32")limit=Math.Min(limit,32L*1024L*1024L*1024L);
        return p.Maximum>0L?Math.Min(limit,p.Maximum):limit;
    }
    public void Validate()
    {
        if(Original==null||Capacity<=0||Capacity%Original.Sector!=0)throw new IOException("Neplatná kapacita nebo logický sektor cíle.");
        if(Original.Style=="MBR"&&Original.Parts.Length+NewParts.Length>4)throw new IOException("MBR podporuje nejvýše čtyři primární oddíly.");
        // The cursor starts at one sector, so no partition may begin in sector 0.
        long cursor=Original.Sector;
        // Checks the planned layout: positions come from Start and lengths from Desired, with
        // original and new parts sorted together.
        foreach(var part in Original.Parts.Concat(NewParts).OrderBy(x=>x.Start))
        {
            if(part.Start<cursor||checked(part.Start+part.Desired)>DataEnd)throw new IOException("Oddíly se překrývají nebo přesahují kapacitu.");
            cursor=checked(part.Start+part.Desired);
        }
        foreach(var part in Original.Parts.Where(p=>p.Move>0L&&p.Move!=p.Offset))
        {
            // A move is allowed only on GPT, for a Movable part, with its size unchanged and a
            // target aligned to 1 MiB.
            if(Original.Style!="GPT"||!part.Movable||part.Desired!=part.Size||part.Move%1048576L!=0L)
                throw new IOException("Oddíl "+part.Number+" nelze přesunout. Přesouvat lze jen oddíl Recovery na disku GPT, a to beze změny velikosti.");
            // A part moving down is rejected while any other part, new or grown, reaches into its
            // old range. Parts that move down too are left out: they move lowest offset first.
            if(part.Move<part.Offset&&Original.Parts.Concat(NewParts).Any(o=>o!=part&&!(o.Move>0L&&o.Move<o.Offset)&&o.Start<part.Offset+part.Size&&o.Start+o.Desired>part.Offset))
                throw new IOException("Tato kombinace přesunu a změny velikosti není podporována. Zrušte nový oddíl nebo zvětšení v místě přesouvaného oddílu.");
        }
        // New parts must be aligned to 1 MiB in offset and size, be at least 128 MiB, and use one
        // of the three supported file systems; FAT32 is limited to 32 GiB.
        foreach(var part in NewParts)
            if(part.Offset<1048576L||part.Offset%1048576L!=0L||part.Desired%1048576L!=0L||part.Desired<128L*1048576L||(part.FileSystem!="NTFS"&&part.FileSystem!="FAT32"&&part.FileSystem!="exFAT")||(part.FileSystem=="FAT32"&&part.Desired>32L*1024L*1024L*1024L))
                throw new IOException("Nový oddíl: minimum 128 MiB, zarovnání 1 MiB, FAT32 nejvýše 32 GiB.");
        foreach(var part in Original.Parts)
        {
            // Offsets and sizes must be whole sectors, and nothing may start before the first
            // sector.
            if(part.Offset<Original.Sector||part.Size<=0||part.Desired<=0||part.Offset%Original.Sector!=0||part.Desired%Original.Sector!=0)
                throw new IOException("Neplatné zarovnání oddílu "+part.Number+".");
            if(part.Desired!=part.Size&&part.Rebuild&&part.FileSystem=="FAT32"&&part.Desired>32L*1024L*1024L*1024L)
                throw new IOException("FAT32 přestavba je v této verzi omezena na 32 GiB.");
            if(part.Desired!=part.Size&&!part.Editable)
                throw new IOException("Oddíl "+part.Number+" nelze měnit: "+part.Reason);
            // This is checked even when the size is unchanged, so an original part that overlaps a
            // new or moved part is rejected here.
            if(part.Desired>EndLimit(part)-part.Start)
                throw new IOException("Oddíl "+part.Number+" přesahuje cíl nebo následující oddíl. Přesouvat lze jen oddíl Recovery na konci disku GPT.");
            // The range is checked only when the size changes; a Maximum of 0 means no upper
            // bound.
            if(part.Desired!=part.Size&&(part.Desired<part.Minimum||(part.Maximum>0&&part.Desired>part.Maximum)))
                throw new IOException("Velikost oddílu "+part.Number+" je mimo rozsah podporovaný Windows.");
        }
    }
    public void Fit()
    {
        // Saves Desired and Move of every original part, so any failure below restores them before
        // rethrowing.
        long[] saved=Original.Parts.Select(p=>p.Desired).ToArray();long[] moves=Original.Parts.Select(p=>p.Move).ToArray();
        try{MoveTail();
        foreach(var part in Original.Parts)
        {
            long limit=MaxSize(part);
            // Only parts whose current Size exceeds the room up to the next start are shrunk; Fit
            // never grows a part.
            if(part.Size>EndLimit(part)-part.Start)
            {
                if(!part.Editable||limit<part.Minimum)throw new IOException("Oddíl "+part.Number+" se na menší cíl nevejde. Přesunout lze jen oddíl Recovery na konci disku GPT; EFI a MSR zůstávají na místě.");
                // Rounds down to 1 MiB; for example, a limit of 1000.5 MiB becomes 1000 MiB.
                part.Desired=limit/1048576L*1048576L;
            }
        }
        Validate();
        }catch{for(int i=0;i<saved.Length;i++){Original.Parts[i].Desired=saved[i];Original.Parts[i].Move=moves[i];}throw;}
    }
    public void Reset()
    {
        NewParts=new PartitionItem[0];
        // Drops new parts and returns every original part to its read size and offset.
        foreach(var part in Original.Parts){part.Desired=part.Size;part.Move=0L;}
    }
}
public static class LayoutReader
{
    /// <summary>
    /// The Kind value the code treats as Basic when deciding which partitions are primary data
    /// partitions.
    /// </summary>
    static readonly string Basic="ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
    static uint U32(byte[] b,int p){return BitConverter.ToUInt32(b,p);}
    static ulong U64(byte[] b,int p){return BitConverter.ToUInt64(b,p);}
    public static PartitionLayout Read(Stream stream,long length,int sector)
    {
        // Gpt.Validate runs before anything else is parsed, and sector 0 must carry the boot
        // signature bytes at 510 and 511.
        Gpt.Validate(stream,length,sector);
        var list=new List<PartitionItem>();
        byte[] mbr=new byte[sector];stream.Position=0;CopyEngine.ExactRead(stream,mbr,sector);
        if(mbr[510]!=0x55||mbr[511]!=0xAA)throw new IOException("Zdroj nemá platný MBR/GPT podpis. Úprava rozložení není podporována.");
        byte[] h=new byte[sector];stream.Position=sector;CopyEngine.ExactRead(stream,h,sector);
        // Takes the disk as GPT when the sector after the MBR starts with the ASCII header text;
        // otherwise the four MBR slots are used.
        bool gpt=System.Text.Encoding.ASCII.GetString(h,0,8)=="EFI PART";
        if(gpt)
        {
            // Entry count is at header offset 80, entry size at 84 and the table LBA at 72. The
            // table is read rounded up to whole sectors; for example, 128 entries of 128 bytes on
            // 512-byte sectors read 16384 bytes.
            int count=checked((int)U32(h,80)),size=checked((int)U32(h,84)),bytes=checked(count*size),rounded=checked((int)((bytes+sector-1L)/sector*sector));byte[] entries=new byte[rounded];
            stream.Position=checked((long)U64(h,72)*sector);CopyEngine.ExactRead(stream,entries,entries.Length);
            for(int i=0;i<count;i++)
            {
                int q=i*size;byte[] bg=new byte[16];Array.Copy(entries,q,bg,0,16);var guid=new Guid(bg);
                // An all-zero type GUID marks an unused slot. Number stays the slot index plus
                // one, so gaps in numbering remain.
                if(guid==Guid.Empty)continue;
                byte[] ug=new byte[16];Array.Copy(entries,q+16,ug,0,16);
                // The last LBA is inclusive; for example, first 2048 and last 4095 on 512-byte
                // sectors give Offset 1048576 and Size 1048576.
                long s=checked((long)U64(entries,q+32)*sector),e=checked(((long)U64(entries,q+40)+1L)*sector);
                PartitionItem part=new PartitionItem{Number=i+1,Offset=s,Size=e-s,Guid=new Guid(ug).ToString(),Kind=guid.ToString().ToLowerInvariant(),BootProtected=(U64(entries,q+48)&1UL)!=0UL,Attributes=U64(entries,q+48)};
                // The name is UTF-16 text starting at byte 56, at most 72 bytes, with trailing
                // NULs trimmed.
                part.Name=System.Text.Encoding.Unicode.GetString(entries,q+56,Math.Min(72,size-56)).TrimEnd('\0');
                list.Add(part);
            }
        }
        else
        {
            for(int i=0;i<4;i++)
            {
                // Each MBR slot is 16 bytes from offset 446: status at +0, type at +4, start LBA
                // at +8 and sector count at +12. Type 0 marks an empty slot.
                int q=446+i*16;byte type=mbr[q+4];if(type==0)continue;
                if(type==5||type==0x0F||type==0x85||type==0x42||type==0xEE)throw new IOException("Rozšířené, dynamické a neplatné ochranné MBR oddíly nejsou v editoru podporovány.");
                long s=U32(mbr,q+8)*(long)sector,c=U32(mbr,q+12)*(long)sector;
                list.Add(new PartitionItem{Number=i+1,Offset=s,Size=c,Kind="MBR:"+type.ToString("X2"),BootProtected=mbr[q]==0x80,Name="Primární oddíl"});
            }
        }
        // Validates the sorted extents against the source length. The cursor starts at one sector,
        // so overlaps and entries starting in sector 0 are rejected.
        long cursor=sector;
        foreach(var part in list.OrderBy(p=>p.Offset))
        {
            if(part.Offset<cursor||part.Size<sector||part.End>length)throw new IOException("Oddíly se překrývají nebo přesahují zdroj.");
            cursor=part.End;
            byte[] bootSector=new byte[sector];stream.Position=part.Offset;CopyEngine.ExactRead(stream,bootSector,sector);
            string sig=System.Text.Encoding.ASCII.GetString(bootSector,3,8);
            // Detects the file system from the OEM text at byte 3 and the FAT32 label at byte 82;
            // anything else falls into the last label.
            part.FileSystem=sig=="NTFS    "?"NTFS":sig=="-FVE-FS-"?"BitLocker":sig=="EXFAT   "?"exFAT":System.Text.Encoding.ASCII.GetString(bootSector,82,8).StartsWith("FAT32")?"FAT32":"Jiný / systémový";
            bool fat=part.FileSystem=="FAT32"||part.FileSystem=="exFAT";
            bool primary=part.Kind==Basic||(part.FileSystem=="FAT32"&&(part.Kind=="MBR:0B"||part.Kind=="MBR:0C"))||(part.FileSystem=="exFAT"&&part.Kind=="MBR:07");
            // Rebuild requires FAT32 or exFAT on a primary data kind, with no boot flag and no GPT
            // attribute bits set.
            part.Rebuild=fat&&primary&&!part.BootProtected&&part.Attributes==0UL;
            part.Movable=gpt&&part.Kind=="de94bba4-06d1-4d40-a16a-bfd50179d6ac";
            part.Editable=part.Rebuild||((!part.BootProtected||part.Kind=="MBR:07")&&(part.FileSystem=="NTFS"&&(part.Kind==Basic||part.Kind=="MBR:07")));
            part.Reason=part.Rebuild?"Zachování souborů přes pracovní kopii, přestavbu datového oddílu a SHA-256 kontrolu. Původní zdroj se nemění.":(part.Editable?"Minimum NTFS ověří Windows před změnou pracovní kopie.":"Systémový, šifrovaný nebo nepodporovaný oddíl zůstává zachovaný.");
            if(part.BootProtected&&!part.Editable)part.Reason="Systémový nebo bootovací oddíl FAT a povinný GPT oddíl zůstává zachovaný.";
            part.Desired=part.Size;
            // Rebuild parts may shrink to 128 MiB and other editable parts to 1 MiB, neither below
            // their own Size. A fixed part's Minimum equals its Size.
            part.Minimum=part.Rebuild?Math.Min(part.Size,128L*1048576L):(part.Editable?Math.Min(part.Size,1048576L):part.Size);
            if(part.Kind=="c12a7328-f81f-11d2-ba4b-00a0c93ec93b")part.Name="EFI";
            if(part.Kind=="e3c9e316-0b5c-4db8-817d-f92df00215ae")part.Name="MSR";
            if(part.Kind=="de94bba4-06d1-4d40-a16a-bfd50179d6ac")part.Name="Recovery";
        }
        // TailReserve is the entry table rounded up to sectors plus one sector; for example, 128 ×
        // 128 bytes on 512-byte sectors gives (32 + 1) × 512 = 16896 bytes.
        return new PartitionLayout{Capacity=length,Sector=sector,Style=gpt?"GPT":"MBR",DiskId=gpt?new Guid(h.Skip(56).Take(16).ToArray()).ToString():BitConverter.ToUInt32(mbr,440).ToString("X8"),TailReserve=gpt?checked((((long)U32(h,80)*U32(h,84)+sector-1L)/sector+1L)*sector):0L,Parts=list.OrderBy(p=>p.Offset).ToArray()};
    }
    public static PartitionLayout Image(string path,int sector)
    {
        var meta=Operations.Meta(path,sector);
        // Length and sector size come from Operations.Meta, not from the sector argument directly.
        using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))return Read(stream,meta.Size,meta.Sector);
    }
    public static PartitionLayout CopySource(DiskInfo disk)
    {
        // The disk is refreshed and checked before it is opened for reading.
        disk=WindowsStorage.Fresh(disk);WindowsStorage.CheckRemovable(disk);
        using(var stream=WindowsStorage.OpenDisk(disk,false))
        {
            var layout=Read(stream,disk.Size,disk.Sector);
            layout.Disk=disk;
            // Enrichment is optional: if the Windows query fails, the raw layout is returned as
            // read.
            Enrich(layout,disk);
            return layout;
        }
    }
    static void Enrich(PartitionLayout layout,DiskInfo disk)
    {
        // Any exception from the query or from deserializing makes Enrich return without changes.
        PartitionLayout source;try{source=WindowsStorage.Json.Deserialize<PartitionLayout>(WindowsStorage.Ps("Layout",disk));}catch{return;}
        if(source==null||source.Parts==null)return;
        foreach(var p in layout.Parts)
        {
            var s=source.Parts.FirstOrDefault(x=>x.Offset==p.Offset&&x.Size==p.Size);
            // Values are taken only when both views see the partition as editable and agree on
            // Rebuild.
            if(s==null||!p.Editable||!s.Editable||s.Rebuild!=p.Rebuild)continue;
            p.Used=s.Used;
            if(p.Rebuild)
            {
                // Minimum is only raised, and never above Size, so a partition can always stay at
                // its current size.
                if(s.Minimum>p.Minimum&&s.Minimum<=p.Size)p.Minimum=s.Minimum;
            }
            else
            {
                p.ShrinkNow=s.Minimum;p.Floor=s.Floor;
                if(s.Floor>p.Minimum&&s.Floor<=p.Size)p.Minimum=s.Floor;
            }
        }
    }
    /// <summary>
    /// Stricter than CopySource: missing Windows data, or a partition without exactly one match by
    /// offset and size, throws.
    /// </summary>
    public static PartitionLayout Physical(DiskInfo disk)
    {
        disk=WindowsStorage.Fresh(disk);WindowsStorage.CheckRemovable(disk);
        PartitionLayout layout;using(var stream=WindowsStorage.OpenDisk(disk,false))layout=Read(stream,disk.Size,disk.Sector);
        layout.Disk=disk;
        var windows=WindowsStorage.Json.Deserialize<PartitionLayout>(WindowsStorage.Ps("Layout",disk));
        if(windows==null)throw new IOException("Nelze načíst možnosti oddílů Windows.");
        foreach(var p in layout.Parts)
        {
            var source=windows.Parts.SingleOrDefault(x=>x.Offset==p.Offset&&x.Size==p.Size);
            if(source==null)throw new IOException("Rozložení se během čtení změnilo.");
            p.Number=source.Number;p.Name=string.IsNullOrEmpty(source.Name)?p.Name:source.Name;
            // Only parts editable by the raw reading take Windows' limits, and Windows may turn
            // Editable off. Non-editable parts keep their values.
            if(p.Editable)
            {
                p.Editable=source.Editable;p.Minimum=source.Minimum;p.Maximum=source.Maximum;p.Reason=source.Reason;
                p.Rebuild=source.Rebuild;p.Used=source.Used;p.Floor=source.Floor;p.ShrinkNow=source.Rebuild?0:source.Minimum;
            }
        }
        return layout;
    }
}
/// <summary>
/// Holds the settings of a partition restore, with a 4 MiB buffer and verification on by default.
/// </summary>
public sealed class PartitionRestoreJob
{
    public string Image,Directory,Confirmation,Output;
    public DiskInfo Target,Source;
    public bool SaveOnly,SaveVhdx;
    public int BufferMiB=4;
    public bool Verify=true;
    public PartitionPlan Plan;
    public bool KeepWork;
    internal DiskSession TargetLease;
    internal Action BeforeWrite;
    internal bool InPlace;
}
}
