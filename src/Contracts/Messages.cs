using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Contracts.Data.Returns;

namespace Melmedex.Artemis.Contracts.Data.Messages
{
    /// <summary>
    /// A message reporting the status of an operation.
    /// </summary>
    public class StatusMessage
    {
        /// <summary>
        /// The simulation the message belongs to.
        /// </summary>
        public Guid ContextId { get; set; }

        /// <summary>
        /// The transaction of the operation reported on.
        /// </summary>
        public Guid TransactionId { get; set; }

        /// <summary>
        /// The status of the operation.
        /// </summary>
        public MessageType Status { get; set; }

        /// <summary>
        /// The texts of the message.
        /// </summary>
        public IEnumerable<string> Messages { get; set; }
    }

    /// <summary>
    /// Base of the messages sent while an operation runs.
    /// </summary>
    public abstract class OperationMessage
    {
        /// <summary>
        /// The simulation the message belongs to.
        /// </summary>
        public Guid ContextId { get; set; }
    }
}

namespace Melmedex.Artemis.Contracts.Data.Messages.StatusMessages
{
    /// <summary>
    /// A status message carrying the answers to queries.
    /// </summary>
    public class QueryStatusMessage : StatusMessage
    {
        /// <summary>
        /// The data queried.
        /// </summary>
        public IEnumerable<QueryData> QueriedData { get; set; }
    }

    /// <summary>
    /// A status message carrying the states of operations.
    /// </summary>
    public class ProgressStatusMessage : StatusMessage
    {
        /// <summary>
        /// The states of the operations reported on.
        /// </summary>
        public IEnumerable<ReturnMessage> OperationStates { get; set; }
    }
}
