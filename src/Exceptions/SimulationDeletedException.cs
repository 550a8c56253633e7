using System;

namespace Melmedex.Artemis.Simulation.Client.Exceptions
{
    /// <summary>
    /// Thrown when work is asked of a deleted simulation.
    /// </summary>
    public class SimulationDeletedException : Exception
    {
    }
}
