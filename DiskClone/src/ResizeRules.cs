/*
 * Checks partition sizes chosen in a PartitionPlan and produces the guidance and error texts shown
 * to the user. Explain says whether and how the selected partition can be resized, and Shrink
 * describes the present shrink limit. Size checks a requested size against the file-system minimum
 * and the adjacent free space, rounding it down to whole MiB. On failure it throws IOException
 * carrying the text.
 */
using System.IO;

namespace DiskClone
{
    public static class ResizeRules
    {
        public static string Explain(PartitionPlan plan, int index)
        {
            // Checks run in this order: invalid selection, not editable, cannot fit at all, fixed
            // at its current size, and otherwise the resize hint.
            if (plan == null || index < 0 || index >= plan.Original.Parts.Length) return "Nejprve načtěte rozložení a vyberte oddíl.";
            var p=plan.Original.Parts[index];
            if(!p.Editable) return string.IsNullOrEmpty(p.Reason)?"Tento oddíl nepodporuje změnu velikosti.":p.Reason;
            long max=plan.MaxSize(p);
            if(max<p.Minimum) return "Oddíl se do cíle nevejde v mezích Windows. Změňte kapacitu nebo návrh rozložení.";
            if(p.Minimum>=p.Size&&max<=p.Size) return "Windows nyní nedovoluje zmenšení a za oddílem není sousední volné místo pro zvětšení. Minimum i maximum odpovídají současné velikosti.";
            return "Táhněte bílý úchyt v pravém okraji modrého pruhu Návrh, nebo zadejte velikost a potvrďte Změnit velikost.";
        }

        /// <summary>
        /// Binary GiB with up to three decimals in the current culture; for example, 1610612736
        /// bytes gives 1.5.
        /// </summary>
        static string GiB(long bytes) { return (bytes / 1073741824.0).ToString("0.###") + " GiB"; }

        public static string Shrink(PartitionItem p, bool workspace)
        {
            // Returns empty text for partitions being rebuilt or without usage figures.
            if (p == null || p.Rebuild || p.Used <= 0 || p.ShrinkNow <= 0) return "";
            string result = "Obsazeno " + GiB(p.Used) + " · Windows teď dovolí nejméně " + GiB(p.ShrinkNow) + ".";
            if (p.Floor <= 0 || p.Floor >= p.ShrinkNow) return result;
            // Extra room below the present limit. For example, ShrinkNow 100 GiB and Floor 60 GiB
            // give 40 GiB.
            long extra = p.ShrinkNow - p.Floor;
            return result + (workspace ? " Až na " + GiB(p.Floor) + " se konec oddílu uvolní v pracovní kopii (trvá déle); zdroj se nemění."
                                       : " Nepřesunutelná data brání dalším " + GiB(extra) + "; menší velikost jde přes kopii na jiný disk nebo do obrazu.");
        }

        public static long Size(PartitionPlan plan, int index, long wanted)
        {
            if (plan == null || index < 0 || index >= plan.Original.Parts.Length) throw new IOException(Explain(plan,index));
            var p = plan.Original.Parts[index];
            if(!p.Editable) throw new IOException(Explain(plan,index));
            // 32L << 30 is 32 GiB. Leaving the size unchanged is still allowed above that.
            if(p.Rebuild&&p.FileSystem=="FAT32"&&wanted>32L<<30&&wanted!=p.Size) throw new IOException("Přestavba FAT32 v této verzi podporuje nejvýše 32 GiB.");
            // The current size is kept exactly; any other size is rounded down to whole MiB. For
            // example, 10,000,000,000 bytes becomes 9536 MiB, which is 9,999,220,736 bytes.
            long adjusted = wanted==p.Size?p.Size:(wanted/(1024L*1024L))*(1024L*1024L);
            if (adjusted < p.Minimum) throw new IOException("Požadovaná velikost je menší než minimum souborového systému: " + GiB(p.Minimum)+". "+(p.Used>0?"Obsazeno je "+GiB(p.Used)+". ":"")+p.Reason);
            long available = plan.MaxSize(p);
            if (adjusted > available) throw new IOException("Maximum je " + GiB(available)+". Oddíl lze zvětšit pouze do bezprostředně sousedního volného místa.");
            if (adjusted <= 0) throw new IOException("Velikost musí být větší než nula.");
            return adjusted;
        }
    }
}
