using System;

namespace Melmedex.Artemis.Simulation.Client.Exceptions
{
    /// <summary>
    /// Thrown when the session refuses or aborts an operation.
    /// </summary>
    public class OperationAbortedException : Exception
    {
        /// <summary>
        /// Creates the exception with the session's message.
        /// </summary>
        /// <param name="message">The first message the session sent.</param>
        public OperationAbortedException(string message) : base(message)
        {
        }
    }
}
