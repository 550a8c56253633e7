using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Enums;

namespace Melmedex.Artemis.Contracts.Data.Returns
{
    /// <summary>
    /// The answer of a service call.
    /// </summary>
    public class ReturnMessage
    {
        /// <summary>
        /// Whether the call was accepted.
        /// </summary>
        public ReturnCode OperationStatus { get; set; }

        /// <summary>
        /// The texts of the answer.
        /// </summary>
        public IEnumerable<string> Messages { get; set; }
    }
}

namespace Melmedex.Artemis.Contracts.Data.Returns.Operations
{
    /// <summary>
    /// The state of a simulation being created or deleted.
    /// </summary>
    public class SimulationOperationReturn : ReturnMessage
    {
        /// <summary>
        /// The kinds of simulation operation.
        /// </summary>
        public enum Type
        {
            /// <summary>A simulation was created.</summary>
            Create,
            /// <summary>A simulation was deleted.</summary>
            Delete
        }

        /// <summary>
        /// The kind of operation.
        /// </summary>
        public Type Operation { get; set; }

        /// <summary>
        /// The simulation operated on.
        /// </summary>
        public Guid ContextId { get; set; }
    }

    /// <summary>
    /// The answer to a request to pause or stop a solve.
    /// </summary>
    public class SolveControlReturn : ReturnMessage
    {
    }
}

namespace Melmedex.Artemis.Contracts.Data.Returns.Queries
{
    /// <summary>
    /// The graphics services of a session.
    /// </summary>
    public class GraphicsServiceQueryReturn
    {
        /// <summary>
        /// The keys of the scenegraphs.
        /// </summary>
        public IEnumerable<string> ScenegraphKeys { get; set; }

        /// <summary>
        /// The suppliers of the scenegraphs.
        /// </summary>
        public IEnumerable<string> ScenegraphSuppliers { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Returns.Queries
{
    /// <summary>
    /// The jobs queued and running in a session.
    /// </summary>
    public class QueuedJobsQueryReturn
    {
        /// <summary>
        /// The transactions of the jobs waiting to run.
        /// </summary>
        public IEnumerable<Guid> QueuedJobIds { get; set; }

        /// <summary>
        /// The transaction of the running job, or an empty id.
        /// </summary>
        public Guid RunningJobId { get; set; }
    }
}
