/*
 * Runs a disk rescue or a scan-only pass, and draws the resulting map. Run validates the job,
 * refreshes and checks the source disk, then loads a saved map to resume or starts a new one. A
 * new full rescue can be seeded from an earlier scan map of the same disk. After applying any
 * interrupted-read range from the position marker, Run saves the map, reports health lines and
 * hands the streams to RescueRun. A finished full copy is hashed and gets a metadata file, plus a
 * bad-region list when needed. RescueMapView paints a map as a grid of colored cells.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DiskClone {
  public static class RescueOperation {
    /// <summary>
    /// Scan and rescue maps use different suffixes so both can sit next to one image, e.g.
    /// "disk.img" gives "disk.img.rescuemap" or "disk.img.scanmap".
    /// </summary>
    public static string MapPath(string output, bool scanOnly) { return output + (scanOnly ? ".scanmap" : ".rescuemap"); }

    /// <summary>
    /// Prefers the trimmed serial and falls back to disk.Identity, then appends size and sector,
    /// e.g. serial " AB1 ", size 500, sector 512 gives "SN:AB1|500|512".
    /// </summary>
    static string Identity(DiskInfo disk) { return ((!String.IsNullOrWhiteSpace(disk.Serial) ? "SN:" + disk.Serial.Trim() : disk.Identity ?? "") + "|" + disk.Size + "|" + disk.Sector); }

    public static string[] Health(DiskInfo disk) {
      // Any failure or null result yields an empty array, so missing health data never stops a
      // run.
      try { return WindowsStorage.Json.Deserialize<string[]>(WindowsStorage.Ps("Health", disk)) ?? new string[0]; }
      catch (Exception) { return new string[0]; }
    }

    public static string Run(RescueJob job, CancellationToken cancel, Action<long, long, string> progress, Action<RescueMap> view) {
      if (job.Source == null || String.IsNullOrWhiteSpace(job.Output)) throw new IOException("Vyberte zdrojový disk a soubor obrazu.");
      if (!String.Equals(Path.GetExtension(job.Output), ".img", StringComparison.OrdinalIgnoreCase)) throw new IOException("Záchranný obraz musí mít příponu .img.");
      string folder = Path.GetDirectoryName(Path.GetFullPath(job.Output));
      if (!Directory.Exists(folder)) throw new IOException("Cílová složka neexistuje.");
      // Negative timeouts clamp to zero, e.g. 30 seconds becomes 30000 ms.
      var settings = job.Settings ?? new RescueSettings { TimeoutMs = Math.Max(0, job.TimeoutSeconds) * 1000 };
      // Status text goes through progress as 0 of 1; empty text is dropped.
      Action<string> say = (text) => { if (progress != null && !String.IsNullOrEmpty(text)) progress(0, 1, text); };
      say("Čekejte, kontroluji disk a připravuji úlohu…");
      // The refreshed source, not job.Source, is used for every identity, size and sector check
      // below.
      DiskInfo source = WindowsStorage.Fresh(job.Source);
      WindowsStorage.CheckRemovable(source);
      WindowsStorage.ProtectHost(source, folder);

      string map = MapPath(job.Output, job.ScanOnly), marker = map + ".pos", meta = job.Output + ".diskclone.json";
      bool resume = File.Exists(map);
      RescueMap record;
      if (resume) {
        record = RescueMap.Load(map);
        // Resuming requires identity, size, sector and mode all to match the saved map.
        if (record.Identity != Identity(source) || record.Size != source.Size || record.Sector != source.Sector || record.ScanOnly != job.ScanOnly)
          throw new IOException("Uložená mapa patří k jinému disku nebo jiné úloze. Zvolte jiný soubor.");
        // A full rescue also needs the partial image to exist at exactly the disk size.
        if (!job.ScanOnly && (!File.Exists(job.Output) || new FileInfo(job.Output).Length != source.Size))
          throw new IOException("K uložené mapě chybí rozpracovaný obraz. Zvolte jiný soubor.");
        say("Pokračuji v rozpracované úloze. " + record.Summary());
      } else {
        if (!job.ScanOnly) {
          // A fresh full rescue refuses to overwrite an existing image or metadata file.
          if (File.Exists(job.Output) || File.Exists(meta)) throw new IOException("Soubor už existuje a nepatří k rozpracované záchraně. Zvolte nový název.");
          WindowsStorage.FreeSpace(job.Output, source.Size);
        }
        record = new RescueMap(source.Size, source.Sector) { Identity = Identity(source), ScanOnly = job.ScanOnly };
        string scanMap = MapPath(job.Output, true);
        // Only a full rescue reuses a scan map, and only when identities match; a scan map that
        // fails to load is ignored and the run starts unseeded.
        if (!job.ScanOnly && File.Exists(scanMap)) {
          try {
            RescueMap scan = RescueMap.Load(scanMap);
            if (scan.Identity == record.Identity) { record.SeedFromScan(scan); say("Použita mapa z analýzy: známá vadná místa se odkládají na konec."); }
          } catch (Exception) { }
        }
      }

      { long start, end;
        // The braces limit start and end to this check; the ApplyCrash message is shown.
        if (RescueMarker.Active(marker, out start, out end)) say(record.ApplyCrash(start, end, settings));
      }
      // Saving here persists a new map and any crash adjustment before the disk is touched.
      record.Save(map);
      if (view != null) view(record);

      say("Čekejte, zjišťuji stav disku (Windows, SMART)…");
      foreach (string line in Health(source)) say(line);
      cancel.ThrowIfCancellationRequested();

      DiskSession session = null;
      Stream read = null;
      FileStream image = null;
      bool stalled = false;
      try {
        say("Čekejte, odpojuji svazky disku a otevírám jej pro čtení…");
        session = DiskSession.Prepare(source, true);
        read = WindowsStorage.OpenDisk(source, false);
        if (!job.ScanOnly) {
          // Deleting stale metadata means an interrupted run leaves no file marked Complete.
          if (File.Exists(meta)) File.Delete(meta);
          bool fresh = !File.Exists(job.Output);
          image = new FileStream(job.Output, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1048576, FileOptions.WriteThrough);
          // Only a newly created image is made sparse and sized; a resumed image keeps its data.
          if (fresh) { Sparse.Enable(image); image.SetLength(source.Size); }
        }
        using (var marks = new RescueMarker(marker)) {
          say("Čtu disk. Průběh ukazuje mapa; po chybě čtení může jedno čtení trvat až do nastaveného limitu.");
          var rescue = new RescueRun(read, image, record, map, marks, settings, cancel, progress);
          // Present reports whether the disk can still be refreshed; any exception counts as gone.
          rescue.Present = () => { try { WindowsStorage.InvalidateList(); WindowsStorage.Fresh(source); return true; } catch (Exception) { return false; } };
          try { rescue.Execute(); }
          catch (RescueStalledException) { stalled = true; throw; }
        }
        // The image is flushed and closed before a separate stream reopens it for hashing.
        if (image != null) { image.Flush(true); image.Dispose(); image = null; }
        read.Dispose(); read = null;
        string summary = record.Summary();
        if (job.ScanOnly) {
          return "Mapa disku je hotová. " + summary + ". Mapa: " + map + (record.Unreadable > 0 ? " Disk má nečitelná místa – data co nejdříve zachraňte záchrannou kopií do stejného souboru; mapa se při ní využije." : " Nečitelná místa nebyla nalezena.");
        }
        string hash;
        using (var check = new FileStream(job.Output, FileMode.Open, FileAccess.Read, FileShare.Read)) hash = CopyEngine.Digest(check, source.Size, cancel, progress, "Výpočet SHA-256 obrazu", job.BufferMiB);
        // The image is marked complete but not verified; BadBytes records unreadable bytes.
        var created = new ImageMeta { Size = source.Size, Sector = source.Sector, Complete = true, Verified = false, Hash = hash, BadBytes = record.Unreadable, Source = source.ToString(), Format = "IMG", CreatedUtc = DateTime.UtcNow.ToString("o") };
        File.WriteAllText(meta, WindowsStorage.Json.Serialize(created));
        string badnote = "";
        if (record.Unreadable > 0) {
          // The list is written as UTF-8 with a byte order mark; a clean run deletes a stale list.
          File.WriteAllText(job.Output + ".badmap.txt", record.BadList(), new System.Text.UTF8Encoding(true));
          badnote = " POZOR: nečitelná místa jsou v obrazu nahrazena nulami; seznam: " + job.Output + ".badmap.txt.";
        } else if (File.Exists(job.Output + ".badmap.txt")) File.Delete(job.Output + ".badmap.txt");
        return "Záchranná kopie dokončena. " + summary + "." + badnote + " Obraz: " + job.Output;
      } finally {
        // Streams still open after an error are disposed here, ignoring further errors.
        foreach (Stream item in new Stream[] { image, read }) if (item != null) { try { item.Dispose(); } catch (Exception) { } }
        if (view != null) view(record);
        // Session restore errors are reported through say instead of replacing the original
        // exception.
        if (session != null) { try { session.Dispose(); } catch (Exception e) { say(stalled ? "Disk se nepodařilo vrátit do původního stavu (neodpovídá)." : e.Message); } }
      }
    }

  }

  public sealed class RescueMapView : Control {
    RescueMap map;
    public RescueMapView() { DoubleBuffered = true; ResizeRedraw = true; BackColor = Theme.Surface; }
    public RescueMap Map { get { return map; } set { map = value; Invalidate(); } }
    /// <summary>
    /// Careful and Skipped share a fixed yellow; unlisted states use the line color.
    /// </summary>
    public static Color ColorOf(RescueState state) {
      switch (state) {
        case RescueState.Done: return Theme.Good;
        case RescueState.Bad: return Theme.Warn;
        case RescueState.Hang: case RescueState.Final: return Theme.Bad;
        case RescueState.Careful: case RescueState.Skipped: return Color.FromArgb(250, 204, 21);
        default: return Theme.Line;
      }
    }
    protected override void OnPaint(PaintEventArgs e) {
      var graphics = e.Graphics; graphics.Clear(BackColor);
      int cell = Theme.S(10), gap = Theme.S(2), margin = Theme.S(10);
      // With cell, gap and margin of 10, 2 and 10, a width of 500 gives (500 - 20 + 2) / 12 = 40
      // columns; adding one gap counts the last cell, which has none.
      int columns = Math.Max(1, (Width - 2 * margin + gap) / (cell + gap));
      int rows = Math.Max(1, (Height - 2 * margin + gap) / (cell + gap));
      // The map may be null here; Cells receives the cell count that fits the control.
      RescueState[] states = RescueMap.Cells(map, columns * rows);
      for (int i = 0; i < states.Length; i++)
        using (var brush = new SolidBrush(ColorOf(states[i])))
          graphics.FillRectangle(brush, margin + (i % columns) * (cell + gap), margin + (i / columns) * (cell + gap), cell, cell);
    }
  }
}
