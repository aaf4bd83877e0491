/*
 * Tracks, for every byte range of a source disk, how far its rescue has got, and drives the reads
 * that move ranges between states. RescueMap keeps the ranges as sorted segment starts with a
 * parallel list of states, merges equal neighbours, and saves or loads itself as text via a
 * temporary file. RescueRun reads the source with a time limit, writes non-zero data to the
 * target, and records each outcome in the map. It works in the order Healthy, Deferred, then
 * Retry, which copy mode alone runs. RescueMarker records the range being read, so that after a
 * crash the next run can pass that range to ApplyCrash. When failures repeat, a probe decides
 * whether to roll the map back to a checkpoint and stop with RescueStalledException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiskClone
{
    // Mapa záchrany v paměti. Stavy jsou stejné číselné hodnoty, jaké se ukládají do textového
    // souboru.
    //
    // Mapa startuje s jedním úsekem celé délky (Untried). Set i Convert po sobě slučují stejně
    // označené sousedy.
    public sealed class RescueMap
    {
        /// <summary>
        /// The position of each character is the numeric state value: Save writes
        /// Letters[(int)state] and Load turns a letter back with IndexOf, so this order must match
        /// the state enum.
        /// </summary>
        private const string Letters = "?C/-HX+";
        public readonly long Size;
        public readonly int Sector;
        public bool ScanOnly;
        public string Identity = "";

        /// <summary>
        /// Segment i begins at starts[i] and ends at starts[i+1], or at Size for the last one, and
        /// states[i] is its state; both lists change together and stay the same length.
        /// </summary>
        private readonly List<long> starts = new List<long>();
        private readonly List<RescueState> states = new List<RescueState>();
        /// <summary>
        /// Every public member that reads or changes the two lists takes this lock, so another
        /// thread drawing the map never sees a half-applied split or merge.
        /// </summary>
        private readonly object gate = new object();

        public RescueMap(long size, int sector)
        {
            // Size must be a positive whole number of sectors; for example 1000 bytes with
            // 512-byte sectors throws.
            if (size <= 0 || sector <= 0 || size % sector != 0)
                throw new IOException("Neplatná velikost disku pro záchrannou mapu.");
            Size = size;
            Sector = sector;
            starts.Add(0);
            states.Add(RescueState.Untried);
        }

        /// <summary>
        /// Makes sure a segment boundary exists at position and returns the index of the segment
        /// starting there; a position at or past Size returns Count, meaning past the last segment.
        /// For a new boundary, BinarySearch returns the complement of the insertion index, and the
        /// new segment inherits the state of the one it cuts: with starts [0, 100] and position 40,
        /// i becomes 1, so 40 is inserted with states[0], giving [0, 40, 100].
        /// </summary>
        private int Split(long position)
        {
            if (position >= Size) return starts.Count;
            int i = starts.BinarySearch(position);
            if (i >= 0) return i;
            i = ~i;
            starts.Insert(i, position);
            states.Insert(i, states[i - 1]);
            return i;
        }

        /// <summary>
        /// Walks from the end so that RemoveAt never shifts an index still to be visited; each run
        /// of equal states collapses into its first segment.
        /// </summary>
        private void Merge()
        {
            for (int i = starts.Count - 1; i > 0; i--)
                if (states[i] == states[i - 1])
                {
                    starts.RemoveAt(i);
                    states.RemoveAt(i);
                }
        }

        private long EndOf(int index) { return index + 1 < starts.Count ? starts[index + 1] : Size; }

        // Nastaví stav oblasti bez ohledu na předchozí obsah.
        public void Set(long start, long length, RescueState state)
        {
            if (length <= 0) return;
            if (start < 0 || start + length > Size) throw new IOException("Úsek leží mimo disk.");
            lock (gate)
            {
                int first = Split(start), last = Split(start + length);
                for (int i = first; i < last; i++) states[i] = state;
                Merge();
            }
        }

        // Změní stav pouze u oblastí, které jsou ve stavu from. Vrací počet změněných bajtů.
        public long Convert(long start, long length, RescueState to, params RescueState[] from)
        {
            // Unlike Set, an overlong range is clipped to the disk end instead of throwing.
            if (start >= Size || length <= 0) return 0;
            length = Math.Min(length, Size - start);
            long done = 0;
            lock (gate)
            {
                int first = Split(start), last = Split(start + length);
                for (int i = first; i < last; i++)
                {
                    // Only segments whose state is in from change. For example, over 0..100
                    // Untried, 100..200 Done and 200..300 Untried, converting 0..300 from Untried
                    // to Careful returns 200 and leaves the Done part alone.
                    if (Array.IndexOf(from, states[i]) < 0) continue;
                    done += EndOf(i) - starts[i];
                    states[i] = to;
                }
                Merge();
            }
            return done;
        }

        /// <summary>
        /// Sums the lengths of segments whose state is in wanted; called with no states it returns
        /// 0.
        /// </summary>
        public long Total(params RescueState[] wanted)
        {
            long sum = 0;
            lock (gate)
                for (int i = 0; i < starts.Count; i++)
                    if (Array.IndexOf(wanted, states[i]) >= 0) sum += EndOf(i) - starts[i];
            return sum;
        }

        public int Count(params RescueState[] wanted)
        {
            // Counts merged segments, so adjacent Bad and Hang ranges count as two while one long
            // Bad run counts as one.
            lock (gate) return states.Count(s => Array.IndexOf(wanted, s) >= 0);
        }

        /// <summary>
        /// Returns a copy built under the lock; later changes to the map don't alter it, which is
        /// what lets Failed keep it as a checkpoint for Restore.
        /// </summary>
        public RescueSegment[] Segments()
        {
            lock (gate)
            {
                RescueSegment[] list = new RescueSegment[starts.Count];
                for (int i = 0; i < list.Length; i++)
                    list[i] = new RescueSegment { Start = starts[i], Length = EndOf(i) - starts[i], State = states[i] };
                return list;
            }
        }

        // První/poslední úsek daného stavu za pozicí from. Používá se při rozhodování, co dělat dál.
        public bool First(long from, out RescueSegment found, params RescueState[] wanted)
        {
            lock (gate)
                for (int i = 0; i < starts.Count; i++)
                {
                    long end = EndOf(i);
                    if (end <= from) continue;
                    if (Array.IndexOf(wanted, states[i]) < 0) continue;
                    long s = Math.Max(from, starts[i]);
                    found = new RescueSegment { Start = s, Length = end - s, State = states[i] };
                    return true;
                }
            found = new RescueSegment();
            return false;
        }

        /// <summary>
        /// Scans from the end and returns the highest wanted segment whole; Deferred uses this to
        /// eat skipped areas from their tail.
        /// </summary>
        public bool Last(out RescueSegment found, params RescueState[] wanted)
        {
            lock (gate)
                for (int i = starts.Count - 1; i >= 0; i--)
                {
                    if (Array.IndexOf(wanted, states[i]) < 0) continue;
                    found = new RescueSegment { Start = starts[i], Length = EndOf(i) - starts[i], State = states[i] };
                    return true;
                }
            found = new RescueSegment();
            return false;
        }

        // Vrátí mapu do uloženého stavu (checkpoint).
        public void Restore(RescueSegment[] saved)
        {
            lock (gate)
            {
                starts.Clear();
                states.Clear();
                foreach (RescueSegment s in saved)
                {
                    starts.Add(s.Start);
                    states.Add(s.State);
                }
            }
        }

        // Stav na dané pozici.
        public RescueState At(long position)
        {
            lock (gate)
            {
                // A miss yields the complement of the next start's index, so ~i - 1 is the segment
                // containing position: with starts [0, 40, 100] and position 70, ~i is 2 and the
                // answer is segment 1.
                int i = starts.BinarySearch(position);
                if (i < 0) i = ~i - 1;
                return states[Math.Max(0, i)];
            }
        }

        /// <summary>
        /// Pending counts bytes not yet attempted to a conclusion, so Covered is true once every
        /// byte is Done, Bad, Hang or Final; Report shows Size minus Pending as progress.
        /// </summary>
        public long Pending { get { return Total(RescueState.Untried, RescueState.Careful, RescueState.Skipped); } }
        public long Unreadable { get { return Total(RescueState.Bad, RescueState.Hang, RescueState.Final); } }
        public bool Covered { get { return Pending == 0; } }

        // Úsek, při jehož čtení minulý běh skončil: podle velikosti se přečte znovu opatrně,
        // odloží na konec, nebo se označí jako nečitelný. Vrací hlášení pro uživatele.
        public string ApplyCrash(long start, long length, RescueSettings settings)
        {
            if (start < 0 || length <= 0 || start >= Size) return "";
            length = Math.Min(length, Size - start);
            string where = start + " + " + length + " B";
            if (length > settings.BlockBytes)
            {
                long changed = Convert(start, length, RescueState.Careful, RescueState.Untried);
                if (changed != 0) return "Minulý běh skončil v oblasti " + where + ". Oblast se přečte znovu po malých blocích.";
                return "";
            }
            if (length > settings.PieceBytes)
            {
                Convert(start, length, RescueState.Hang, RescueState.Untried, RescueState.Careful, RescueState.Skipped, RescueState.Bad);
                return "Minulý běh skončil při čtení bloku " + where + ". Blok je označen jako vadný a zkusí se až nakonec po malých kusech.";
            }
            Convert(start, length, RescueState.Final, RescueState.Untried, RescueState.Careful, RescueState.Skipped, RescueState.Bad, RescueState.Hang);
            return "Minulý běh skončil při čtení úseku " + where + ". Úsek je označen jako nečitelný a už se nezkouší.";
        }

        // Přenese vadná a přeskočená místa z mapy průzkumu. Mění jen úseky, které jsou v této
        // mapě dosud nečtené.
        public void SeedFromScan(RescueMap scan)
        {
            if (scan == null || scan.Size != Size) return;
            foreach (RescueSegment s in scan.Segments())
            {
                if (s.State != RescueState.Bad && s.State != RescueState.Hang
                    && s.State != RescueState.Final && s.State != RescueState.Skipped) continue;
                Convert(s.Start, s.Length, RescueState.Skipped, RescueState.Untried);
            }
        }

        /// <summary>
        /// Severity order for Cells; Done, like any state not listed, ranks 0 and so never wins
        /// over a problem state.
        /// </summary>
        private static int Rank(RescueState state)
        {
            switch (state)
            {
                case RescueState.Final: return 6;
                case RescueState.Hang: return 5;
                case RescueState.Bad: return 4;
                case RescueState.Skipped: return 3;
                case RescueState.Careful: return 2;
                case RescueState.Untried: return 1;
                default: return 0;
            }
        }

        // Rozdělí mapu na pevný počet sloupců a vybere nejhorší stav v každém z nich. Vadná místa
        // ale nikdy nezmizí v zeleném – alespoň jedním sloupcem projdou vždycky.
        public static RescueState[] Cells(RescueMap map, int count)
        {
            RescueState[] cells = new RescueState[count];
            for (int i = 0; i < count; i++) cells[i] = RescueState.Done;
            if (map == null)
            {
                for (int i = 0; i < count; i++) cells[i] = RescueState.Untried;
                return cells;
            }
            double width = (double)map.Size / count;
            foreach (RescueSegment s in map.Segments())
            {
                if (s.State == RescueState.Done) continue;
                int first = (int)Math.Min(count - 1, Math.Floor(s.Start / width));
                int last = (int)Math.Min(count - 1, Math.Floor((s.Start + s.Length - 1) / width));
                for (int i = first; i <= last; i++)
                    if (Rank(s.State) > Rank(cells[i])) cells[i] = s.State;
            }
            return cells;
        }

        /// <summary>
        /// Builds a single line. The percentage has two decimals and a dot in every culture; the
        /// bad segment count appears only when unreadable bytes exist, and the pending part only
        /// when something is left.
        /// </summary>
        public string Summary()
        {
            long done = Total(RescueState.Done), bad = Unreadable, pending = Pending;
            int marks = Count(RescueState.Bad, RescueState.Hang, RescueState.Final);
            StringBuilder text = new StringBuilder();
            text.Append(ScanOnly ? "Čitelné: " : "Zachráněno: ").Append(Units(done)).Append(" z ").Append(Units(Size));
            text.Append(" (").Append((done * 100.0 / Size).ToString("0.00", CultureInfo.InvariantCulture)).Append(" %)");
            text.Append(" · nečitelné: ").Append(Units(bad)).Append(bad > 0 ? " v " + marks + " úsecích" : "");
            if (pending > 0) text.Append(" · zbývá vyzkoušet: ").Append(Units(pending));
            return text.ToString();
        }

        /// <summary>
        /// Uses 1024-based units with a dot as separator: 1536 gives "1.5 KiB", while 1023 stays
        /// "1023 B".
        /// </summary>
        public static string Units(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " GiB";
            if (bytes >= 1024L * 1024)
                return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MiB";
            if (bytes >= 1024)
                return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KiB";
            return bytes + " B";
        }

        // Seznam vadných míst pro volitelný vlastní zásah (jiná technika, jiný čas).
        public string BadList()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("# DiskClone – nečitelné úseky zdroje (offset v bajtech; délka v bajtech; stav)");
            foreach (RescueSegment s in Segments())
                if (s.State == RescueState.Bad || s.State == RescueState.Hang || s.State == RescueState.Final)
                {
                    text.Append(s.Start).Append(';').Append(s.Length).Append(';');
                    text.AppendLine(s.State == RescueState.Final ? "nečitelné" : s.State == RescueState.Hang ? "disk neodpovídal" : "chyba čtení");
                }
            return text.ToString();
        }

        /// <summary>
        /// Format: '#' comment lines, then identity, size, sector and mode as key=value lines, then
        /// one "start length letter" line per segment, which is what Load expects.
        /// </summary>
        public void Save(string path)
        {
            StringBuilder body = new StringBuilder();
            body.AppendLine("# DiskClone rescue map v1");
            body.AppendLine("# stavy: ? nečteno · C nečteno, číst opatrně · / přeskočeno · - chyba čtení · H disk neodpovídal · X nečitelné · + přečteno");
            body.AppendLine("identity=" + Identity);
            body.AppendLine("size=" + Size);
            body.AppendLine("sector=" + Sector);
            body.AppendLine("mode=" + (ScanOnly ? "scan" : "copy"));
            foreach (RescueSegment s in Segments())
                body.Append(s.Start).Append(' ').Append(s.Length).Append(' ').Append(Letters[(int)s.State]).AppendLine();

            // Napsáno do dočasného souboru a prohozeno až po flush(true): výpadek proudu uprostřed
            // zápisu pak nemůže smazat mapu – zůstane poslední platná.
            string tempPath = path + ".new";
            // WriteThrough together with Flush(true) puts the new map on the storage medium before
            // any rename touches the old one.
            using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.WriteThrough))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(body.ToString());
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                // File.Replace swaps in place while the old map exists; if it throws, the
                // copy-and-delete below still leaves a complete file at path.
                try { File.Replace(tempPath, path, null); return; }
                catch (Exception) { }
                File.Copy(tempPath, path, true);
                File.Delete(tempPath);
                return;
            }
            File.Move(tempPath, path);
        }

        // Načte mapu a ověří, že úseky na sebe navazují a pokrývají celý disk.
        public static RescueMap Load(string path)
        {
            // Nesmyslně velký soubor se nezkouší načítat celý do paměti.
            FileInfo info = new FileInfo(path);
            // Maps over 64 MiB are rejected before any line is read.
            if (info.Length > 64L * 1024 * 1024) throw new IOException("Záchranná mapa je příliš velká.");
            // Záznamy se skládají v paměti při načítání a pak se předávají do mapy v pořadí.
            string identity = "";
            long size = 0;
            int sector = 0;
            bool scanOnly = false;
            List<RescueSegment> segments = new List<RescueSegment>();
            foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line.StartsWith("identity=")) identity = line.Substring(9);
                else if (line.StartsWith("size=")) size = long.Parse(line.Substring(5), CultureInfo.InvariantCulture);
                else if (line.StartsWith("sector=")) sector = int.Parse(line.Substring(7), CultureInfo.InvariantCulture);
                else if (line.StartsWith("mode=")) scanOnly = line.Substring(5) == "scan";
                else
                {
                    string[] parts = line.Split(' ');
                    // A segment line must have exactly three space-separated fields with a
                    // one-character state found in Letters; anything else throws with the
                    // offending line.
                    int state = parts.Length == 3 && parts[2].Length == 1 ? Letters.IndexOf(parts[2][0]) : -1;
                    if (state < 0) throw new IOException("Záchranná mapa je poškozená: " + line);
                    segments.Add(new RescueSegment { Start = long.Parse(parts[0], CultureInfo.InvariantCulture), Length = long.Parse(parts[1], CultureInfo.InvariantCulture), State = (RescueState)state });
                }
            }
            // The constructor rejects a missing size= or sector=, since both then stay 0.
            RescueMap map = new RescueMap(size, sector) { Identity = identity, ScanOnly = scanOnly };
            long position = 0;
            foreach (RescueSegment s in segments)
            {
                // Segments must run from 0 without gaps or overlaps and with positive lengths: "0
                // 512 +" then "512 512 -" with size=1024 passes, while a second start of 600
                // throws. Set merges equal neighbours as it goes.
                if (s.Start != position || s.Length <= 0) throw new IOException("Záchranná mapa na sebe nenavazuje.");
                map.Set(s.Start, s.Length, s.State);
                position = s.Start + s.Length;
            }
            if (position != size) throw new IOException("Záchranná mapa nepokrývá celý disk.");
            return map;
        }
    }

    // Značka právě čteného úseku uložená v souboru. Po pádu programu podle ní další běh pozná,
    // kde minulý běh skončil.
    public sealed class RescueMarker : IDisposable
    {
        /// <summary>
        /// Every record is exactly 64 bytes, padded text plus a newline, written at offset 0, so
        /// each write fully overwrites the previous one without truncating the file; "A" with two
        /// longs stays under 63 characters.
        /// </summary>
        private const int Width = 64;
        private readonly FileStream file;

        public RescueMarker(string path)
        {
            // Otevřeno bez sdílení zápisu, ať se nedá omylem pokazit dvěma běhy najednou.
            file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, Width, FileOptions.WriteThrough);
        }

        private void Put(string text)
        {
            // Each Put is a synchronous write-through with Flush(true), which is why
            // RescueRun.Mark avoids repeating identical records.
            byte[] line = Encoding.ASCII.GetBytes(text.PadRight(Width - 1) + "\n");
            file.Position = 0;
            file.Write(line, 0, Width);
            file.Flush(true);
        }

        public void Set(long start, long length) { Put("A " + start + " " + length); }
        /// <summary>
        /// Any record that does not start with "A" counts as inactive in Active, so "I 0 0" marks a
        /// clean stop.
        /// </summary>
        public void Clear() { Put("I 0 0"); }
        public void Dispose() { file.Dispose(); }

        /// <summary>
        /// Returns true only for a record "A start length" with a positive length; a missing file,
        /// another prefix or a parse error returns false without throwing. Trim removes the padding
        /// and the newline.
        /// </summary>
        public static bool Active(string path, out long start, out long length)
        {
            start = 0;
            length = 0;
            try
            {
                if (!File.Exists(path)) return false;
                string[] parts = File.ReadAllText(path, Encoding.ASCII).Trim().Split(' ');
                if (parts.Length != 3 || parts[0] != "A") return false;
                start = long.Parse(parts[1], CultureInfo.InvariantCulture);
                length = long.Parse(parts[2], CultureInfo.InvariantCulture);
                return length > 0;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Sizes are in bytes and times in milliseconds. RescueRun requires BlockBytes and PieceBytes
    /// to be multiples of the sector.
    /// </summary>
    public sealed class RescueSettings
    {
        public int BlockBytes = 1024 * 1024;            // zkouší se po celých blocích
        /// <summary>
        /// Width of the marker window Healthy writes outside careful areas.
        /// </summary>
        public long RegionBytes = 64L << 20;
        public int PieceBytes = 64 * 1024;
        /// <summary>
        /// Healthy doubles the skip after each failed block, 4, 8, 16 MiB and so on up to MaxSkip,
        /// and resets it after a successful read.
        /// </summary>
        public long FirstSkip = 4L * 1024 * 1024;
        public long MaxSkip = 256L * 1024 * 1024;
        /// <summary>
        /// A TimeoutMs of 0 or less makes Read run on the calling thread with no time limit;
        /// otherwise GraceMs is the extra wait after cancelling a stuck read.
        /// </summary>
        public int TimeoutMs = 30000;
        public int GraceMs = 15000;
        public int MapSaveMs = 3000;          // mapa se ukládá jen v této mezeře – každé uložení přepisuje celý soubor
        public int SectorGiveUp = 8;
        /// <summary>
        /// Failed probes at failure 3, then every 16 more: 3, 19, 35.
        /// </summary>
        public int ProbeAfter = 3;
        public int ProbeEvery = 16;
    }

    // Disk přestal odpovídat nebo byl odpojen. Před touto výjimkou se mapa uloží a doběh se
    // ukončí – chyby čtení po odpojení se do mapy neuloží.
    public sealed class RescueStalledException : IOException
    {
        public RescueStalledException(string message) : base(message) { }
    }

    // Doběh záchrany nad zdrojovým a cílovým proudem; mapa se sdílí s uživatelským rozhraním,
    // které ji zároveň kreslí.
    public sealed class RescueRun
    {
        private readonly Stream source;
        private readonly Stream target;
        private readonly RescueMap map;
        private readonly string mapPath;
        private readonly RescueMarker marker;
        private readonly RescueSettings settings;
        private readonly CancellationToken cancel;
        private readonly Action<long, long, string> progress;
        private readonly byte[] buffer;
        /// <summary>
        /// markedStart and markedLength hold the record last written to the marker.
        /// </summary>
        private long markedLength;

        // Volitelná kontrola, zda je zdrojový disk stále připojen.
        public Func<bool> Present;

        /// <summary>
        /// goodStart and goodCount give the last successful read, capped at PieceBytes, which
        /// Failed re-reads as a probe; goodStart is -1 until one succeeds.
        /// </summary>
        private int goodCount;
        /// <summary>
        /// Consecutive failed reads since the last success.
        /// </summary>
        private int failures;
        /// <summary>
        /// Error code of the last failed read as reported by RawDiskStream, or 0; Failed checks it
        /// against Disconnected.
        /// </summary>
        private int lastCode;
        /// <summary>
        /// Map snapshot taken at the first failure of a streak and dropped on success, so a
        /// rollback undoes every mark of the streak.
        /// </summary>
        private RescueSegment[] checkpoint;
        private DateTime lastSave = DateTime.UtcNow;
        private long markedStart = -1;
        private long goodStart = -1;

        public RescueRun(Stream source, Stream target, RescueMap map, string mapPath, RescueMarker marker,
            RescueSettings settings, CancellationToken cancel, Action<long, long, string> progress)
        {
            this.source = source;
            this.target = target;
            this.map = map;
            this.mapPath = mapPath;
            this.marker = marker;
            this.settings = settings;
            this.cancel = cancel;
            this.progress = progress;
            if (settings.BlockBytes % map.Sector != 0 || settings.PieceBytes % map.Sector != 0)
                throw new IOException("Velikost bloku musí být násobkem sektoru.");
            // One buffer serves every read and Store writes from it, so Store must follow its Read
            // before the next Read.
            buffer = new byte[settings.BlockBytes];
        }

        /// <summary>
        /// The finally block saves the map and clears the marker even after cancellation or a
        /// stall; errors there are swallowed so the original exception propagates. Only a crashed
        /// process leaves an "A" record for ApplyCrash.
        /// </summary>
        public void Execute()
        {
            try
            {
                Healthy();
                Deferred();
                if (!map.ScanOnly) Retry();
            }
            finally
            {
                try { Persist(true); } catch (Exception) { }
                try { marker.Clear(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The target is flushed to its storage before the map is written, so a saved map never
        /// calls bytes Done that are not yet on the target. Unforced saves happen at most once per
        /// MapSaveMs.
        /// </summary>
        private void Persist(bool force)
        {
            if (!force && (DateTime.UtcNow - lastSave).TotalMilliseconds < settings.MapSaveMs) return;
            if (target != null)
            {
                FileStream output = target as FileStream;
                if (output != null) output.Flush(true);
                else target.Flush();
            }
            map.Save(mapPath);
            lastSave = DateTime.UtcNow;
        }

        /// <summary>
        /// In Healthy's Untried path many blocks share one region, so this skips the repeated
        /// write-through.
        /// </summary>
        private void Mark(long start, long length)
        {
            if (start == markedStart && length == markedLength) return;
            marker.Set(start, length);
            markedStart = start;
            markedLength = length;
        }

        private void Report(string stage)
        {
            // Pending excludes Bad, Hang and Final, so those count as finished in this figure.
            if (progress != null) progress(map.Size - map.Pending, map.Size, stage);
        }

        // Poslední zdravé místo si pamatuje pro sondu po opakovaných chybách.
        private void Succeeded(long start, int count)
        {
            goodStart = start;
            goodCount = Math.Min(count, settings.PieceBytes);
            failures = 0;
            checkpoint = null;
        }

        // Při první chybě v řadě si uloží checkpoint mapy. Ukáže-li se, že disk zmizel, vrátí mapu
        // do checkpointu, uloží ji a běh ukončí.
        private void Failed()
        {
            // Callers invoke Failed before marking the failing range Bad, so the checkpoint of a
            // first failure excludes that mark, and a rollback removes it.
            if (failures == 0) checkpoint = map.Segments();
            failures++;
            bool disconnected = Array.IndexOf(Disconnected, lastCode) >= 0;
            // An error code from Disconnected decides at once; otherwise with defaults the probe
            // runs only at failures 3, 19, 35 and so on. The probe Read reuses buffer and
            // lastCode.
            if (!disconnected && failures >= settings.ProbeAfter && (failures - settings.ProbeAfter) % settings.ProbeEvery == 0)
            {
                // Sonda na posledním zdravém místě, jinak dotaz na přítomnost disku.
                if (goodStart >= 0)
                {
                    // A probe that stalls counts as a disconnect, so the checkpoint below also
                    // undoes its Hang mark over already rescued bytes.
                    try { disconnected = !Read(goodStart, goodCount); }
                    catch (RescueStalledException) { disconnected = true; }
                }
                else if (Present != null) disconnected = !Present();
            }
            // On disconnect the map returns to its state before the streak, is saved and the run
            // ends; the caller's Set after Failed never runs because of the throw.
            if (!disconnected) return;
            map.Restore(checkpoint);
            try { Persist(true); } catch (Exception) { }
            throw new RescueStalledException("Disk byl odpojen nebo přestal být dostupný. Chyby čtení po odpojení se do mapy nezapsaly a stav je uložen. Disk znovu připojte a spusťte stejnou úlohu se stejným souborem – bude pokračovat tam, kde skončila.");
        }

        // Čtení běží v pomocné úloze s časovou mezí. Když disk neodpoví včas, zruší se rozpracovaný
        // požadavek; když neodpoví ani potom, úsek se označí jako neodpovídající, mapa se uloží
        // a běh skončí.
        private bool Read(long offset, int count)
        {
            lastCode = 0;
            RawDiskStream raw = source as RawDiskStream;
            Func<bool> run = delegate()
            {
                try
                {
                    source.Position = offset;
                    int done = 0;
                    while (done < count)
                    {
                        int n = source.Read(buffer, done, count - done);
                        if (n <= 0) return false;
                        done += n;
                    }
                    return true;
                }
                catch (IOException)
                {
                    // Kód chyby slouží k rozpoznání odpojeného disku.
                    if (raw != null) lastCode = raw.LastError;
                    return false;
                }
                catch (ObjectDisposedException) { lastCode = 6; return false; }
                catch (UnauthorizedAccessException) { return false; }
            };
            if (settings.TimeoutMs <= 0) return run();
            Task<bool> task = Task.Run(run);
            // Past TimeoutMs, pending I/O on a RawDiskStream is cancelled. A read that then
            // finishes within GraceMs counts as failed whatever it returned, so its data is never
            // stored.
            if (task.Wait(settings.TimeoutMs)) return task.Result;
            if (raw != null) raw.CancelPending();
            if (task.Wait(settings.GraceMs)) return false;
            // Still no answer: the range is marked Hang and saved before the throw, so a restart
            // resumes past it; Failed may roll this back if it was a probe.
            map.Set(offset, count, RescueState.Hang);
            try { Persist(true); } catch (Exception) { }
            throw new RescueStalledException("Disk přestal odpovídat při čtení úseku " + offset + " + " + count + " B. Stav je uložen. Disk fyzicky odpojte, znovu připojte a spusťte stejnou úlohu se stejným souborem – bude pokračovat za tímto místem.");
        }

        // Bloky ze samých nul se do cíle nezapisují.
        private void Store(long offset, int count)
        {
            if (target == null) return;
            bool zero = true;
            for (int i = 0; i < count; i++)
                if (buffer[i] != 0)
                {
                    zero = false;
                    break;
                }
            if (zero) return;
            target.Position = offset;
            target.Write(buffer, 0, count);
        }

        // Zdravé oblasti: jedno čtení po bloku. Po chybě se přeskočí rostoucí úsek za ní; ten se
        // dočítá až v Deferred.
        private void Healthy()
        {
            long skip = settings.FirstSkip;
            RescueSegment s;
            long pos = 0;
            while (map.First(pos, out s, RescueState.Untried, RescueState.Careful))
            {
                cancel.ThrowIfCancellationRequested();
                // A read ends at the next BlockBytes boundary, so after one partial read every
                // read is block-aligned: with 1 MiB blocks, a segment at 1.5 MiB first reads 0.5
                // MiB.
                int count = (int)Math.Min(s.Length, settings.BlockBytes - (s.Start % settings.BlockBytes));
                if (s.State == RescueState.Careful) Mark(s.Start, count);
                else
                {
                    // Mimo opatrné úseky značka pokrývá celou oblast, aby se nepřepisovala
                    // u každého bloku.
                    long region = s.Start / settings.RegionBytes * settings.RegionBytes;
                    Mark(region, Math.Min(settings.RegionBytes, map.Size - region));
                }
                if (Read(s.Start, count))
                {
                    Store(s.Start, count);
                    map.Set(s.Start, count, RescueState.Done);
                    Succeeded(s.Start, count);
                    skip = settings.FirstSkip;
                    Persist(false);
                }
                else
                {
                    Failed();
                    map.Set(s.Start, count, RescueState.Bad);
                    // Only Untried and Careful bytes become Skipped, so Done bytes past the bad
                    // block stay. Because First from pos looks for Untried and Careful only, the
                    // next read lands after the skipped area.
                    map.Convert(s.Start + count, skip, RescueState.Skipped, RescueState.Untried, RescueState.Careful);
                    skip = Math.Min(settings.MaxSkip, skip * 2);
                    // After a failure the save is forced, whatever MapSaveMs says.
                    Persist(true);
                }
                pos = s.Start + count;
                Report("Záchrana 1/3: čtení zdravých oblastí");
            }
        }

        // Přeskočené úseky se zkouší od konce, po blocích zarovnaných na velikost bloku.
        private void Deferred()
        {
            RescueSegment s;
            while (map.Last(out s, RescueState.Skipped))
            {
                cancel.ThrowIfCancellationRequested();
                // Reads the tail of the last skipped segment back to a block boundary: with 1 MiB
                // blocks and a segment 3.2..6.5 MiB, it reads 6..6.5 MiB, then 5..6 MiB and so on.
                // Each step turns the tail Done or Bad, so the loop always shrinks the skipped
                // area.
                long end = s.Start + s.Length;
                long from = Math.Max(s.Start, (end - 1) / settings.BlockBytes * settings.BlockBytes);
                int count = (int)(end - from);
                Mark(from, count);
                if (Read(from, count))
                {
                    Store(from, count);
                    map.Set(from, count, RescueState.Done);
                    Succeeded(from, count);
                    Persist(false);
                }
                else
                {
                    Failed();
                    map.Set(from, count, RescueState.Bad);
                    Persist(true);
                }
                Report("Záchrana 2/3: přeskočené úseky u vadných míst");
            }
        }

        // Vadná a neodpovídající místa po malých kusech; co nejde přečíst, se u vadných míst
        // zkusí ještě po sektorech.
        private void Retry()
        {
            // total is fixed before the passes, and done counts attempted bytes, so the progress
            // figure is clamped to total.
            long total = map.Total(RescueState.Bad, RescueState.Hang), done = 0;
            // Bad ranges are retried before Hang ranges; each pass walks forward from 0.
            foreach (RescueState wanted in new[] { RescueState.Bad, RescueState.Hang })
            {
                RescueSegment s;
                long pos = 0;
                while (map.First(pos, out s, wanted))
                {
                    cancel.ThrowIfCancellationRequested();
                    // Pieces end at PieceBytes boundaries, as Healthy's reads end at block
                    // boundaries.
                    int count = (int)Math.Min(s.Length, settings.PieceBytes - (s.Start % settings.PieceBytes));
                    Mark(s.Start, count);
                    if (Read(s.Start, count))
                    {
                        Store(s.Start, count);
                        map.Set(s.Start, count, RescueState.Done);
                        Succeeded(s.Start, count);
                    }
                    else
                    {
                        Failed();
                        // Hang pieces and single-sector pieces become Final at once; only larger
                        // Bad pieces are tried sector by sector.
                        if (wanted == RescueState.Hang || count <= map.Sector) map.Set(s.Start, count, RescueState.Final);
                        else Sectors(s.Start, count);
                    }
                    pos = s.Start + count;
                    done += count;
                    Persist(false);
                    if (progress != null) progress(Math.Min(done, total), Math.Max(1, total), "Záchrana 3/3: vadná místa po malých kusech");
                }
            }
        }

        // Kódy chyb, které znamenají odpojený nebo nedostupný disk.
        private static readonly int[] Disconnected = { 6, 20, 21, 22, 55, 433, 1006, 1110, 1112, 1167, 1617 };

        // Zbytek kusu po sektorech. Po několika po sobě jdoucích neúspěších se zbytek označí
        // jako nečitelný.
        private void Sectors(long start, int count)
        {
            int run = 0;
            for (int at = 0; at < count; at += map.Sector)
            {
                cancel.ThrowIfCancellationRequested();
                if (run >= settings.SectorGiveUp)
                {
                    map.Set(start + at, count - at, RescueState.Final);
                    return;
                }
                if (Read(start + at, map.Sector))
                {
                    Store(start + at, map.Sector);
                    map.Set(start + at, map.Sector, RescueState.Done);
                    Succeeded(start + at, map.Sector);
                    run = 0;
                }
                else
                {
                    map.Set(start + at, map.Sector, RescueState.Final);
                    run++;
                }
            }
        }
    }

    /// <summary>
    /// Plain holder of job options with no behaviour of its own.
    /// </summary>
    public sealed class RescueJob
    {
        public DiskInfo Source;
        public string Output;
        public bool ScanOnly;
        public RescueSettings Settings;
        public int TimeoutSeconds = 30;
        public int BufferMiB = 4;
    }
}
