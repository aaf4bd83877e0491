/*
 * Runs the AutoBuild program's non-public static Main through reflection inside a fresh temporary
 * folder and checks that it replaces an existing boot.vfd with an empty FAT12 floppy image
 * labelled DestinyOS, restoring the working directory afterwards.
 */
using System;
using System.IO;
using DiscUtils.Fat;
using Xunit;

namespace DiskClone.Tests {
  public class AutoBuildTests {
    [Fact]
    public void WritesBlankFloppyLabelledDestinyOS() {
      string folder = Path.Combine(Path.GetTempPath(), "autobuild-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      string old = Environment.CurrentDirectory;
      try {
        // The older file makes the test prove that Main overwrites an existing image.
        File.WriteAllText(Path.Combine(folder, "boot.vfd"), "older image");
        Environment.CurrentDirectory = folder;
        System.Reflection.Assembly.Load("AutoBuild").GetType("AutoBuild.Program", true).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        using (var file = File.OpenRead(Path.Combine(folder, "boot.vfd"))) {
          // 1474560 bytes is 2880 sectors of 512.
          Assert.Equal(1474560, file.Length);
          using (var fat = new FatFileSystem(file)) {
            Assert.Equal(FatType.Fat12, fat.FatVariant);
            Assert.Equal("DestinyOS", fat.VolumeLabel.Trim());
            Assert.Empty(fat.GetFileSystemEntries(""));
          }
        }
      } finally { Environment.CurrentDirectory = old; Directory.Delete(folder, true); }
    }
  }
}
