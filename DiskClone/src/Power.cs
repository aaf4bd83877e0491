using System;
using System.Runtime.InteropServices;

namespace DiskClone
{
    // Keeps the system from going to sleep while a long operation runs.
    public static class Power
    {
        /// <summary>
        /// Continuous with SystemRequired holds the system awake; Continuous alone clears that
        /// request.
        /// </summary>
        const uint Continuous=0x80000000U, SystemRequired=0x00000001U;
        [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
        public static void KeepAwake(bool on)
        {
            // Failures are ignored; staying awake is not required for the operation.
            try { if (Environment.OSVersion.Platform==PlatformID.Win32NT) SetThreadExecutionState(on?Continuous|SystemRequired:Continuous); }
            catch(Exception) { }
        }
    }
}
