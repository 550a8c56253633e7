using System;

namespace Melmedex.Artemis.Simulation.Client.Exceptions
{
    /// <summary>
    /// Thrown when an operation does not complete within its timeout.
    /// </summary>
    public class OperationTimeoutException : Exception
    {
    }
}
