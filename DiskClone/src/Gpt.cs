/*
 * Checks and rewrites the GUID Partition Table of a whole-disk image held in a stream, using the
 * UEFI header and entry layout. Validate checks the MBR, the primary header and entry array, and
 * the backup copy in the last sector against the image length. It rejects LDM disks. FitCapacity
 * first validates against the source length, then moves the backup structures to the end of a
 * larger target, updates the primary header and the protective MBR, and validates again against
 * the target length.
 */
using System;
using System.IO;
using System.Text;

namespace DiskClone
{
    public static class Gpt
    {
        #region GPT
        /// <summary>
        /// This is the reflected CRC-32 with polynomial 0xEDB88320 and an all-ones initial value
        /// and final XOR, the CRC that GPT uses. The input "123456789" gives 0xCBF43926.
        /// </summary>
        public static uint Crc(byte[] b, int start, int length)
        {
            uint crc = 0xffffffff;
            for (int i = start; i < start + length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc ^ 0xffffffff;
        }
        static ulong U64(byte[] b, int p) { return BitConverter.ToUInt64(b, p); }
        static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
        static void W64(byte[] b, int p, ulong v) { Array.Copy(BitConverter.GetBytes(v), 0, b, p, 8); }
        static void W32(byte[] b, int p, uint v) { Array.Copy(BitConverter.GetBytes(v), 0, b, p, 4); }
        static bool Signature(byte[] b) { return Encoding.ASCII.GetString(b, 0, 8) == "EFI PART"; }
        /// <summary>
        /// The CRC covers HeaderSize bytes with its own field zeroed. It is computed on a copy so
        /// that h is not changed.
        /// </summary>
        static void CheckHeader(byte[] h)
        {
            uint size = U32(h, 12);
            if (size < 92 || size > h.Length) throw new IOException("Neplatná délka GPT hlavičky.");
            uint stored = U32(h, 16);
            byte[] copy = (byte[])h.Clone();
            W32(copy, 16, 0);
            if (Crc(copy, 0, (int)size) != stored)
                throw new IOException("GPT hlavička má chybný CRC.");
        }

        /// <summary>
        /// Reads sector 0 as the MBR and sector 1 as the GPT header. An image without a GPT
        /// signature passes, unless a protective 0xEE entry in its MBR points to a GPT that is
        /// missing.
        /// </summary>
        public static void Validate(Stream disk, long sourceLength, int sector)
        {
            if (sourceLength < sector * 3L) throw new IOException("Obraz je příliš malý pro celý disk.");
            disk.Position = 0;
            byte[] mbr = new byte[sector]; CopyEngine.ExactRead(disk, mbr, sector);
            disk.Position = sector;
            byte[] h = new byte[sector]; CopyEngine.ExactRead(disk, h, sector);
            bool protective = false;
            for (int i = 0; i < 4; i++)
            {
                byte type = mbr[446 + i * 16 + 4];
                if (type == 0xee) protective = true;
                if (mbr[510] == 0x55 && mbr[511] == 0xaa && type == 0x42)
                    throw new IOException("Dynamické LDM disky nejsou podporovány.");
            }
            if (!Signature(h))
            {
                if (protective) throw new IOException("Ochranný MBR odkazuje na chybějící GPT. Obraz může mít jinou velikost sektoru.");
                return;
            }
            CheckHeader(h);
            // The header must sit at LBA 1 and name the last sector as its backup. A 1 GiB image
            // with 512-byte sectors has 2097152 sectors, so the backup LBA must be 2097151.
            if (U64(h, 24) != 1 || U64(h, 32) != (ulong)(sourceLength / sector - 1))
                throw new IOException("GPT neodpovídá délce celého zdrojového disku.");
            uint entries = U32(h, 80), esize = U32(h, 84);
            long tableBytes = checked((long)entries * esize);
            // The entry size must be a multiple of 128 and the array at most 64 MiB, which keeps
            // the int casts below in range.
            if (entries == 0 || esize < 128 || esize % 128 != 0 || tableBytes > 64L << 20)
                throw new IOException("Nepodporovaná velikost GPT tabulky.");
            ulong first = U64(h, 40), last = U64(h, 48), tableLba = U64(h, 72);
            // The array size is rounded up to whole sectors: 128 entries of 128 bytes are 16384
            // bytes, or 32 sectors of 512 bytes.
            ulong tableSectors = (ulong)((tableBytes + sector - 1) / sector);
            // The usable range must start after the primary array and end before the backup array
            // and header. With 2097152 sectors and 32 table sectors, last can be at most 2097118.
            if (tableLba < 2 || first < tableLba + tableSectors || last < first ||
                last + tableSectors + 1 >= (ulong)(sourceLength / sector))
                throw new IOException("Neplatné rozsahy GPT.");
            byte[] table = new byte[checked((int)(tableSectors * (ulong)sector))];
            disk.Position = checked((long)tableLba * sector); CopyEngine.ExactRead(disk, table, table.Length);
            if (Crc(table, 0, (int)tableBytes) != U32(h, 88)) throw new IOException("GPT tabulka má chybný CRC.");
            for (uint i = 0; i < entries; i++)
            {
                int p = checked((int)(i * esize)); bool active = false;
                // An entry counts as used when its type GUID is not all zero.
                for (int k = 0; k < 16; k++) active |= table[p + k] != 0;
                if (active)
                {
                    byte[] typeBytes = new byte[16]; Array.Copy(table, p, typeBytes, 0, 16);
                    Guid type = new Guid(typeBytes);
                    if (type == new Guid("5808c8aa-7e8f-42e0-85d2-e1e90434cfb3") ||
                        type == new Guid("af9b60a0-1431-4f62-bc68-3311714a69ad"))
                        throw new IOException("Dynamické LDM disky nejsou podporovány.");
                }
                if (active && (U64(table, p + 32) < first || U64(table, p + 40) > last || U64(table, p + 40) < U64(table, p + 32)))
                    throw new IOException("Oddíl je mimo použitelný rozsah GPT.");
            }
            disk.Position = sourceLength - sector; byte[] backup = new byte[sector]; CopyEngine.ExactRead(disk, backup, sector);
            if (!Signature(backup)) throw new IOException("Chybí záložní GPT.");
            CheckHeader(backup);
            // The backup header must mirror the primary with its own LBA and the alternate LBA
            // swapped, and its array must end just before it.
            if (U64(backup, 24) != U64(h, 32) || U64(backup, 32) != 1 || U32(backup, 80) != entries ||
                U32(backup, 84) != esize || U32(backup, 88) != U32(h, 88) || U64(backup, 72) + tableSectors != U64(h, 32))
                throw new IOException("Záložní GPT neodpovídá primární.");
            byte[] backupTable = new byte[table.Length];
            disk.Position = checked((long)U64(backup, 72) * sector); CopyEngine.ExactRead(disk, backupTable, backupTable.Length);
            if (Crc(backupTable, 0, (int)tableBytes) != U32(h, 88)) throw new IOException("Záložní GPT tabulka má chybný CRC.");
        }

        public static bool Relocate(Stream disk, long sourceLength, long targetLength, int sector)
        {
            if (targetLength < sourceLength) throw new IOException("Cíl je menší než zdroj.");
            return FitCapacity(disk, sourceLength, targetLength, sector);
        }

        // Places the backup GPT at the end of the target. It refuses only
        // when a partition would occupy space that the new backup table needs.
        public static bool FitCapacity(Stream disk, long sourceLength, long targetLength, int sector)
        {
            if (targetLength < sector * 3L || targetLength % sector != 0)
                throw new IOException("Neplatná velikost cíle.");
            Validate(disk, sourceLength, sector);
            // A target of the same size, or an image with no GPT, is left unchanged and returns
            // false.
            if (targetLength == sourceLength) return false;
            byte[] h = new byte[sector]; disk.Position = sector; CopyEngine.ExactRead(disk, h, sector);
            if (!Signature(h)) return false;
            int tableBytes = checked((int)((long)U32(h, 80) * U32(h, 84)));
            int tableCount = checked((int)((tableBytes + sector - 1L) / sector * sector));
            byte[] table = new byte[tableCount];
            disk.Position = checked((long)U64(h, 72) * sector);
            CopyEngine.ExactRead(disk, table, tableCount);
            // For a 2 GiB target with 512-byte sectors and a 32-sector array, lastNew is 4194303,
            // backupNew is 4194271 and lastUsableNew is 4194270.
            ulong lastNew = (ulong)(targetLength / sector - 1);
            ulong backupNew = lastNew - (ulong)(tableCount / sector);
            ulong lastUsableNew = backupNew - 1;
            if (lastNew < (ulong)(tableCount / sector + 3) || lastUsableNew < U64(h, 40))
                throw new IOException("Cíl je příliš malý pro GPT.");
            for (uint i = 0; i < U32(h, 80); i++)
            {
                int p = checked((int)(i * U32(h, 84))); bool active = false;
                for (int k = 0; k < 16; k++) active |= table[p + k] != 0;
                if (active && U64(table, p + 40) > lastUsableNew)
                    throw new IOException("Oddíl přesahuje novou kapacitu; samotné oříznutí obrazu není dovoleno.");
            }
            W64(h, 32, lastNew); W64(h, 48, lastUsableNew); W32(h, 16, 0);
            W32(h, 16, Crc(h, 0, (int)U32(h, 12)));
            // The backup header is a copy of the updated primary with the LBAs swapped and the
            // array moved to backupNew. The entry CRC stays valid because the entries are copied
            // unchanged.
            byte[] backup = (byte[])h.Clone();
            W64(backup, 24, lastNew); W64(backup, 32, 1); W64(backup, 72, backupNew);
            W32(backup, 16, 0); W32(backup, 16, Crc(backup, 0, (int)U32(backup, 12)));
            if (targetLength > sourceLength)
            {
                // Clears the old backup table and header.
                long oldSlack = checked(((sourceLength / sector - 1) - tableCount / sector) * sector);
                // With a 1 GiB source, oldSlack is (2097151 - 32) * 512, and the zeroed gap covers
                // the old 32-sector array plus the old header.
                byte[] gap = new byte[tableCount + sector];
                disk.Position = oldSlack;
                disk.Write(gap, 0, gap.Length);
            }
            disk.Position = checked((long)backupNew * sector); disk.Write(table, 0, table.Length);
            disk.Position = targetLength - sector; disk.Write(backup, 0, sector);
            disk.Position = sector; disk.Write(h, 0, sector);
            byte[] mbr = new byte[sector]; disk.Position = 0; CopyEngine.ExactRead(disk, mbr, sector);
            // The protective entry's sector count, at offset 12 of that entry, becomes lastNew,
            // capped at the 32-bit maximum.
            for (int i = 0; i < 4; i++) if (mbr[446 + i * 16 + 4] == 0xee)
                    W32(mbr, 446 + i * 16 + 12, (uint)Math.Min(uint.MaxValue, lastNew));
            disk.Position = 0; disk.Write(mbr, 0, sector);
            // The final Validate checks the rewritten structures against the target length and
            // throws if they do not agree.
            disk.Flush(); Validate(disk, targetLength, sector);
            return true;
        }
        #endregion
    }
}
