/*
 * Copies a fixed number of bytes from a source stream to a target while hashing them with SHA-256,
 * and can re-read the target to confirm the same digest. Copy reads each block through ExactRead,
 * or through RescueRead in rescue mode, then passes it to WriteBlock, the hash and the progress
 * callback in that order. Commit flushes the target before the verify pass. VerifyFile and Digest
 * hash an existing file or stream with the same block loop, and BufferBytes limits every buffer to
 * a few fixed sizes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DiskClone
{
    /// <summary>
    /// Bytes is the count copied and SkippedBytes the zero bytes left unwritten. BadBytes is read
    /// from the options after the run, and Hash is the uppercase hex SHA-256 of the data as read.
    /// </summary>
    public sealed class CopyResult
    {
        public long Bytes;
        public long BadBytes;
        public long SkippedBytes;
        public string Hash;
    }

    public static class CopyEngine
    {
        /// <summary>
        /// Zero detection in WriteBlock works in pieces of this size. Every allowed buffer is a
        /// whole multiple of it, so only the last block of a copy can end in a shorter piece.
        /// </summary>
        private const int ZeroStep = 1024 * 1024;

        public static int BufferBytes(int mb)
        {
            // Only these MiB sizes are accepted; for example 4 gives 4194304 bytes. All of them
            // are multiples of 4096, so every full block is sector aligned.
            switch (mb)
            {
                case 1:
                case 4:
                case 16:
                case 32:
                case 64:
                    return checked(mb * 1024 * 1024);
            }
            throw new IOException("Vyberte buffer 1, 4, 16, 32 nebo 64 MiB.");
        }

        /// <summary>
        /// Loops on Read until exactly count bytes are in place, because a stream may return fewer
        /// bytes than asked. A zero-byte read means the source ended early. A read error is
        /// rethrown naming the position where that read began, or -1 when the stream cannot seek.
        /// </summary>
        public static void ExactRead(Stream s, byte[] b, int count)
        {
            int off = 0; while (off < count)
            {
                int n;
                long pos = s.CanSeek ? s.Position : -1;
                try { n = s.Read(b, off, count - off); }
                catch (IOException x)
                {
                    throw new IOException("Čtení selhalo na bajtu " + pos + " (0x" + pos.ToString("X") +
                        "), požadováno " + (count - off) + " B: " + x.Message, x);
                }
                if (n == 0) throw new EndOfStreamException("Zdroj skončil před očekávanou délkou.");
                off += n;
            }
        }

        public static CopyResult Copy(Stream source, Stream target, long length, int sector,
            bool verify, CancellationToken cancel, Action<long, long, string> progress,
            int bufferMiB = 4, CopyOptions options = null)
        {
            // Length must be a positive whole number of 512- or 4096-byte sectors. Because the
            // buffer sizes are also sector multiples, every block is a whole number of sectors,
            // and RescueRead's per-sector loop depends on that.
            if (length <= 0 || (sector != 512 && sector != 4096) || length % sector != 0)
                throw new IOException("Neplatná délka nebo velikost sektoru.");
            if (options == null) options = new CopyOptions();
            byte[] buf = new byte[BufferBytes(bufferMiB)];
            long copied = 0;
            long skipped = 0;
            string hash;
            using (var sha = SHA256.Create())
            {
                while (copied < length)
                {
                    cancel.ThrowIfCancellationRequested();
                    // The last block is the remainder: 10 MiB copied with a 4 MiB buffer gives
                    // blocks of 4, 4 and 2 MiB.
                    int n = (int)Math.Min(buf.Length, length - copied);
                    if (options.Rescue) RescueRead(source, buf, n, copied, sector, options, cancel);
                    else ExactRead(source, buf, n);
                    try { skipped += WriteBlock(target, buf, n, copied, options.SkipZeros); }
                    catch (IOException x)
                    {
                        throw new IOException("Zápis cíle selhal na bajtu " + copied + " (sektor " + (copied / sector) + "), blok "
                            + n + " B: " + x.Message, x);
                    }
                    // The hash is taken from the buffer as written, so it includes zeros that
                    // RescueRead put in place of unreadable sectors.
                    sha.TransformBlock(buf, 0, n, null, 0);
                    copied += n;
                    if (progress != null) progress(copied, length, "Kopírování");
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                hash = BitConverter.ToString(sha.Hash).Replace("-", "");
            }
            // A sparse-skipped zero tail may not appear in Length until the
            // stream is extended to the full geometry.
            if (options.FileTarget && target.Length < length) target.SetLength(length);
            Commit(target);
            if (verify)
            {
                // Verification rewinds the target, reuses the copy buffer and reads exactly length
                // bytes. A target that is too short fails with EndOfStreamException rather than a
                // digest mismatch.
                target.Position = 0;
                string check = DigestWithBuffer(target, length, cancel, progress,
                    "Ověřování SHA-256", buf);
                if (!string.Equals(hash, check, StringComparison.Ordinal))
                    throw new IOException("Ověření selhalo: zapsaná kopie má jiný SHA-256.");
            }
            return new CopyResult { Bytes = copied, Hash = hash,
                BadBytes = options.BadBytes, SkippedBytes = skipped };
        }

        /// <summary>
        /// For a FileStream, Flush(true) also asks the operating system to write its cached data to
        /// the device.
        /// </summary>
        public static void Commit(Stream target)
        {
            target.Flush();
            FileStream file = target as FileStream;
            if (file != null) file.Flush(true);
        }

        static bool IsZero(byte[] b, int start, int count)
        {
            for (int i = start; i < start + count; i++) if (b[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// With skipZeros, the block is scanned in ZeroStep pieces. Each run of non-zero pieces is
        /// written with one Write, all-zero pieces are passed over by seeking, and the count left
        /// unwritten is returned. For example, a 4 MiB block made of data, zero, zero, data pieces
        /// writes 1 MiB, seeks to position + 3 MiB, writes the last 1 MiB and returns 2097152.
        /// </summary>
        static long WriteBlock(Stream target, byte[] buffer, int count, long position, bool skipZeros)
        {
            if (!skipZeros)
            {
                target.Write(buffer, 0, count);
                return 0;
            }
            long skipped = 0;
            int writeStart = -1;
            for (int off = 0; off < count; off += ZeroStep)
            {
                int n = Math.Min(ZeroStep, count - off);
                if (IsZero(buffer, off, n))
                {
                    if (writeStart >= 0)
                    {
                        target.Write(buffer, writeStart, off - writeStart);
                        writeStart = -1;
                    }
                    skipped += n;
                }
                else if (writeStart < 0)
                {
                    // The target seeks only when skipped pieces have left its position behind this
                    // piece.
                    if (target.Position != position + off) target.Position = position + off;
                    writeStart = off;
                }
            }
            if (writeStart >= 0) target.Write(buffer, writeStart, count - writeStart);
            else target.Position = position + count;
            return skipped;
        }

        /// <summary>
        /// Narrows down a failing read in three steps: the whole block, then 64 KiB runs, then
        /// single sectors. A sector that still fails is zeroed and its disk offset is passed to
        /// options.Record. EndOfStreamException is always rethrown so that a short source is not
        /// counted as bad sectors.
        /// </summary>
        static void RescueRead(Stream source, byte[] buffer, int count, long position,
            int sector, CopyOptions options, CancellationToken cancel)
        {
            try
            {
                source.Position = position;
                ExactRead(source, buffer, count);
                return;
            }
            catch (EndOfStreamException) { throw; }
            catch (IOException) { }
            const int rescueRun = 64 * 1024;
            for (int off = 0; off < count; off += rescueRun)
            {
                cancel.ThrowIfCancellationRequested();
                int n = Math.Min(rescueRun, count - off);
                try
                {
                    source.Position = position + off;
                    ReadInto(source, buffer, off, n);
                    continue;
                }
                catch (EndOfStreamException) { throw; }
                catch (IOException) { }
                // Stepping by sector covers the run exactly because n is a whole number of
                // sectors.
                for (int s = off; s < off + n; s += sector)
                    try
                    {
                        source.Position = position + s;
                        ReadInto(source, buffer, s, sector);
                    }
                    catch (EndOfStreamException) { throw; }
                    catch (IOException)
                    {
                        Array.Clear(buffer, s, sector);
                        options.Record(position + s, sector);
                    }
            }
            source.Position = position + count;
        }

        /// <summary>
        /// Unlike ExactRead, this fills the buffer at an offset and lets a raw IOException through
        /// to RescueRead.
        /// </summary>
        static void ReadInto(Stream s, byte[] b, int offset, int count)
        {
            int off = 0;
            while (off < count)
            {
                int n = s.Read(b, offset + off, count - off);
                if (n == 0) throw new EndOfStreamException("Zdroj skončil před očekávanou délkou.");
                off += n;
            }
        }

        /// <summary>
        /// The first attempt uses extra open options with FileStream buffering disabled. If opening
        /// or reading that way throws IOException, ArgumentException or NotSupportedException, the
        /// whole file is hashed again with an ordinary stream. Returns true only when the first
        /// attempt succeeded, and cancellation is always passed on.
        /// </summary>
        public static bool VerifyFile(string path, long length, string expected,
            CancellationToken cancel, Action<long, long, string> progress, int bufferMiB = 4)
        {
            // Prefer unbuffered I/O.
            string check = null;
            bool unbuffered = false;
            const FileOptions direct = (FileOptions)0x20000000 | FileOptions.SequentialScan;
            try
            {
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 1, direct))
                {
                    check = Digest(f, length, cancel, progress, "Ověřování SHA-256 (čtení z disku)", bufferMiB);
                    unbuffered = true;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (IOException) { check = null; }
            catch (ArgumentException) { check = null; }
            catch (NotSupportedException) { check = null; }
            if (check == null)
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 1, FileOptions.SequentialScan))
                    check = Digest(f, length, cancel, progress, "Ověřování SHA-256", bufferMiB);
            if (!string.Equals(expected, check, StringComparison.Ordinal))
                throw new IOException("Ověření selhalo: zapsaná kopie má jiný SHA-256.");
            return unbuffered;
        }

        public static string Digest(Stream source, long length, CancellationToken cancel,
            Action<long, long, string> progress, string stage, int bufferMiB = 4)
        {
            return DigestWithBuffer(source, length, cancel, progress, stage,
                new byte[BufferBytes(bufferMiB)]);
        }

        /// <summary>
        /// Reads from the current position without seeking and returns the digest as uppercase hex
        /// with no separators.
        /// </summary>
        static string DigestWithBuffer(Stream source, long length, CancellationToken cancel,
            Action<long, long, string> progress, string stage, byte[] b)
        {
            long pos = 0;
            using (var sha = SHA256.Create())
            {
                while (pos < length)
                {
                    cancel.ThrowIfCancellationRequested();
                    int n = (int)Math.Min(b.Length, length - pos);
                    ExactRead(source, b, n);
                    sha.TransformBlock(b, 0, n, null, 0);
                    pos += n;
                    if (progress != null) progress(pos, length, stage);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
    }

}
