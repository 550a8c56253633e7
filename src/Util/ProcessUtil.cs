using System;
using System.Runtime.InteropServices;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    /// <summary>
    /// Facts about this process.
    /// </summary>
    internal static class ProcessUtil
    {
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        private static extern IntPtr GetKernelConsoleWindow();

        /// <summary>
        /// The console window of this process; <see cref="IntPtr.Zero"/> when there is none, as on every system but Windows.
        /// </summary>
        public static IntPtr GetConsoleWindow()
        {
            return OperatingSystem.IsWindows() ? GetKernelConsoleWindow() : IntPtr.Zero;
        }
    }
}
