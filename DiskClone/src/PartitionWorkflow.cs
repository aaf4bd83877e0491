/*
 * Applies an edited partition plan to a disk or an image. ResizeDisk covers plans that need no
 * rebuild: a PowerShell helper resizes the partitions on the disk itself. RebuildDisk first backs
 * the whole disk up to a verified image, then passes that image through Restore so the result is
 * written back over the same disk. Restore builds a working VHDX and moves partitions toward the
 * end. The helper then resizes or creates file systems, partitions that move forward are
 * relocated, and identities and FAT serials are put back. Finally the result is copied to a
 * verified image, which is kept, converted to VHDX or written to the target. Same guards each
 * entry point before work starts, and CheckResult checks the layout after each stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DiskClone {
 public static class PartitionWorkflow {
  /// <summary>
  /// Compares layout signatures, so any change on the source since the preview was read stops the
  /// operation before anything is written.
  /// </summary>
  static void Same(PartitionLayout a, PartitionLayout b) {
   if (a.Signature() != b.Signature()) throw new IOException("Zdrojové rozložení se změnilo. Náhled znovu načtěte.");
  }
  /// <summary>
  /// Matches every planned and original partition by its starting offset. SingleOrDefault throws if
  /// two result partitions share an offset. The partition count must equal original plus new, and
  /// each size must equal Desired rather than the old Size.
  /// </summary>
  static void CheckResult(PartitionPlan plan, PartitionLayout result, bool rebuilt = false) {
   if (result.Parts.Length != plan.Original.Parts.Length + plan.NewParts.Length) throw new IOException("Po úpravě se změnil počet oddílů.");
   foreach (var p in plan.NewParts) {
    var f = result.Parts.SingleOrDefault(x => x.Offset == p.Offset);
    if (f == null || f.Size != p.Desired || f.FileSystem != p.FileSystem) throw new IOException("Nový oddíl nebyl vytvořen podle plánu.");
   }
   foreach (var p in plan.Original.Parts) {
    var f = result.Parts.SingleOrDefault(x => x.Offset == p.Offset);
    // In rebuild mode, a partition flagged Rebuild whose size changes counts as recreated. Its
    // GUID is then not compared, but its file system must match. If it is FAT32, its kind may
    // differ as long as both kinds start with "MBR:".
    bool fresh = rebuilt && p.Rebuild && p.Desired != p.Size;
    bool kind = f != null && (String.Equals(f.Kind, p.Kind, StringComparison.OrdinalIgnoreCase) || fresh && p.FileSystem == "FAT32" && f.Kind.StartsWith("MBR:") && p.Kind.StartsWith("MBR:"));
    if (f == null || f.Size != p.Desired || !kind ||
        (!fresh && !String.IsNullOrEmpty(p.Guid) && !String.Equals(f.Guid, p.Guid, StringComparison.OrdinalIgnoreCase)) ||
        (fresh && f.FileSystem != p.FileSystem)) throw new IOException("Windows nepotvrdil plán oddílu " + p.Number + ". Cílový disk se nebude přepisovat.");
   }
  }
  /// <summary>
  /// Order matters here. The plan is validated first and an unchanged plan returns before the disk
  /// is read. The layout is then re-read from the physical disk and must be online, writable and
  /// signature-identical before the helper runs.
  /// </summary>
  public static string ResizeDisk(DiskInfo expected, PartitionPlan plan, CancellationToken cancel) {
   if (plan.NeedsRebuild) throw new IOException("FAT32/exFAT vyžaduje pracovní složku a ověřenou zálohu. Použijte bezpečnou přestavbu.");
   plan.Validate();
   if (plan.Capacity != expected.Size) throw new IOException("Editor nemění fyzickou kapacitu disku.");
   if (!plan.Changed) return "Rozložení zůstalo beze změny.";
   var current = LayoutReader.Physical(expected);
   if (current.Disk.ReadOnly || current.Disk.Offline) throw new IOException("Cílový disk musí být online a zapisovatelný. Potom znovu načtěte rozložení.");
   Same(plan.Original, current);
   cancel.ThrowIfCancellationRequested();
   // Sends the original parts, which carry the Desired sizes, so the helper resizes them in place.
   // CheckResult then verifies them by offset, size, kind and GUID.
   var result = WindowsStorage.Json.Deserialize<PartitionLayout>(WindowsStorage.Ps("ResizePlan", new { Rebuild = false, Disk = current.Disk, Parts = plan.Original.Parts }));
   CheckResult(plan, result);
   return "Windows potvrdil změnu velikostí NTFS. Začátky a identifikátory oddílů zůstaly zachovány.";
  }
  /// <summary>
  /// Requires the typed confirmation "PRESTAVET " plus the disk number, a 512-byte sector size, and
  /// a plan capacity equal to the physical size.
  /// </summary>
  public static string RebuildDisk(DiskInfo disk, PartitionPlan plan, string directory, string confirmation, CancellationToken cancel, Action<long, long, string> progress) {
   disk = WindowsStorage.Fresh(disk);
   WindowsStorage.CheckRemovable(disk);
   if (disk.ReadOnly) throw new IOException("Disk je jen pro čtení.");
   if (disk.Sector != 512 || plan.Capacity != disk.Size) throw new IOException("Bezpečná přestavba vyžaduje sektor 512 B a zachování fyzické kapacity cíle.");
   if (confirmation != "PRESTAVET " + disk.Number) throw new IOException("Chybí potvrzení bezpečné přestavby konkrétního disku.");
   plan.Validate();
   Same(plan.Original, LayoutReader.CopySource(disk));
   if (!Directory.Exists(directory)) throw new IOException("Vyberte pracovní složku na jiném disku.");
   WindowsStorage.ProtectHost(disk, directory);
   // Example: a 100 GiB disk with 2 GiB of StageBytes needs 300 + 2 + 1 GiB = 303 GiB free.
   // Overflow throws instead of wrapping.
   WindowsStorage.FreeSpace(Path.Combine(directory, "space-check"), checked(disk.Size * 3 + plan.StageBytes + 1073741824));
   string image = Path.Combine(directory, "DiskClone-original-" + Guid.NewGuid().ToString("N") + ".img");
   // The disk is recorded before Prepare. If Prepare fails, the record is dropped only when the
   // disk's offline and read-only state still matches the snapshot.
   DiskJournal.Remember(disk);
   DiskSession lease;
   try { lease = DiskSession.Prepare(disk, false); }
   catch { try { var cur = WindowsStorage.Fresh(disk); if (cur.Offline == disk.Offline && cur.ReadOnly == disk.ReadOnly) DiskJournal.Forget(disk); } catch {} throw; }
   // writing turns true only inside BeforeWrite, just before the target is overwritten. From then
   // on the finally block no longer brings the disk back itself.
   string message; bool writing = false;
   using (lease) try {
    Operations.Run(new Job { Mode = 1, Source = disk, Output = image, Verify = true, SourceLease = lease }, cancel, progress);
    cancel.ThrowIfCancellationRequested();
    // The backup image is the only source (Source is null), the same disk is the target, and the
    // confirmation is built here so Restore's own check passes.
    var restore = new PartitionRestoreJob { Image = image, Target = disk, TargetLease = lease, Directory = directory, Plan = plan, Confirmation = "SMAZAT " + disk.Number, Verify = true, InPlace = true,
     BeforeWrite = () => { writing = true; DiskJournal.Forget(disk); } };
    message = Restore(restore, cancel, progress);
    // A failed reattach does not fail the rebuild; it is only reported in the returned message.
    try { WindowsStorage.Restore(disk); message += " Disk byl znovu připojen."; }
    catch (Exception e) { message += " Disk se nepodařilo znovu připojit (" + e.Message + "); připojte jej ve Správě disků."; }
    return message + " Původní ověřená záloha je zachovaná: " + image;
   } catch (OperationCanceledException) { throw; }
   catch (Exception e) { throw new IOException(e.Message + Environment.NewLine + "Původní záloha (je-li dokončená): " + image, e); }
   finally {
    // Removable leases are only forgotten. Otherwise, if writing never started, the disk is
    // restored; a failure there is reported only through progress.
    if (lease.Removable) DiskJournal.Forget(disk);
    else if (!writing) { try { WindowsStorage.Restore(disk); DiskJournal.Forget(disk); }
     catch (Exception e) { if (progress != null) progress(0, 1, "Zdroj zůstal offline: " + e.Message); } }
   }
  }
  public static string Restore(PartitionRestoreJob job, CancellationToken cancel, Action<long, long, string> progress) {
   // A null Source means the job reads from Image. SaveOnly jobs have no target disk.
   var source = job.Source == null ? null : WindowsStorage.Fresh(job.Source);
   var target = job.SaveOnly ? null : WindowsStorage.Fresh(job.Target);
   if (source != null) WindowsStorage.CheckRemovable(source);
   if (target != null) {
    WindowsStorage.CheckRemovable(target);
    if (target.ReadOnly) throw new IOException("Cílový disk je jen pro čtení.");
    if (job.Confirmation != "SMAZAT " + target.Number) throw new IOException("Chybí potvrzení přepsání konkrétního cílového disku.");
    if (source != null && (source.Number == target.Number || source.Identity == target.Identity)) throw new IOException("Zdroj a cíl jsou stejný fyzický disk.");
   }
   var meta = source == null ? Operations.Meta(job.Image, job.Plan.Original.Sector) : new ImageMeta { Size = source.Size, Sector = source.Sector };
   if (meta.Sector != 512) throw new IOException("Pracovní VHDX zatím podporuje sektor 512 B. Přímou změnu NTFS na disku lze použít i pro 4096 B.");
   long capacity = job.SaveOnly ? job.Plan.Capacity : target.Size;
   // && binds tighter than ||, so the sector comparison applies only when there is a target, while
   // the capacity comparison always applies.
   if (target != null && target.Sector != meta.Sector || job.Plan.Capacity != capacity) throw new IOException("Náhled neodpovídá velikosti nebo sektoru cíle.");
   if (job.SaveOnly) {
    // The output must be a new path in an existing folder: no file, folder or .diskclone.json
    // sidecar may exist under that name.
    if (string.IsNullOrWhiteSpace(job.Output) || File.Exists(job.Output) || Directory.Exists(job.Output) ||
       File.Exists(job.Output + ".diskclone.json") || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(job.Output)))) throw new IOException("Vyberte nový výstupní soubor v existující složce.");
    if (!String.Equals(Path.GetExtension(job.Output), job.SaveVhdx ? ".vhdx" : ".img", StringComparison.OrdinalIgnoreCase)) throw new IOException("Výstupní formát neodpovídá příponě souboru.");
    // Example: a capacity of 1 GiB plus 512 bytes leaves a remainder modulo 1 MiB and is refused.
    if (job.SaveVhdx && capacity % (1024 * 1024L) != 0) throw new IOException("Kapacita výsledného VHDX musí být zarovnaná na celé MiB.");
   }
   job.Plan.Validate();
   // The layout is re-read from the image or the source disk and must still match the plan's
   // original.
   Same(job.Plan.Original, source == null ? LayoutReader.Image(job.Image, meta.Sector) : LayoutReader.CopySource(source));
   if (!Directory.Exists(job.Directory)) throw new IOException("Vyberte existující pracovní složku.");
   if (target != null) {
    WindowsStorage.ProtectHost(target, job.Directory);
    if (source == null) WindowsStorage.ProtectHost(target, Path.GetDirectoryName(Path.GetFullPath(job.Image)));
   }
   if (source != null) {
    WindowsStorage.ProtectHost(source, job.Directory);
    if (job.SaveOnly) WindowsStorage.ProtectHost(source, Path.GetDirectoryName(Path.GetFullPath(job.Output)));
   }
   // A raw .img export writes straight to Output, so no intermediate image and no extra capacity
   // of space are needed.
   bool direct = job.SaveOnly && !job.SaveVhdx;
   long virtualSize = Math.Max(meta.Size, capacity);
   // Example: 64 GiB image, 128 GiB capacity, 1 GiB StageBytes, not direct: 128 + 0.5 + 1 + 128 =
   // 257.5 GiB.
   long need = checked(virtualSize + 512L * 1024 * 1024 + job.Plan.StageBytes + (direct ? 0 : capacity));
   if (job.SaveOnly) {
    long export = checked(capacity + 512L * 1024 * 1024);
    WindowsStorage.FreeSpace(job.Output, export);
    // When the export lands on the same volume as the work folder, both amounts must fit together.
    if (WindowsStorage.SameVolume(job.Directory, Path.GetDirectoryName(Path.GetFullPath(job.Output)))) need = checked(need + export);
   }
   WindowsStorage.FreeSpace(Path.Combine(job.Directory, "DiskClone-space-check"), need);
   var shifted = job.Plan.Shifted(true); var shrunk = job.Plan.Shifted(false);
   string stem = "DiskClone-layout-" + Guid.NewGuid().ToString("N");
   string vhdx = Path.Combine(job.Directory, stem + ".vhdx");
   string img = Path.Combine(job.Directory, stem + ".img");
   string destination = direct ? job.Output : img;
   bool done = false, mounted = false;
   string scratch = Path.Combine(job.Directory, stem + "-files");
   string cancelFile = Path.Combine(job.Directory, stem + ".cancel");
   // On cancellation a marker file is written and passed to the helper as CancelFile. The
   // registration is disposed in the outer finally.
   CancellationTokenRegistration notifyCancel = cancel.Register(() => { try { File.WriteAllText(cancelFile, "cancel"); } catch {} });
   try {
   try {
    if (progress != null) progress(0, meta.Size, "Vytvářím pracovní VHDX; cílový disk zůstává nedotčen");
    Operations.Run(new Job { Mode = source == null ? 3 : 4, Source = source, Input = job.Image, Output = vhdx, Verify = true, BufferMiB = job.BufferMiB, Sector = meta.Sector, VirtualSize = virtualSize }, cancel, progress);
    // Set after the VHDX is produced so the finally block dismounts it if anything later fails.
    mounted = true;
    cancel.ThrowIfCancellationRequested();
    var workspace = WindowsStorage.Json.Deserialize<DiskInfo>(WindowsStorage.Ps("WorkspaceAttach", new { Path = vhdx }));
    WorkspaceIdentity virtualIdentity; List<VolumeSerial> fatSerials;
    using (var sourceDisk = WindowsStorage.OpenDisk(workspace, true)) {
     // Identities and FAT serials are captured before any data moves, so they can be reapplied
     // after the helper has recreated partitions.
     virtualIdentity = WorkspaceIdentity.Isolate(sourceDisk, workspace.Size, meta.Sector);
     virtualIdentity.PreserveOriginal(job.Plan.Original);
     fatSerials = FatSerial.Capture(sourceDisk, job.Plan.Original.Parts, meta.Sector);
     // Moves toward the end run highest offset first. Example: parts at 10 and 20 GiB going to 30
     // and 40 GiB; moving 20→40 first keeps 10→30 from overwriting unmoved data.
     foreach (var part in job.Plan.Original.Parts.Where(x => x.Move > x.Offset).OrderByDescending(x => x.Offset)) {
      if (progress != null) progress(0, 1, "Přesouvám oddíl " + part.Number + " (" + part.Name + ") ke konci cíle");
      PartitionMover.Move(sourceDisk, workspace.Size, meta.Sector, part.Offset, part.Move, part.Size, cancel, progress);
      virtualIdentity.Rekey(part.Offset, part.Move);
     }
     CopyEngine.Commit(sourceDisk);
    }
    // The file is dismounted before the helper opens it by path.
    WindowsStorage.Ps("Dismount", new { Path = vhdx }); mounted = false;
    var grown = virtualIdentity.TemporaryPlan(shifted);
    var afterGrow = WindowsStorage.Json.Deserialize<PartitionLayout>(WindowsStorage.Ps("WorkspaceLayout", new { Path = vhdx }));
    if (afterGrow == null || afterGrow.Disk == null) throw new IOException("Pracovní VHDX nevrátil rozložení.");
    if (progress != null) progress(0, 1, "Ověřuji a upravuji souborový systém v pracovní kopii");
    cancel.ThrowIfCancellationRequested();
    // The helper works on the grown plan, using scratch for file copies and the cancel file to
    // notice cancellation.
    var after = WindowsStorage.Json.Deserialize<PartitionLayout>(WindowsStorage.Ps("ResizePlan", new { Rebuild = true, Path = vhdx, Disk = afterGrow.Disk, Parts = grown.Original.Parts, NewParts = grown.NewParts, Scratch = scratch, CancelFile = cancelFile }));
    CheckResult(grown, after, true);
    string messageNote = string.IsNullOrEmpty(after.Note) ? "" : " " + after.Note;
    if (messageNote.Length > 0) ActivityLog.Write(after.Note);
    cancel.ThrowIfCancellationRequested();
    WindowsStorage.Offline(after.Disk, false);
    CopyResult copied;
    using (var destinationDisk = WindowsStorage.OpenDisk(after.Disk, true)) {
     // The layout is re-read from the disk itself rather than trusting the helper's JSON, then
     // checked again.
     var read = LayoutReader.Read(destinationDisk, after.Disk.Size, meta.Sector); read.Disk = after.Disk; after = read; CheckResult(grown, after, true);
     // Moves toward the start run lowest offset first, mirroring the earlier order, and only after
     // the helper has finished resizing.
     foreach (var part in job.Plan.Original.Parts.Where(x => x.Move > 0 && x.Move < x.Offset).OrderBy(x => x.Offset)) {
      if (progress != null) progress(0, 1, "Přesouvám oddíl " + part.Number + " (" + part.Name + ") na nové místo");
      PartitionMover.Move(destinationDisk, after.Disk.Size, meta.Sector, part.Offset, part.Move, part.Size, cancel, progress);
      virtualIdentity.Rekey(part.Offset, part.Move);
     }
     // Fewer restored serials than captured produces only a progress note, not a failure.
     if (fatSerials.Count > 0 && FatSerial.Restore(destinationDisk, fatSerials, meta.Sector) != fatSerials.Count && progress != null) progress(0, 1, "Sériové číslo některého svazku FAT se nepodařilo vrátit; svazek má nové.");
     virtualIdentity.Restore(destinationDisk, after.Disk.Size, meta.Sector);
     // After the final moves, the layout must match the shrunk plan with strict GUID checks
     // (rebuilt is false).
     read = LayoutReader.Read(destinationDisk, after.Disk.Size, meta.Sector); read.Disk = after.Disk; after = read; CheckResult(shrunk, after, false);
     var finalPlan = new PartitionPlan { Original = after, Capacity = capacity };
     finalPlan.Validate();
     // The working disk may be larger than capacity because virtualSize is a maximum, so the GPT
     // is fitted to the final capacity before copying.
     Gpt.FitCapacity(destinationDisk, after.Disk.Size, capacity, meta.Sector);
     CopyEngine.Commit(destinationDisk);
     destinationDisk.Position = 0;
     if (File.Exists(destination + ".partial")) File.Delete(destination + ".partial");
     // Written to a .partial file created fresh with write-through, sparse, and with zero runs
     // skipped. The final name appears only after verification.
     using (var writable = new FileStream(destination + ".partial", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4 * 1024 * 1024, FileOptions.WriteThrough)) {
      Sparse.Enable(writable);
      copied = CopyEngine.Copy(destinationDisk, writable, capacity, meta.Sector, false, cancel, progress, job.BufferMiB, new CopyOptions { SkipZeros = true, FileTarget = true });
     }
     // The copy is re-read and compared with the hash produced while writing.
     CopyEngine.VerifyFile(destination + ".partial", capacity, copied.Hash, cancel, progress, job.BufferMiB);
    }
    WindowsStorage.Ps("Dismount", new { Path = vhdx }); mounted = false;
    // The rename happens after dismount. The sidecar JSON records the verified hash of exactly
    // this file.
    File.Move(destination + ".partial", destination);
    var created = new ImageMeta { Size = capacity, Sector = meta.Sector, Complete = true, Verified = true, Hash = copied.Hash, Format = "IMG", Source = "Upravená kopie: " + (source == null ? Path.GetFileName(job.Image) : source.ToString()), CreatedUtc = DateTime.UtcNow.ToString("o") };
    File.WriteAllText(destination + ".diskclone.json", WindowsStorage.Json.Serialize(created));
    // The saved image is parsed again and must still match the shrunk plan.
    var saved = LayoutReader.Image(destination, meta.Sector); CheckResult(shrunk, saved, false);
    cancel.ThrowIfCancellationRequested();
    string message;
    if (direct) message = "Uloženo: " + job.Output;
    else if (job.SaveOnly) {
     if (progress != null) progress(0, capacity, "Ukládám VHDX s upravenými oddíly");
     message = Operations.Run(new Job { Mode = 3, Input = img, Output = job.Output, Verify = job.Verify, BufferMiB = job.BufferMiB, Sector = meta.Sector, TrustedInput = true }, cancel, progress);
    } else {
     if (progress != null) progress(0, capacity, "Pracovní obraz ověřen; zahajuji zápis na cílový disk");
     // Called just before the target is overwritten; RebuildDisk uses it to stop restoring the
     // disk in its finally block.
     if (job.BeforeWrite != null) job.BeforeWrite();
     message = Operations.Run(new Job { Mode = 2, Input = img, Target = target, TargetLease = job.TargetLease, Confirmation = job.Confirmation, Verify = job.Verify, BufferMiB = job.BufferMiB, Sector = meta.Sector,
      TrustedInput = true, InPlace = job.InPlace }, cancel, progress);
    }
    done = true;
    return "Operace s novým rozložením dokončena. Původní zdroj se velikostně neupravoval. " + message + messageNote + (job.Plan.Moves ? " Oddíl Recovery byl přesunut; prostředí pro obnovení Windows ověřte příkazem reagentc /info a případně znovu zapněte příkazem reagentc /enable." : "") + (job.KeepWork ? " Pracovní soubory: " + vhdx + (direct ? "" : " a " + img) : "");
   } catch (OperationCanceledException) { throw; } catch (Exception e) {
    // Errors raised while cancellation is pending are reported as cancellation, not as IO
    // failures.
    if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
    throw new IOException(e.Message + Environment.NewLine + "Pracovní soubory při chybě zůstávají ve složce: " + job.Directory + " (" + stem + "). Původní zdroj se velikostně neupravoval.", e);
   } finally {
    if (mounted || File.Exists(vhdx)) { try { WindowsStorage.Ps("Dismount", new { Path = vhdx }); } catch {} }
    // Work files are removed after a cancelled run, or after success unless KeepWork is set.
    // Ordinary failures keep them, as the error message states.
    bool cleanup = !done && cancel.IsCancellationRequested || done && !job.KeepWork;
    // Attributes are reset first because read-only entries block deletion.
    if (cleanup && Directory.Exists(scratch)) { try { foreach (string p in Directory.GetFiles(scratch, "*", SearchOption.AllDirectories)) File.SetAttributes(p, FileAttributes.Normal);
     foreach (string p in Directory.GetDirectories(scratch, "*", SearchOption.AllDirectories)) File.SetAttributes(p, FileAttributes.Normal);
     File.SetAttributes(scratch, FileAttributes.Normal); Directory.Delete(scratch, true); } catch {} }
    if (cleanup) foreach (string p in new[] { img, img + ".diskclone.json", img + ".partial", vhdx, vhdx + ".diskclone.json" }) { try { File.Delete(p); } catch {} }
    // An unfinished run removes its partial copy, and for a direct export also the output and its
    // sidecar.
    if (!done) {
     try { File.Delete(destination + ".partial"); } catch {}
     if (direct) { try { File.Delete(job.Output); } catch {} try { File.Delete(job.Output + ".diskclone.json"); } catch {} }
    }
    try { File.Delete(cancelFile); } catch {}
   }
   } finally { notifyCancel.Dispose(); }
  }
 }
}
