using Melmedex.Artemis.Contracts.Data.Messages;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    /// <summary>
    /// A wait for a transaction that carries the status message which released it.
    /// </summary>
    public class StatusMessageEvent : AsyncAutoResetEvent
    {
        /// <summary>
        /// Creates the wait.
        /// </summary>
        /// <param name="set">Whether the wait starts released.</param>
        public StatusMessageEvent(bool set) : base(set)
        {
        }

        /// <summary>
        /// The message that released the wait, or null when it was released without one.
        /// </summary>
        public StatusMessage StatusMessage { get; set; }
    }
}
