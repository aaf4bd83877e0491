/*
 * Runs one clone, backup or restore job from start to finish. The job's mode picks the source (a
 * physical disk or a RAW image) and the target (a physical disk, a RAW .img file or a new VHDX).
 * Run checks both ends, takes or reuses disk sessions, copies through CopyEngine, adjusts the
 * target GPT and finishes file outputs by renaming their partial files and writing a
 * .diskclone.json sidecar. Every IOException is rethrown with the current phase name prefixed. The
 * finally block always closes streams and, on failure, dismounts and deletes partial outputs and
 * disposes sessions it created itself.
 */
using System;
using System.IO;
using System.Threading;

namespace DiskClone {
public static class Operations {
  /// <summary>
  /// The target path must be non-blank, must not exist as a file or folder, must have no metadata
  /// sidecar yet, and its parent folder must already exist.
  /// </summary>
  static void NewPath(string path) {
    if (string.IsNullOrWhiteSpace(path) || File.Exists(path) || Directory.Exists(path) || File.Exists(path + ".diskclone.json")) throw new IOException("Vyberte nový, dosud neexistující soubor.");
    if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path)))) throw new IOException("Cílová složka neexistuje.");
  }
  /// <summary>
  /// Without a sidecar, the caller's sector size is trusted. With a sidecar (at most 64 KiB), its
  /// contents replace that value and must say version 1, complete, IMG and the exact file length.
  /// The length must then be a whole number of 512 or 4096 byte sectors: 1,000,000,000 bytes passes
  /// at 512 (1,953,125 sectors) but fails at 4096.
  /// </summary>
  public static ImageMeta Meta(string path, int sector) {
    if (!string.Equals(Path.GetExtension(path), ".img", StringComparison.OrdinalIgnoreCase)) throw new IOException("Vyberte úplný RAW obraz s příponou .img.");
    // An image that has a .rdmap file next to it is refused.
    if (File.Exists(path + ".rdmap")) throw new IOException("Obraz z RecoverDesku obsahuje mapu chybných/nepřečtených sektorů. Pro funkční klon použijte úplnou zálohu DiskClone.");
    long size = new FileInfo(path).Length;
    var meta = new ImageMeta { Size = size, Sector = sector, Complete = true, Format = "IMG" };
    if (File.Exists(path + ".diskclone.json")) {
      if (new FileInfo(path + ".diskclone.json").Length > 65536) throw new IOException("Neplatný soubor metadat.");
      meta = WindowsStorage.Json.Deserialize<ImageMeta>(File.ReadAllText(path + ".diskclone.json"));
      if (meta == null || meta.Version != 1 || !meta.Complete || meta.Format != "IMG" || meta.Size != size) throw new IOException("Obraz je neúplný nebo neodpovídá metadatům.");
    }
    if (size <= 0 || (meta.Sector != 512 && meta.Sector != 4096) || size % meta.Sector != 0) throw new IOException("Délka obrazu není násobkem sektoru.");
    return meta;
  }
  public static string Run(Job job, CancellationToken cancel, Action<long, long, string> progress) {
    // The modes are 0 disk to disk, 1 disk to .img, 2 image to disk, 3 image to VHDX, 4 disk to
    // VHDX and 5 image to .img.
    if (job.Mode < 0 || job.Mode > 5) throw new IOException("Neznámý režim kopírování.");
    bool composite = job.Mode == 3 || job.Mode == 4;
    CopyEngine.BufferBytes(job.BufferMiB);
    DiskInfo source = null, dest = null;
    DiskSession srcSess = null, destSess = null;
    bool started = false, relocate = true;
    Stream input = null, output = null; var options = new CopyOptions();
    string temp = null, imgTemp = null; bool done = false;
    ImageMeta imgMeta = null;
    // The catch handler puts this label in front of every IOException message, so it is updated
    // before each stage.
    string phase = "Kontrola zdroje a cíle";
    try {
      // Modes 0, 1 and 4 read a live disk. The other modes open the image and check its length
      // against the metadata. If a hash is recorded and the input is not marked trusted, they also
      // check its SHA-256, then rewind the stream.
      if (job.Mode == 0 || job.Mode == 1 || job.Mode == 4) { source = WindowsStorage.Fresh(job.Source); WindowsStorage.CheckRemovable(source); }
      else { imgMeta = Meta(job.Input, job.Sector); input = new FileStream(job.Input, FileMode.Open, FileAccess.Read, FileShare.Read); if (input.Length != imgMeta.Size) throw new IOException("Obraz se změnil."); if (!string.IsNullOrEmpty(imgMeta.Hash) && !job.TrustedInput) { if (CopyEngine.Digest(input, imgMeta.Size, cancel, progress, "Kontrola zdrojového IMG", job.BufferMiB) != imgMeta.Hash) throw new IOException("SHA-256 obrazu neodpovídá záloze."); input.Position = 0; } }
      long size = source == null ? imgMeta.Size : source.Size; int sector = source == null ? imgMeta.Sector : source.Sector;
      if (job.Mode == 0 || job.Mode == 2) {
        dest = WindowsStorage.Fresh(job.Target); WindowsStorage.CheckRemovable(dest); if (dest.ReadOnly) throw new IOException("Cílový disk je jen pro čtení.");
        if (source != null && (dest.Number == source.Number || dest.Identity == source.Identity)) throw new IOException("Zdroj a cíl musí být různé fyzické disky.");
        // Copying to a larger target is allowed, but the logical sector size must match exactly.
        if (dest.Size < size || dest.Sector != sector) throw new IOException("Cíl musí být alespoň stejně velký a mít stejný logický sektor jako zdroj.");
        // For disk 3, the user must have typed exactly "SMAZAT 3".
        if (job.Confirmation != "SMAZAT " + dest.Number) throw new IOException("Chybí potvrzení přesného čísla cílového disku.");
        if (imgMeta != null) WindowsStorage.ProtectHost(dest, Path.GetDirectoryName(Path.GetFullPath(job.Input)));
      }
      else {
        NewPath(job.Output); if (!string.Equals(Path.GetExtension(job.Output), job.Mode == 1 || job.Mode == 5 ? ".img" : ".vhdx", StringComparison.OrdinalIgnoreCase)) throw new IOException("Nesprávná přípona cílového souboru.");
        if (composite && sector != 512) throw new IOException("VHDX převod v této verzi podporuje obrazy s logickým sektorem 512 B. Obraz 4Kn lze obnovit na fyzický disk 4Kn.");
        // The space needed is the larger of the source size and the requested virtual size. VHDX
        // outputs add the larger of 256 MiB and 1% of the size, so 100 GiB needs 101 GiB. An
        // overflow throws OverflowException, which does not get the phase prefix.
        WindowsStorage.FreeSpace(job.Output, checked(Math.Max(size, job.VirtualSize) + (composite ? Math.Max(256L * 1024 * 1024, size / 100) : 0))); if (source != null) WindowsStorage.ProtectHost(source, Path.GetDirectoryName(Path.GetFullPath(job.Output))); }
      cancel.ThrowIfCancellationRequested();
      phase = "Příprava zdrojového disku";
      // A lease passed in with the job is checked and reused. The finally block never disposes it.
      if (source != null) { if (job.SourceLease != null) { if (!job.SourceLease.Holds(source, false)) throw new IOException("Neplatný zdrojový zámek."); srcSess = job.SourceLease; } else srcSess = DiskSession.Prepare(source, true); cancel.ThrowIfCancellationRequested();
        input = WindowsStorage.OpenDisk(source, false); }
      phase = "Kontrola rozložení zdroje";
      // The GPT check is skipped for image outputs (modes 1 and 5), which copy the bytes as they
      // are.
      if (job.Mode != 1 && job.Mode != 5) {
        // A broken source GPT is tolerated only in rescue mode for a disk-to-disk clone. Clearing
        // `relocate` then stops the backup GPT from being relocated on the target.
        try { Gpt.Validate(input, size, sector); } catch (IOException e) { if (!(job.Rescue && source != null && !composite)) throw; relocate = false; if (progress != null) progress(0, 1, "Tabulka oddílů zdroje je poškozená (" + e.Message + "). Kopíruji beze změny; GPT se na cíli neupravuje."); }
        // The check moved the stream, so it is rewound to the start.
        input.Position = 0; }
      if (composite) {
        phase = "Vytvoření virtuálního disku VHDX";
        string temporaryDirectory = Path.GetDirectoryName(Path.GetFullPath(job.Output));
        string baseName = Path.GetFileNameWithoutExtension(job.Output);
        // A GUID-named partial VHDX is created in the output's own folder, and is only renamed to
        // the final name once it has been dismounted.
        temp = Path.Combine(temporaryDirectory, baseName + "." + Guid.NewGuid().ToString("N") + ".partial.vhdx");
        // The new VHDX is attached and then treated as the target disk. Its size is used later for
        // GPT relocation.
        dest = WindowsStorage.Json.Deserialize<DiskInfo>(WindowsStorage.Ps("CreateVhdx", new { Path = temp, Size = Math.Max(size, job.VirtualSize) })); if (dest == null) throw new IOException("Nelze otevřít nový VHDX.");
        phase = "Příprava cílového disku";
        destSess = DiskSession.Prepare(dest, false); destSess.MarkWritten();
      } else if (dest != null) {
        phase = "Příprava cílového disku";
        if (job.TargetLease != null) { if (!job.TargetLease.Holds(dest, true)) throw new IOException("Neplatný cílový zámek."); destSess = job.TargetLease; } else destSess = DiskSession.Prepare(dest, false); }
      cancel.ThrowIfCancellationRequested();
      // Image outputs go to "<output>.partial" with write-through and sparse allocation. Any
      // leftover partial file is deleted first. Zero skipping is enabled for file and VHDX
      // targets, and rescue reads only for disk sources.
      if (job.Mode == 1 || job.Mode == 5) { imgTemp = job.Output + ".partial"; if (File.Exists(imgTemp)) File.Delete(imgTemp); var raw = new FileStream(imgTemp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4 * 1024 * 1024, FileOptions.WriteThrough); Sparse.Enable(raw); output = raw; }
      else output = WindowsStorage.OpenDisk(dest, true); input.Position = 0; output.Position = 0; phase = "Kopírování a ověřování dat"; if (destSess != null) destSess.MarkWritten(); started = true; bool file = job.Mode == 1 || job.Mode == 5; options.SkipZeros = file || composite; options.FileTarget = file; options.Rescue = job.Rescue && source != null;
      // Inline verification runs only for disk and VHDX targets. Image files are verified after
      // they are closed, against result.Hash.
      var result = CopyEngine.Copy(input, output, size, sector, job.Verify && !file, cancel, progress, job.BufferMiB, options);
      // The backup GPT is moved to the end of the target only when the source GPT was valid.
      // Streams are disposed and set to null here, so that the file verification and the rename
      // can open the files and the finally block does not close them again.
      phase = "Kontrola a úprava cílové GPT"; bool relocated = false; if (job.Mode != 1 && job.Mode != 5) { cancel.ThrowIfCancellationRequested(); if (relocate) relocated = Gpt.Relocate(output, size, dest.Size, sector); CopyEngine.Commit(output); } phase = "Uzavření a dokončení obrazu"; output.Dispose(); output = null; input.Dispose(); input = null; if (file && job.Verify) { phase = "Ověřování zapsaného obrazu"; CopyEngine.VerifyFile(imgTemp, size, result.Hash, cancel, progress, job.BufferMiB); phase = "Uzavření a dokončení obrazu"; }
      // Clearing temp stops the finally block from dismounting or deleting the finished VHDX.
      if (composite) { WindowsStorage.Ps("Dismount", new { Path = temp }); File.Move(temp, job.Output); temp = null; }
      if (job.Mode == 1 || job.Mode == 5) { File.Move(imgTemp, job.Output); imgTemp = null; }
      // The sidecar is written only after the rename. It records the hash, the unreadable byte
      // count and whether verification was requested.
      if (job.Mode == 1 || job.Mode == 5 || composite) File.WriteAllText(job.Output + ".diskclone.json", WindowsStorage.Json.Serialize(new ImageMeta { Size = size, Sector = sector, Complete = true, Verified = job.Verify, Hash = result.Hash, BadBytes = result.BadBytes, Source = source != null ? source.ToString() : Path.GetFileName(job.Input), Format = job.Mode == 1 || job.Mode == 5 ? "IMG" : "VHDX", CreatedUtc = DateTime.UtcNow.ToString("o") }));
      // If the bad-range map file cannot be written, the error is ignored. The activity log always
      // receives the map.
      string bad = ""; if (result.BadBytes > 0) { bad = " POZOR: " + result.BadBytes + " B zdroje nešlo přečíst a je nahrazeno nulami (" + options.Bad.Count + " úseků)."; if (job.Mode == 1 || job.Mode == 5 || composite) { try { File.WriteAllText(job.Output + ".badmap.txt", options.Map()); bad += " Mapa: " + job.Output + ".badmap.txt."; } catch (Exception) { } } ActivityLog.Write("Nečitelné úseky zdroje:" + Environment.NewLine + options.Map()); }
      // Setting done before returning tells the finally block to keep the outputs and skip the
      // failure message.
      done = true;
      // If the job is in place, the closing advice about the target is left out.
      return "Dokončeno. " + (job.Verify ? "Kopie ověřena SHA-256." : "Ověření zápisu nebylo zapnuto.") + bad + (relocated ? " Záložní GPT byla přesunuta na konec většího cíle; velikosti oddílů zůstaly zachovány." : "") + (!job.InPlace ? (job.Mode == 0 || job.Mode == 2) ? (destSess != null && destSess.Removable ? " USB cíl byl po dobu kopírování uzamčen. Po dokončení jej bezpečně vysuňte a znovu připojte. Před použitím klonu odpojte původní disk; identifikátory oddílů jsou stejné." : " Cílový disk zůstává offline. Před použitím klonu odpojte původní disk; klon má stejné identifikátory oddílů.") : "" : "");
    } catch (IOException e) { throw new IOException("Fáze: " + phase + Environment.NewLine + e.Message, e); } finally {
      // Errors while closing the streams are reported through progress and never replace the
      // original exception.
      foreach (var r in new IDisposable[] { output, input }) if (r != null) try { r.Dispose(); } catch (Exception e) { if (progress != null) progress(0, 1, "Chyba při uzavírání disku: " + e.Message); }
      if (temp != null) try { WindowsStorage.Ps("Dismount", new { Path = temp }); } catch { }
      // Only a failed run deletes the partial image or VHDX. Deletion errors are ignored.
      if (!done) foreach (var p in new string[] { imgTemp, temp }) if (p != null) try { File.Delete(p); } catch { }
      // The target session is released before the source session. Sessions that came from job
      // leases are left to their owner.
      foreach (var ownership in new DiskSession[] { destSess, srcSess }) if (ownership != null && ownership != job.SourceLease && ownership != job.TargetLease) try { ownership.Dispose(); } catch (Exception e) { if (progress != null) progress(0, 1, e.Message); }
      // The message depends on started: whether any data had begun to be written to the target.
      if (!done && progress != null) progress(0, 1, started ? "Kopie nebyla dokončena." + (imgTemp != null || temp != null ? " Neúplný výstupní soubor byl odstraněn." : "") : "Operace nebyla zahájena: data se na cíl nekopírovala a cílový disk byl vrácen do původního stavu.");
    }
  }
}
}
