using System.Diagnostics;
using System.Collections.Generic;

namespace Melmedex.Artemis.Simulation.Client.ServiceConnections
{
    /// <summary>
    /// This class helps to manage the process and its associated flags.
    /// </summary>
    public class AimProcess
    {
        /// <summary>
        /// The raw process to be managed by this class
        /// </summary>
        public Process BaseProcess { get; }
        
        /// <summary>
        /// All flags that were passed in when starting this process
        /// </summary>
        public IEnumerable<string> Flags { get; }

        /// <summary>
        /// Constructor for the <see cref="AimProcess"/> class.
        /// </summary>
        /// <param name="aimProcess">The process to manage</param>
        /// <param name="flags">All flags passed in when launching this process</param>
        internal AimProcess(Process aimProcess, IEnumerable<string> flags)
        {
            // Both values are kept exactly as passed; a null flags sequence is stored as null, and
            // the flags are the final argument list after the default and prefixed custom flags
            // were added.
            BaseProcess = aimProcess;
            Flags = flags;
        }
    }
}
