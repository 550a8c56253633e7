namespace Melmedex.Artemis.Simulation.Client
{
    /// <summary>
    /// The ways to reach an ARTEMIS session.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>Through WCF, the default.</summary>
        Wcf,
        /// <summary>Through the in-process stand-in of the AIM service.</summary>
        Mocked,
        /// <summary>Through SignalR.</summary>
        SignalR
    }
}
