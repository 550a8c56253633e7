using System.Linq;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Returns;
using Melmedex.Artemis.Simulation.Client.Exceptions;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    /// <summary>
    /// Checks the answers of service calls.
    /// </summary>
    internal static class ReturnMessageUtil
    {
        /// <summary>
        /// Throws an <see cref="OperationAbortedException"/> with the first message when the call was not accepted.
        /// </summary>
        public static void ThrowOnFailure(ReturnMessage message)
        {
            if (message.OperationStatus != ReturnCode.Success)
            {
                throw new OperationAbortedException(message.Messages?.FirstOrDefault());
            }
        }
    }
}
