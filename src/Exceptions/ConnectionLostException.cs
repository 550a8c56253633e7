using System;

namespace Melmedex.Artemis.Simulation.Client.Exceptions
{
    /// <summary>
    /// Thrown when the connection to the ARTEMIS session is lost and cannot be re-established.
    /// </summary>
    public class ConnectionLostException : Exception
    {
    }
}
