using System.Collections.Generic;

namespace Melmedex.Artemis.Simulation.Client
{
    /// <summary>
    /// Arguments to specify when starting an instance of the Aim Simulation.
    /// </summary>
    public class AimStartupArguments
    {
        /// <summary>
        /// Gets or sets an optional time (seconds) to wait before timing out when waiting for the simulation services to start.
        /// </summary>
        /// <value>The timeout in seconds.</value>
        public int ServiceTimeout { get; set; } = -1;

        /// <summary>
        /// Gets or sets whether or not Aim should be terminated when the simulation is closed.
        /// </summary>
        public bool TerminateAimOnClose { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to run interactive. If True, it opens an instance of the Aim GUI, otherwise silentInterop.
        /// </summary>
        /// <value><c>true</c> if interactive; otherwise, <c>false</c>.</value>
        public bool Interactive { get; set; }

        /// <summary>
        /// Gets or sets the custom flags to pass directly to Melmedex.Applications.AimService.exe.
        /// </summary>
        /// <value>The custom flags.</value>
        public IEnumerable<string> CustomFlags { get; set; }

        /// <summary>
        /// Gets or sets the desired diagnostics level.
        /// </summary>
        /// <value>The framework diagnostics level.</value>
        public DiagnosticsLevel FrameworkDiagnosticsLevel { get; set; }

        /// <summary>
        /// Gets or sets the desired temporary directory.
        /// </summary>
        /// <value>String.</value>
        public string TemporaryDirectory { get; set; }

        /// <summary>
        /// Gets or sets the desired connection type.
        /// </summary>
        /// <value>The connection type.</value>
        public ConnectionType CommunicationChannelType { get; set; }
    }
}
