/*
 * Persists clone settings as JSON in a per-user file resolved by Location, which a non-null
 * TestLocation overrides for both Load and Save.
 */
using System;
using System.IO;

namespace DiskClone
{
    // Small JSON state file. If anything is wrong with it, we just use the defaults.
    public sealed class Options
    {
        public bool OutputVhdx = false;
        public bool Verify = true;
        public bool Rescue = false;
        public int Sector = 512;
        public int BufferMiB = 4;

        internal static string TestLocation = null;

        public static string Location
        {
            get
            {
                if (TestLocation != null) return TestLocation;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DiskClone", "settings.json");
            }
        }

        public static Options Load()
        {
            // A null result from Deserialize also falls back to a fresh instance, so callers never
            // receive null.
            try { return WindowsStorage.Json.Deserialize<Options>(File.ReadAllText(Location)) ?? new Options(); }
            catch { return new Options(); }
        }

        public void Save()
        {
            // Creating the folder first keeps the first Save from failing on a fresh profile.
            Directory.CreateDirectory(Path.GetDirectoryName(Location));
            File.WriteAllText(Location, WindowsStorage.Json.Serialize(this));
        }
    }
}
