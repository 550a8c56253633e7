using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Data.Returns;
using Melmedex.Artemis.Contracts.Data.Returns.Operations;
using Melmedex.Artemis.Contracts.Data.Returns.Queries;
using Melmedex.Artemis.Contracts.Services;
using Melmedex.Artemis.Contracts.Services.Messages;
using Melmedex.Artemis.Simulation.Contracts.Data.Jobs;
using Melmedex.Artemis.Simulation.Contracts.Data.Returns.Queries;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Contracts.Services
{
    /// <summary>
    /// Base of the ARTEMIS services.
    /// </summary>
    public interface IArtemisService
    {
        /// <summary>
        /// Throws when the service does not answer.
        /// </summary>
        void Ping();
    }
}

namespace Melmedex.Artemis.Contracts.Services.Messages
{
    /// <summary>
    /// Receives the session's status messages.
    /// </summary>
    public interface ISessionMessageClient
    {
        /// <summary>
        /// Called for each session status message.
        /// </summary>
        void OnSessionMessageReceived(StatusMessage message);
    }

    /// <summary>
    /// Receives the status messages of simulations.
    /// </summary>
    public interface ISimulationMessageClient
    {
        /// <summary>
        /// Called for each simulation status message.
        /// </summary>
        void OnSimulationMessageReceived(StatusMessage message);
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Services
{
    /// <summary>
    /// The simulation level service of an AIM session.
    /// </summary>
    public interface IAimSimulationService : IArtemisService
    {
        /// <summary>
        /// Asks for the messages of a simulation.
        /// </summary>
        void SubscribeToMessages(Guid simulationId);

        /// <summary>
        /// Creates a simulation.
        /// </summary>
        ReturnMessage CreateSimulation(Guid simulationId, AimSimulationOptions options, bool subscribe, Guid transactionId);

        /// <summary>
        /// Deletes a simulation.
        /// </summary>
        ReturnMessage DeleteSimulation(Guid simulationId, Guid transactionId);

        /// <summary>
        /// Queues a job.
        /// </summary>
        ReturnMessage SubmitJob(Job job);

        /// <summary>
        /// Saves the solver's files.
        /// </summary>
        ReturnMessage SaveSolverFiles(SolverFilesOptions options, Guid transactionId);

        /// <summary>
        /// Pauses the solve of a simulation.
        /// </summary>
        SolveControlReturn PauseSolve(Guid simulationId);

        /// <summary>
        /// Stops the solve of a simulation.
        /// </summary>
        SolveControlReturn StopSolve(Guid simulationId);

        /// <summary>
        /// Lists the queued and running jobs.
        /// </summary>
        QueuedJobsQueryReturn QueryQueuedJobs();

        /// <summary>
        /// Holds the queued jobs.
        /// </summary>
        void PauseJobExecution();

        /// <summary>
        /// Runs the queued jobs again.
        /// </summary>
        void ResumeJobExecution();
    }

    /// <summary>
    /// The session level service of an AIM session.
    /// </summary>
    public interface IAimSessionService : IArtemisService
    {
        /// <summary>
        /// The URI of the session's logging service.
        /// </summary>
        string GetLoggingUri();

        /// <summary>
        /// The ids of the session's simulations.
        /// </summary>
        IEnumerable<Guid> GetAvailableSimulations();

        /// <summary>
        /// Saves or archives the project.
        /// </summary>
        ReturnMessage SaveProject(SaveOperation operation, Guid transactionId);

        /// <summary>
        /// Loads or unarchives a project.
        /// </summary>
        ReturnMessage LoadProject(LoadOperation operation, Guid transactionId);

        /// <summary>
        /// Runs a script.
        /// </summary>
        ReturnMessage RunScript(Script script, Guid transactionId);

        /// <summary>
        /// The graphics services of the session, or null.
        /// </summary>
        GraphicsServiceQueryReturn GetGraphicsServiceEndpoints();
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Services.Messages
{
    /// <summary>
    /// Receives the status messages of an AIM session.
    /// </summary>
    public interface IAimSessionMessageClient : ISessionMessageClient
    {
    }

    /// <summary>
    /// Receives the status and operation messages of AIM simulations.
    /// </summary>
    public interface IAimSimulationMessageClient : ISimulationMessageClient
    {
        /// <summary>
        /// Called for each operation message.
        /// </summary>
        void OnOperationMessageReceived(OperationMessage message);
    }
}
