/*
 * Creates or overwrites boot.vfd and formats it as an empty high-density FAT floppy labelled
 * DestinyOS.
 */
using System.IO;
using DiscUtils;
using DiscUtils.Fat;

namespace AutoBuild
{
    class Program
    {
        static void Main(string[] args)
        {
            using (FileStream floppy = File.Create("boot.vfd"))
            {
                // The empty block adds no files, and the nesting disposes the file system before
                // its stream closes.
                using (FatFileSystem fileSystem = FatFileSystem.FormatFloppy(floppy, FloppyDiskType.HighDensity, "DestinyOS"))
                {
                }
            }
        }
    }
}
