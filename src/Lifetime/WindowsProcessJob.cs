using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Melmedex.Artemis.Simulation.Client.Lifetime
{
    /// <summary>
    /// Ties launched processes to this process: the processes added are killed when this process exits.
    /// </summary>
    internal class WindowsProcessJob
    {
        private readonly List<Process> _processes = new List<Process>();

        public WindowsProcessJob()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => KillAll();
        }

        /// <summary>
        /// Adds a process to be killed when this process exits.
        /// </summary>
        /// <param name="process">The process to add.</param>
        public void AddProcess(Process process)
        {
            lock (_processes)
            {
                _processes.Add(process);
            }
        }

        private void KillAll()
        {
            lock (_processes)
            {
                foreach (var process in _processes)
                {
                    try
                    {
                        process.Kill(true);
                    }
                    catch
                    {
                        // the process has exited already
                    }
                }
            }
        }
    }
}
