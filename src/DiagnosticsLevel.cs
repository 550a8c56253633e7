namespace Melmedex.Artemis.Simulation.Client
{
    /// <summary>
    /// How much diagnostic output the launched AIM framework writes.
    /// </summary>
    public enum DiagnosticsLevel
    {
        /// <summary>No diagnostics, the default.</summary>
        Off,
        /// <summary>Development diagnostics.</summary>
        Normal,
        /// <summary>Development diagnostics with full tracing.</summary>
        Verbose
    }
}
