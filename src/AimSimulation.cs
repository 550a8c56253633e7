/*
 * Wraps one remote simulation, identified by a Guid, as a client object that turns each request
 * into a Job, sends it over a shared services connection, and then blocks or awaits until the
 * status message for that job's transaction id arrives. Every job and query call ends in
 * SubmitOperationInternal or its async twin. These refuse to run once the simulation is marked
 * deleted, throw on timeout or on an error status, and return this. Queries first register a
 * per-transaction cache in _stateCache. Matching QueryStatusMessages fill that cache, and typed
 * properties are then read from it. Other incoming messages are filtered by ContextId and
 * re-raised as events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Data.Messages.StatusMessages;
using Melmedex.Artemis.Contracts.Data.Objects;
using Melmedex.Artemis.Contracts.Data.Queries;
using Melmedex.Artemis.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Contracts.Data.Returns;
using Melmedex.Artemis.Contracts.Data.Returns.Operations;
using Melmedex.Artemis.Contracts.Services;
using Melmedex.Artemis.Simulation.Client.Exceptions;
using Melmedex.Artemis.Simulation.Client.ServiceConnections;
using Melmedex.Artemis.Simulation.Client.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Geometry;
using Melmedex.Artemis.Simulation.Contracts.Data.Jobs;
using Melmedex.Artemis.Simulation.Contracts.Data.Messages;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects;
using Melmedex.Artemis.Simulation.Contracts.Data.Post.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Fluid;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.SimulationSteps;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Melmedex.Artemis.Simulation.Contracts.Services;

namespace Melmedex.Artemis.Simulation.Client
{
    /// <summary>
    /// One instance serves one simulation id and keeps its own handlers on the shared message
    /// client. Within this class, SolutionFidelity only reflects the last value this instance put
    /// into a job; it is never read back from the server.
    /// </summary>
    public class AimSimulation
    {
        /// <summary>
        /// Exposed so callers can reach the owning connection object; nothing in this class uses it
        /// after construction.
        /// </summary>
        public readonly ArtemisAim ArtemisConnection;
        /// <summary>
        /// Stored in the ContextId of every job built here, and used to drop incoming messages that
        /// belong to other simulations.
        /// </summary>
        public readonly Guid SimulationId;

        /// <summary>
        /// The setter is internal and only SetAsDeleted is shown using it. Once true, every
        /// submission throws SimulationDeletedException before anything is sent to the server.
        /// </summary>
        public bool Deleted { get; internal set; }

        public delegate void SolveMessageReceivedDelegate(AimOperationProgressMessage message);

        /// <summary>
        /// Raised for AimOperationProgressMessage instances whose ContextId matches this
        /// simulation, on whatever thread the message client delivers them. With no subscribers the
        /// message is simply dropped.
        /// </summary>
        public event SolveMessageReceivedDelegate OnSolveMessageReceived;

        public delegate void TranscriptMessageReceivedDelegate(TranscriptMessage message);

        /// <summary>
        /// Raised for TranscriptMessage instances for this simulation, through the same ContextId
        /// filter as the other operation messages.
        /// </summary>
        public event TranscriptMessageReceivedDelegate OnTranscriptMessageReceived;

        public delegate void ProgressMessageReceivedDelegate(ProgressStatusMessage message);

        /// <summary>
        /// Fed by status messages, not operation messages: SimulationMessageReceived forwards
        /// ProgressStatusMessage instances here.
        /// </summary>
        public event ProgressMessageReceivedDelegate OnProgressMessageReceived;

        public delegate void MonitoredValueMessageReceivedDelegate(MonitoredValueMessage message);

        /// <summary>
        /// Raised for MonitoredValueMessage instances that carry this simulation's ContextId.
        /// </summary>
        public event MonitoredValueMessageReceivedDelegate OnMonitoredValueMessageReceived;

        /// <summary>
        /// Supplies the message events hooked in the constructor, and the per-transaction wait
        /// objects that SubmitOperationInternal blocks on.
        /// </summary>
        private readonly AimServicesMessageClient _messageClient;
        /// <summary>
        /// Every server call in this class, including job submission, pause and stop, goes through
        /// PerformSimulationOperation on this connection.
        /// </summary>
        private readonly AimServicesConnection _servicesConnection;

        /// <summary>
        /// This maps a query transaction id to the cache collecting that query's answers. Entries
        /// live only while the query job runs. Concurrent because the message thread reads it while
        /// callers add and remove queries.
        /// </summary>
        private readonly IDictionary<Guid, AimSimulationStateCache> _stateCache =
            new ConcurrentDictionary<Guid, AimSimulationStateCache>();

        /// <summary>
        /// Starts at PhysicsAssumptions and is changed only inside GenerateSolutionFidelityJob.
        /// </summary>
        public SolutionFidelity SolutionFidelity { get; private set; } = SolutionFidelity.PhysicsAssumptions;

        /// <summary>
        /// Internal, so instances are created by other code in this assembly, which passes in the
        /// shared connection and message client.
        /// </summary>
        internal AimSimulation(
            ArtemisAim artemis,
            AimServicesConnection servicesConnection,
            AimServicesMessageClient messageClient,
            Guid simulationId)
        {
            ArtemisConnection = artemis;

            _servicesConnection = servicesConnection;
            _messageClient = messageClient;

            SimulationId = simulationId;
            // Asks the server to route this simulation's messages to the client. The value
            // returned by this call is not checked here.
            _servicesConnection.PerformSimulationOperation(service => service.SubscribeToMessages(simulationId));

            // The message client is shared, so these handlers see messages for every simulation on
            // it. Each handler discards messages whose ContextId is not SimulationId.
            _messageClient.OnSimulationMessageEvent += SimulationMessageReceived;
            _messageClient.OnOperationMessageEvent += OperationMessageReceived;
        }

        #region Evaluating Simulations

        /// <summary>
        /// Solve and Mesh jobs differ only in EvaluateOperation. Neither sets TransactionId, so
        /// SubmitOperationInternal generates a fresh one.
        /// </summary>
        private Job GenerateSolveJob()
        {
            return new Job
            {
                ContextId = SimulationId,
                EvaluateOperation = EvaluateOperation.Solve
            };
        }

        private Job GenerateMeshJob()
        {
            return new Job
            {
                ContextId = SimulationId,
                EvaluateOperation = EvaluateOperation.Mesh
            };
        }

        /// <summary>
        /// Blocks until the job's final status is signalled or the wait gives up. The timeout is
        /// forwarded unchanged, and SubmitOperationInternal turns zero or a negative value into a
        /// wait of 0.
        /// </summary>
        public AimSimulation Solve(int timeout = 0)
        {
            return SubmitJob(GenerateSolveJob(), timeout);
        }

        /// <summary>
        /// Same blocking path as Solve, with a Mesh evaluate operation instead.
        /// </summary>
        public AimSimulation Mesh(int timeout = 0)
        {
            return SubmitJob(GenerateMeshJob(), timeout);
        }

        /// <summary>
        /// Awaitable form of Solve; the task completes with this same instance so calls can be
        /// chained.
        /// </summary>
        public async Task<AimSimulation> SolveAsync(int timeout = 0)
        {
            return await SubmitJobAsync(GenerateSolveJob(), timeout);
        }

        public async Task<AimSimulation> MeshAsync(int timeout = 0)
        {
            return await SubmitJobAsync(GenerateMeshJob(), timeout);
        }

        /// <summary>
        /// Calls the service directly and returns its reply. There is no Deleted check, no
        /// transaction id and no wait for a status message.
        /// </summary>
        public SolveControlReturn PauseSolve()
        {
            return _servicesConnection.PerformSimulationOperation(service => service.PauseSolve(SimulationId));
        }

        /// <summary>
        /// Takes the same direct path as PauseSolve, so it returns as soon as the service call
        /// does.
        /// </summary>
        public SolveControlReturn StopSolve()
        {
            return _servicesConnection.PerformSimulationOperation(service => service.StopSolve(SimulationId));
        }

        #endregion

        #region Message Receipt

        /// <summary>
        /// Handles status messages from the shared client. Query answers go to their transaction's
        /// cache, progress updates are re-raised, and any other status message type is ignored.
        /// </summary>
        private void SimulationMessageReceived(StatusMessage message)
        {
            // Without this filter, answers and progress for another simulation on the same client
            // would reach this instance's caches and events.
            if (message.ContextId != SimulationId) return;

            switch (message)
            {
                case QueryStatusMessage queryMessage:
                    UpdateFromQuery(queryMessage);

                    break;
                case ProgressStatusMessage progressMessage:
                    OnProgressMessageReceived?.Invoke(progressMessage);

                    break;
            }
        }

        /// <summary>
        /// Applies the same ContextId filter as for status messages. The three known operation
        /// message types map one-to-one onto the three events, and anything else is dropped.
        /// </summary>
        private void OperationMessageReceived(OperationMessage message)
        {
            if (message.ContextId != SimulationId) return;

            switch (message)
            {
                case AimOperationProgressMessage operationProgressMessage:
                    OnSolveMessageReceived?.Invoke(operationProgressMessage);

                    break;

                case TranscriptMessage transcriptMessage:
                    OnTranscriptMessageReceived?.Invoke(transcriptMessage);

                    break;

                case MonitoredValueMessage monitoredValueMessage:
                    OnMonitoredValueMessageReceived?.Invoke(monitoredValueMessage);

                    break;
            }
        }

        /// <summary>
        /// Looks up the cache by the message's TransactionId. An answer that arrives after
        /// SubmitQueryJobInternal removed its entry, or one for a job that was not started as a
        /// query, finds nothing and is ignored.
        /// </summary>
        private void UpdateFromQuery(QueryStatusMessage queryMessage)
        {
            if (!_stateCache.TryGetValue(queryMessage.TransactionId, out var cache)) return;

            // The cache receives both the message and this instance, and merges the answer into
            // its own properties.
            cache.UpdateFromQuery(queryMessage, this);
        }

        #endregion

        #region Setting Geometry

        /// <summary>
        /// The job carries only the geometry import. The string overloads wrap the path in a new
        /// GeometryFileImport with only Path set.
        /// </summary>
        private Job GenerateGeometryJob(GeometryFileImport geometryFile)
        {
            return new Job
            {
                ContextId = SimulationId,
                GeometryImport = geometryFile
            };
        }

        /// <summary>
        /// The path is sent exactly as given; nothing here checks that the file exists.
        /// </summary>
        public AimSimulation SetGeometry(string geometryFile, int timeout = 0)
        {
            return SubmitJob(GenerateGeometryJob(new GeometryFileImport{Path = geometryFile}), timeout);
        }

        public AimSimulation SetGeometry(GeometryFileImport geometryFile, int timeout = 0)
        {
            return SubmitJob(GenerateGeometryJob(geometryFile), timeout);
        }

        public async Task<AimSimulation> SetGeometryAsync(string geometryFile, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateGeometryJob(new GeometryFileImport{Path = geometryFile}), timeout);
        }

        public async Task<AimSimulation> SetGeometryAsync(GeometryFileImport geometryFile, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateGeometryJob(geometryFile), timeout);
        }

        #endregion

        #region Setting Objects

        /// <summary>
        /// DtoUtil.SortObjectManipulationIntoJob receives a job with only ContextId set and returns
        /// the job that gets submitted. Placing each DTO into the job's fields happens there, not
        /// here.
        /// </summary>
        private Job GenerateObjectManipulationJob(IEnumerable<AimObjectDto> dtos)
        {
            return DtoUtil.SortObjectManipulationIntoJob(new Job
            {
                ContextId = SimulationId
            }, dtos);
        }

        /// <summary>
        /// This overload takes no timeout and submits with the default of 0.
        /// </summary>
        public AimSimulation SetObjects(params AimObjectDto[] dtos)
        {
            return SubmitJob(GenerateObjectManipulationJob(dtos));
        }

        /// <summary>
        /// The timeout comes first here because a params array must be the last parameter.
        /// </summary>
        public AimSimulation SetObjects(int timeout, params AimObjectDto[] dtos)
        {
            return SubmitJob(GenerateObjectManipulationJob(dtos), timeout);
        }

        public AimSimulation SetObjects(IEnumerable<AimObjectDto> dtos, int timeout = 0)
        {
            return SubmitJob(GenerateObjectManipulationJob(dtos), timeout);
        }

        public async Task<AimSimulation> SetObjectsAsync(int timeout, params AimObjectDto[] dtos)
        {
            return await SubmitJobAsync(GenerateObjectManipulationJob(dtos), timeout);
        }

        /// <summary>
        /// Without a timeout argument this async overload also waits with 0.
        /// </summary>
        public async Task<AimSimulation> SetObjectsAsync(params AimObjectDto[] dtos)
        {
            return await SubmitJobAsync(GenerateObjectManipulationJob(dtos));
        }

        public async Task<AimSimulation> SetObjectsAsync(IEnumerable<AimObjectDto> dtos, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateObjectManipulationJob(dtos), timeout);
        }

        #endregion

        #region Deleting Objects

        /// <summary>
        /// The ids enumerable is stored as given. When it comes from a Select over DTOs, each
        /// ObjectId is read only when ObjectsToDelete is enumerated.
        /// </summary>
        private Job GenerateObjectDeletionJob(IEnumerable<Guid> ids)
        {
            return new Job
            {
                ContextId = SimulationId,
                ObjectsToDelete = ids
            };
        }

        /// <summary>
        /// An explicit timeout must be written first. A call that passes only DTOs binds to the
        /// shorter overload below, which waits with 0.
        /// </summary>
        public AimSimulation DeleteObjects(int timeout = 0, params ArtemisObjectDto[] dtos)
        {
            // Select is deferred, so a null entry in dtos throws only when the ids are enumerated,
            // not at this line.
            var ids = dtos.Select(d => d.ObjectId);

            return SubmitJob(GenerateObjectDeletionJob(ids), timeout);
        }

        public AimSimulation DeleteObjects(int timeout = 0, params Guid[] ids)
        {
            return SubmitJob(GenerateObjectDeletionJob(ids), timeout);
        }

        public AimSimulation DeleteObjects(params ArtemisObjectDto[] dtos)
        {
            var ids = dtos.Select(d => d.ObjectId);

            return SubmitJob(GenerateObjectDeletionJob(ids));
        }

        /// <summary>
        /// With no ids, the job carries an empty ObjectsToDelete array and is still submitted and
        /// waited on.
        /// </summary>
        public AimSimulation DeleteObjects(params Guid[] ids)
        {
            return SubmitJob(GenerateObjectDeletionJob(ids));
        }

        /// <summary>
        /// Accepts any sequence of DTOs; as with the params versions, each ObjectId is projected
        /// lazily.
        /// </summary>
        public async Task<AimSimulation> DeleteObjectsAsync(IEnumerable<ArtemisObjectDto> dtos, int timeout = 0)
        {
            var ids = dtos.Select(d => d.ObjectId);

            return await SubmitJobAsync(GenerateObjectDeletionJob(ids), timeout);
        }

        public async Task<AimSimulation> DeleteObjectsAsync(int timeout = 0, params ArtemisObjectDto[] dtos)
        {
            var ids = dtos.Select(d => d.ObjectId);

            return await SubmitJobAsync(GenerateObjectDeletionJob(ids), timeout);
        }

        public async Task<AimSimulation> DeleteObjectsAsync(int timeout = 0, params Guid[] ids)
        {
            return await SubmitJobAsync(GenerateObjectDeletionJob(ids), timeout);
        }

        public async Task<AimSimulation> DeleteObjectsAsync(IEnumerable<Guid> ids, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateObjectDeletionJob(ids), timeout);
        }

        #endregion

        #region Evaluating Results

        /// <summary>
        /// All ids go into a single EvaluateResultDefinitions post operation, so the whole set is
        /// evaluated by one job with one transaction id.
        /// </summary>
        private Job GenerateEvaluateResultsJob(IEnumerable<Guid> ids)
        {
            return new Job
            {
                ContextId = SimulationId,
                PostOperations = new[]
                {
                    new EvaluateResultDefinitions
                    {
                        ResultIds = ids
                    }
                }
            };
        }

        /// <summary>
        /// The async form waits exactly like the blocking EvaluateResults, using the same job.
        /// </summary>
        public async Task<AimSimulation> EvaluateResultsAsync(int timeout = 0, params Guid[] ids)
        {
            return await SubmitJobAsync(GenerateEvaluateResultsJob(ids), timeout);
        }

        public async Task<AimSimulation> EvaluateResultsAsync(IEnumerable<Guid> ids, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateEvaluateResultsJob(ids), timeout);
        }

        public AimSimulation EvaluateResults(int timeout = 0, params Guid[] ids)
        {
            return SubmitJob(GenerateEvaluateResultsJob(ids), timeout);
        }

        public AimSimulation EvaluateResults(IEnumerable<Guid> ids, int timeout = 0)
        {
            return SubmitJob(GenerateEvaluateResultsJob(ids), timeout);
        }

        #endregion

        #region Evaluating Result Exploration

        /// <summary>
        /// Like GenerateEvaluateResultsJob, one post operation carries the whole variable
        /// collection as given, with no check for null or empty.
        /// </summary>
        private Job GenerateEvaluateResultExplorationJob(IEnumerable<EvaluateResultExploration.VariableType> variables)
        {
            return new Job
            {
                ContextId = SimulationId,
                PostOperations = new[]
                {
                    new EvaluateResultExploration
                    {
                        ResultExplorationVariables = variables
                    }
                }
            };
        }

        public async Task<AimSimulation> EvaluateResultExplorationAsync(
            IEnumerable<EvaluateResultExploration.VariableType> variables,
            int timeout = 0)
        {
            return await SubmitJobAsync(GenerateEvaluateResultExplorationJob(variables), timeout);
        }

        public AimSimulation EvaluateResultExploration(
            IEnumerable<EvaluateResultExploration.VariableType> variables,
            int timeout = 0)
        {
            return SubmitJob(GenerateEvaluateResultExplorationJob(variables), timeout);
        }

        #endregion

        #region Setting Solution Fidelity

        /// <summary>
        /// The chained assignment updates this instance's SolutionFidelity property while the job
        /// is being built, before submission. The property therefore holds the requested value even
        /// when the submit later throws or times out.
        /// </summary>
        private Job GenerateSolutionFidelityJob(SolutionFidelity solutionFidelity)
        {
            return new Job
            {
                ContextId = SimulationId,
                SolutionFidelity = SolutionFidelity = solutionFidelity
            };
        }

        /// <summary>
        /// Blocking form; the property has already changed by the time SubmitJob starts waiting.
        /// </summary>
        public AimSimulation SetSolutionFidelity(SolutionFidelity solutionFidelity, int timeout = 0)
        {
            return SubmitJob(GenerateSolutionFidelityJob(solutionFidelity), timeout);
        }

        public async Task<AimSimulation> SetSolutionFidelityAsync(SolutionFidelity solutionFidelity, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateSolutionFidelityJob(solutionFidelity), timeout);
        }

        #endregion

        #region Simulation Settings

        /// <summary>
        /// The two GenerateSettingJob overloads are chosen by the compile-time type of the
        /// argument. A simulation setting goes into SimulationSettings and a post setting into
        /// PostSettings, each as a one-element array.
        /// </summary>
        private Job GenerateSettingJob(AimSimulationSettingDto dto)
        {
            return new Job
            {
                ContextId = SimulationId,
                SimulationSettings = new[]
                {
                    dto
                }
            };
        }

        private Job GenerateSettingJob(AimPostSettingDto dto)
        {
            return new Job
            {
                ContextId = SimulationId,
                PostSettings = new[]
                {
                    dto
                }
            };
        }

        /// <summary>
        /// Which GenerateSettingJob overload runs here is fixed by the declared base type of
        /// MultistepOptions, not by the object passed at run time.
        /// </summary>
        public AimSimulation ApplyMultistepSettings(MultistepOptions dto, int timeout = 0)
        {
            return SubmitJob(GenerateSettingJob(dto), timeout);
        }

        /// <summary>
        /// As with multistep options, the static type of GravitySettings decides whether it lands
        /// in SimulationSettings or PostSettings.
        /// </summary>
        public AimSimulation ApplyGravitySettings(GravitySettings dto, int timeout = 0)
        {
            return SubmitJob(GenerateSettingJob(dto), timeout);
        }

        /// <summary>
        /// Like the other Apply methods, this submits exactly one setting DTO per job and waits for
        /// that job.
        /// </summary>
        public AimSimulation ApplyGlobalFidelity(AimGlobalFidelitySettingDto dto, int timeout = 0)
        {
            return SubmitJob(GenerateSettingJob(dto), timeout);
        }

        /// <summary>
        /// The general entry point for any simulation setting; it always fills SimulationSettings.
        /// </summary>
        public AimSimulation ApplySimulationSetting(AimSimulationSettingDto dto, int timeout = 0)
        {
            return SubmitJob(GenerateSettingJob(dto), timeout);
        }

        /// <summary>
        /// The general entry point for any post setting; it always fills PostSettings.
        /// </summary>
        public AimSimulation ApplyPostSetting(AimPostSettingDto dto, int timeout = 0)
        {
            return SubmitJob(GenerateSettingJob(dto), timeout);
        }

        public async Task<AimSimulation> ApplyMultistepSettingsAsync(MultistepOptions dto, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateSettingJob(dto), timeout);
        }

        public async Task<AimSimulation> ApplyGravitySettingsAsync(GravitySettings dto, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateSettingJob(dto), timeout);
        }

        public async Task<AimSimulation> ApplySimulationSettingAsync(AimSimulationSettingDto dto, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateSettingJob(dto), timeout);
        }

        public async Task<AimSimulation> ApplyPostSettingAsync(AimPostSettingDto dto, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateSettingJob(dto), timeout);
        }

        public async Task<AimSimulation> ApplyGlobalFidelityAsync(AimGlobalFidelitySettingDto dto, int timeout = 0)
        {
            return await SubmitJobAsync(GenerateSettingJob(dto), timeout);
        }

        #endregion

        #region Queries

        #region Object Queries

        /// <summary>
        /// Null filters become an empty array, so Filters is never null. Every object query built
        /// in this file sets IncludeRebuiltDtos to true.
        /// </summary>
        private Job GenerateObjectQueryJob(IEnumerable<ObjectQueryFilter> filters)
        {
            filters = filters ?? new ObjectQueryFilter[] { };

            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new ObjectQuery
                    {
                        Filters = filters,
                        IncludeRebuiltDtos = true
                    }
                }
            };
        }

        /// <summary>
        /// The ids are materialised once with ToList, so Any and the filter see the same snapshot.
        /// A null or empty id set sends no filter at all rather than an empty id filter.
        /// </summary>
        private Job GenerateObjectQueryJob(IEnumerable<Guid> objectIds)
        {
            var idList = objectIds?.ToList();

            // The null test on objectIds comes first, so idList, which is null in that case, is
            // never dereferenced.
            var filters = objectIds == null || !idList.Any()? new ObjectQueryFilter[] { }: new ObjectQueryFilter[]
            {
                new ObjectFilters.IdObjectQueryFilter
                {
                    AllowedIds = idList
                }
            };

            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new ObjectQuery
                    {
                        Filters = filters,
                        IncludeRebuiltDtos = true
                    }
                }
            };
        }

        /// <summary>
        /// Types are reduced to Type.Name, the simple name without namespace. Two types with the
        /// same simple name in different namespaces therefore give the same filter string; for
        /// example, typeof(List&lt;int&gt;) gives "List`1".
        /// </summary>
        private Job GenerateObjectQueryJob(IEnumerable<Type> objectTypes)
        {
            var typeList = objectTypes?.Select(t => t.Name).ToList();

            var filters = objectTypes == null || !typeList.Any() ? new ObjectQueryFilter[] { } : new ObjectQueryFilter[]
            {
                new ObjectFilters.TypeObjectQueryFilter
                {
                    AllowedTypes = typeList
                }
            };

            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new ObjectQuery
                    {
                        Filters = filters,
                        IncludeRebuiltDtos = true
                    }
                }
            };
        }

        /// <summary>
        /// Follows the id and type overloads: null or empty sends no filter, otherwise one state
        /// filter lists the given states.
        /// </summary>
        private Job GenerateObjectQueryJob(IEnumerable<MessageStateType> messageStateTypes)
        {
            var messageStateList = messageStateTypes?.ToList();

            var filters = messageStateTypes == null || !messageStateList.Any() ? new ObjectQueryFilter[] { } : new ObjectQueryFilter[]
            {
                new ObjectFilters.StateObjectQueryFilter
                {
                    AllowedStates = messageStateList
                }
            };

            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new ObjectQuery
                    {
                        Filters = filters,
                        IncludeRebuiltDtos = true
                    }
                }
            };
        }

        /// <summary>
        /// Always sends exactly one filter. The DateTime is passed through unchanged, with no
        /// conversion of its Kind.
        /// </summary>
        private Job GenerateObjectQueryJob(DateTime timestamp)
        {
            var filters = new ObjectQueryFilter[]
            {
                new ObjectFilters.TimestampObjectQueryFilter
                {
                    AfterTimestamp = timestamp
                }
            };

            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new ObjectQuery
                    {
                        Filters = filters,
                        IncludeRebuiltDtos = true
                    }
                }
            };
        }

        /// <summary>
        /// None of the public object-state overloads takes a timeout, so every one of them waits
        /// with the internal default of 0.
        /// </summary>
        public IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStates(
            IEnumerable<ObjectQueryFilter> filters = null)
        {
            return QueryObjectStatesInternal(filters);
        }

        /// <summary>
        /// With no ids the params array is empty, and GenerateObjectQueryJob turns that into a
        /// query without filters.
        /// </summary>
        public IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStates(params Guid[] objectIds)
        {
            return QueryObjectStatesInternal(objectIds);
        }

        public IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStates(params Type[] objectTypes)
        {
            return QueryObjectStatesInternal(objectTypes);
        }

        public IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStates(params MessageStateType[] messageStateTypes)
        {
            return QueryObjectStatesInternal(messageStateTypes);
        }

        public IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStates(DateTime timestamp)
        {
            return QueryObjectStatesInternal(timestamp);
        }

        public async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesAsync(
            IEnumerable<ObjectQueryFilter> filters = null)
        {
            return await QueryObjectStatesInternalAsync(filters);
        }

        public async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesAsync(params Guid[] objectIds)
        {
            return await QueryObjectStatesInternalAsync(objectIds);
        }

        public async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesAsync(params Type[] objectTypes)
        {
            return await QueryObjectStatesInternalAsync(objectTypes);
        }

        public async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesAsync(params MessageStateType[] messageStateTypes)
        {
            return await QueryObjectStatesInternalAsync(messageStateTypes);
        }

        public async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesAsync(DateTime timestamp)
        {
            return await QueryObjectStatesInternalAsync(timestamp);
        }

        /// <summary>
        /// All query wrappers reduce to SubmitQueryJobInternal and then read one property of the
        /// returned cache; for object queries that property is ObjectStates, keyed by Guid.
        /// </summary>
        private IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStatesInternal(
            IEnumerable<ObjectQueryFilter> filters,
            int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateObjectQueryJob(filters), timeout).ObjectStates;
        }

        private IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStatesInternal(
            IEnumerable<Guid> objectIds,
            int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateObjectQueryJob(objectIds), timeout).ObjectStates;
        }

        private IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStatesInternal(
            IEnumerable<Type> objectTypes,
            int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateObjectQueryJob(objectTypes), timeout).ObjectStates;
        }

        private IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStatesInternal(
            IEnumerable<MessageStateType> messageStateType,
            int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateObjectQueryJob(messageStateType), timeout).ObjectStates;
        }

        private IReadOnlyDictionary<Guid, ObjectStateQueryData> QueryObjectStatesInternal(
            DateTime timestamp,
            int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateObjectQueryJob(timestamp), timeout).ObjectStates;
        }

        private async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesInternalAsync(
            IEnumerable<ObjectQueryFilter> filters,
            int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateObjectQueryJob(filters), timeout)).ObjectStates;
        }

        private async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesInternalAsync(
            IEnumerable<Guid> objectIds,
            int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateObjectQueryJob(objectIds), timeout)).ObjectStates;
        }

        private async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesInternalAsync(
            IEnumerable<Type> objectTypes,
            int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateObjectQueryJob(objectTypes), timeout)).ObjectStates;
        }

        private async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesInternalAsync(
            IEnumerable<MessageStateType> messageStateTypes,
            int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateObjectQueryJob(messageStateTypes), timeout)).ObjectStates;
        }

        private async Task<IReadOnlyDictionary<Guid, ObjectStateQueryData>> QueryObjectStatesInternalAsync(
            DateTime timestamp,
            int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateObjectQueryJob(timestamp), timeout)).ObjectStates;
        }

        #endregion

        #region Simulation State Queries

        /// <summary>
        /// A SimulationQuery with no parameters; its answer is read from the cache's
        /// SimulationState property.
        /// </summary>
        private Job GenerateSimulationStateQueryJob()
        {
            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new SimulationQuery()
                }
            };
        }

        public SimulationStateQueryData QuerySimulationState(int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateSimulationStateQueryJob(), timeout).SimulationState;
        }

        public async Task<SimulationStateQueryData> QuerySimulationStateAsync(int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateSimulationStateQueryJob(), timeout)).SimulationState;
        }

        #endregion

        #region Setting State Queries

        /// <summary>
        /// Unlike the object query builders, this one tests the materialised list for null. That is
        /// equivalent, because ToList on a non-null sequence never returns null.
        /// </summary>
        private Job GenerateSettingQueryJob(IEnumerable<string> settingsTypes)
        {
            var settingsTypesList = settingsTypes?.ToList();

            var filters = settingsTypesList == null || !settingsTypesList.Any()? new SettingQueryFilter[] { }: new SettingQueryFilter[]
            {
                new SettingFilters.TypeSettingQueryFilter
                {
                    AllowedTypes = settingsTypesList
                }
            };

            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new SettingQuery
                    {
                        Filters = filters,
                        IncludeRebuiltDtos = true
                    }
                }
            };
        }

        /// <summary>
        /// settingsTypes.Select throws ArgumentNullException if the collection is null, before any
        /// job is built. The string overloads instead accept null as meaning no filter.
        /// </summary>
        public IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>> QuerySettingStates(
            IEnumerable<Type> settingsTypes,
            int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateSettingQueryJob(settingsTypes.Select(s => s.Name)), timeout).SettingState;
        }

        /// <summary>
        /// Passes null, which GenerateSettingQueryJob turns into a setting query with no type
        /// filter.
        /// </summary>
        public IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>> QuerySettingStates(int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateSettingQueryJob(null), timeout).SettingState;
        }

        public IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>> QuerySettingStates(
            int timeout,
            params Type[] settingsTypes)
        {
            return SubmitQueryJobInternal(
                GenerateSettingQueryJob(settingsTypes.Select(s => s.Name)),
                timeout).SettingState;
        }

        public async Task<IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>>> QuerySettingStatesAsync(
            IEnumerable<Type> settingsTypes,
            int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(
                GenerateSettingQueryJob(settingsTypes.Select(s => s.Name)),
                timeout)).SettingState;
        }

        public async Task<IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>>> QuerySettingStatesAsync(
            int timeout,
            params Type[] settingsTypes)
        {
            return (await SubmitQueryJobInternalAsync(
                GenerateSettingQueryJob(settingsTypes.Select(s => s.Name)),
                timeout)).SettingState;
        }

        /// <summary>
        /// Names given as strings are sent unchanged, while the Type overloads send Type.Name
        /// instead.
        /// </summary>
        public IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>> QuerySettingStates(
            IEnumerable<string> settingsTypes,
            int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateSettingQueryJob(settingsTypes), timeout).SettingState;
        }

        public IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>> QuerySettingStates(
            int timeout = 0,
            params string[] settingsTypes)
        {
            return SubmitQueryJobInternal(GenerateSettingQueryJob(settingsTypes), timeout).SettingState;
        }

        public async Task<IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>>> QuerySettingStatesAsync(
            IEnumerable<string> settingsTypes,
            int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateSettingQueryJob(settingsTypes), timeout)).SettingState;
        }

        public async Task<IReadOnlyDictionary<string, ICollection<SimulationSettingQueryData>>> QuerySettingStatesAsync(
            int timeout = 0,
            params string[] settingsTypes)
        {
            return (await SubmitQueryJobInternalAsync(GenerateSettingQueryJob(settingsTypes), timeout)).SettingState;
        }

        #endregion

        #region Contact Queries

        /// <summary>
        /// A null bodyLocations is passed through as a null SearchLocation.
        /// </summary>
        private Job GenerateContactQueryJob(Location bodyLocations)
        {
            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new ContactQuery
                    {
                        SearchLocation = bodyLocations
                    }
                }
            };
        }

        public ContactPairQueryData QueryContacts(int timeout = 0, Location bodyLocations = null)
        {
            return SubmitQueryJobInternal(GenerateContactQueryJob(bodyLocations), timeout).ContactPairs;
        }

        public async Task<ContactPairQueryData> QueryContactsAsync(int timeout = 0, Location bodyLocations = null)
        {
            return (await SubmitQueryJobInternalAsync(GenerateContactQueryJob(bodyLocations), timeout))
                .ContactPairs;
        }

        #endregion

        #region Region Interface Queries

        /// <summary>
        /// The parameter order here is (bodyLocations, tolerance), the reverse of the public
        /// QueryRegionInterfaces signature; the callers swap the arguments when forwarding them.
        /// </summary>
        private Job GenerateRegionInterfaceQueryJob(Location bodyLocations, ValueAndUnit tolerance)
        {
            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new RegionInterfaceQuery
                    {
                        Tolerance = tolerance,
                        SearchLocation = bodyLocations
                    }
                }
            };
        }

        /// <summary>
        /// Both tolerance and bodyLocations may be left null; they are then copied into the query
        /// as null.
        /// </summary>
        public RegionInterfacePairQueryData QueryRegionInterfaces(int timeout = 0, ValueAndUnit tolerance = null, Location bodyLocations = null)
        {
            return SubmitQueryJobInternal(GenerateRegionInterfaceQueryJob(bodyLocations, tolerance), timeout)
                .RegionInterfacePairs;
        }

        public async Task<RegionInterfacePairQueryData> QueryRegionInterfacesAsync(int timeout = 0, ValueAndUnit tolerance = null, Location bodyLocations = null)
        {
            return (await SubmitQueryJobInternalAsync(
                GenerateRegionInterfaceQueryJob(bodyLocations, tolerance),
                timeout)).RegionInterfacePairs;
        }

        #endregion

        #region Mesh Queries

        private Job GenerateMeshQueryJob()
        {
            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new MeshQuery()
                }
            };
        }

        public MeshStatisticsQueryData QueryMeshStatistics(int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateMeshQueryJob(), timeout).MeshStatistics;
        }

        public async Task<MeshStatisticsQueryData> QueryMeshStatisticsAsync(int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateMeshQueryJob(), timeout)).MeshStatistics;
        }

        #endregion

        #region Geometry Queries

        private Job GenerateGeometryQueryJob()
        {
            return new Job
            {
                ContextId = SimulationId,
                Queries = new List<ArtemisQuery>
                {
                    new GeometryQuery()
                }
            };
        }

        public GeometryStatisticsQueryData QueryGeometryStatistics(int timeout = 0)
        {
            return SubmitQueryJobInternal(GenerateGeometryQueryJob(), timeout).GeometryStatistics;
        }

        public async Task<GeometryStatisticsQueryData> QueryGeometryStatisticsAsync(int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateGeometryQueryJob(), timeout)).GeometryStatistics;
        }

        #endregion

        #region Results Available Query

        /// <summary>
        /// AvailableResultsQuery keys on ObjectId, whereas AvailableRapidResultsQuery below sends
        /// the same Guid as PhysicsRegion.
        /// </summary>
        private Job GenerateResultsAvailableQueryJob(Guid objectId)
        {
            return new Job
            {
                ContextId = SimulationId,
                Queries = new ArtemisQuery[]
                {
                    new AvailableResultsQuery
                    {
                        ObjectId = objectId
                    }
                }
            };
        }

        private Job GenerateRapidResultsAvailableQueryJob(Guid objectId)
        {
            return new Job
            {
                ContextId = SimulationId,
                Queries = new ArtemisQuery[]
                {
                    new AvailableRapidResultsQuery
                    {
                        PhysicsRegion = objectId
                    }
                }
            };
        }

        /// <summary>
        /// Query which variables are available for plotting a point history.
        /// </summary>
        public RapidResultSummaryData QueryAvailableRapidResultsVariables(Guid objectId, int timeout = 0)
        {
            // The answer is taken from ObjectStates rather than from a dedicated cache property.
            // The first entry whose value is a ResultStateQueryData with a RapidResultSummaryData
            // summary is used; with several matches, the dictionary's enumeration order decides.
            // When none matches, FirstOrDefault yields a default pair whose Value is null, the as
            // cast gives null, and the method returns null instead of throwing.
            return (SubmitQueryJobInternal(GenerateRapidResultsAvailableQueryJob(objectId), timeout)
                .ObjectStates
                .FirstOrDefault(x => x.Value is ResultStateQueryData d && d.Summary is RapidResultSummaryData)
                .Value as ResultStateQueryData)?.Summary as RapidResultSummaryData;
        }

        public async Task<RapidResultSummaryData> QueryAvailableRapidResultsVariablesAsync(
            Guid objectId,
            int timeout = 0)
        {
            // Same extraction as the blocking version, applied to the awaited cache, and it also
            // returns null when no entry matches.
            return ((await SubmitQueryJobInternalAsync(GenerateRapidResultsAvailableQueryJob(objectId), timeout))
                .ObjectStates
                .FirstOrDefault(x => x.Value is ResultStateQueryData d && d.Summary is RapidResultSummaryData)
                .Value as ResultStateQueryData)?.Summary as RapidResultSummaryData;
        }
        
        /// <summary>
        /// Query which variables are available for plotting point histories.
        /// </summary>
        public ResultsVariablesData QueryAvailableResultsVariables(Guid objectId, int timeout = 0)
        {
            // Unlike the rapid variant, the answer here is read from the cache's
            // ResultsVariableData property.
            return SubmitQueryJobInternal(GenerateResultsAvailableQueryJob(objectId), timeout).ResultsVariableData;
        }

        /// <summary>
        /// Query which variables are available for plotting point histories.
        /// </summary>
        public async Task<ResultsVariablesData> QueryAvailableResultsVariablesAsync(Guid objectId, int timeout = 0)
        {
            return (await SubmitQueryJobInternalAsync(GenerateResultsAvailableQueryJob(objectId), timeout))
                .ResultsVariableData;
        }

        #endregion

        #region Internal Utilities

        private async Task<AimSimulationStateCache> SubmitQueryJobInternalAsync(Job job, int timeout)
        {
            // A caller-set TransactionId is kept; otherwise a new Guid is made. For example, a job
            // from GenerateMeshQueryJob has an empty id and gets a new one. Writing it back to the
            // job makes SubmitJobAsync wait on the same id the cache is registered under.
            var transactionId = job.TransactionId == Guid.Empty ? Guid.NewGuid() : job.TransactionId;

            job.TransactionId = transactionId;
            job.ContextId = SimulationId;

            var cache = new AimSimulationStateCache();
            // The cache has to be registered before the job is sent. An answer arriving before
            // this line would find no entry in UpdateFromQuery and be lost. The indexer replaces
            // any earlier entry with the same id.
            _stateCache[transactionId] = cache;

            try
            {
                await SubmitJobAsync(job, timeout);
            }
            finally
            {
                // Once the job's final status has arrived, or the submit has failed, later
                // messages with this id are no longer collected. The caller keeps the filled cache.
                _stateCache.Remove(transactionId);
            }

            // Returned even if some typed properties were never filled; the wrappers then read
            // whatever the cache holds for them.
            return cache;
        }

        /// <summary>
        /// Blocking twin of SubmitQueryJobInternalAsync, with the same id reuse, the same
        /// registration before sending and the same cleanup.
        /// </summary>
        private AimSimulationStateCache SubmitQueryJobInternal(Job job, int timeout)
        {
            var transactionId = job.TransactionId == Guid.Empty ? Guid.NewGuid() : job.TransactionId;

            job.TransactionId = transactionId;
            job.ContextId = SimulationId;

            var cache = new AimSimulationStateCache();
            _stateCache[transactionId] = cache;

            try
            {
                SubmitJob(job, timeout);
            }
            finally
            {
                // Removal runs on success, timeout and error alike. On the exception paths the
                // exception propagates after removal, so no cache is returned.
                _stateCache.Remove(transactionId);
            }

            return cache;
        }

        #endregion

        #endregion

        #region Core internal

        /// <summary>
        /// Writes the id chosen by SubmitOperationInternal into the job before sending, so the id
        /// sent to the server matches the id registered for the wait, even when the job arrived
        /// with an empty TransactionId.
        /// </summary>
        private void PerformJobSubmissionOperation(Job job, Guid transactionId)
        {
            job.TransactionId = transactionId;
            job.ContextId = SimulationId;

            // A failed service reply becomes an exception here, which propagates out of
            // SubmitOperationInternal before any waiting starts.
            ReturnMessageUtil.ThrowOnFailure(
                _servicesConnection.PerformSimulationOperation(service => service.SubmitJob(job)));
        }

        /// <summary>
        /// Public entry point for any prebuilt Job. The job's own TransactionId becomes the wait
        /// id, and an empty one is replaced inside SubmitOperationInternal.
        /// </summary>
        public AimSimulation SubmitJob(Job job, int timeout = 0)
        {
            return SubmitOperationInternal(id => PerformJobSubmissionOperation(job, id), timeout, job.TransactionId);
        }

        public async Task<AimSimulation> SubmitJobAsync(Job job, int timeout = 0)
        {
            return await SubmitOperationInternalAsync(
                id => PerformJobSubmissionOperation(job, id),
                timeout,
                job.TransactionId);
        }

        #endregion

        /// <summary>
        /// Unlike job submission, the transaction id is handed to the service call as an argument
        /// rather than stored in a job.
        /// </summary>
        private void PerformSaveSolverFilesOperation(SolverFilesOptions options, Guid transactionId)
        {
            ReturnMessageUtil.ThrowOnFailure(
                _servicesConnection.PerformSimulationOperation(service =>
                    service.SaveSolverFiles(options, transactionId)));
        }

        /// <summary>
        /// Always passes a new Guid, so the empty-id branch in SubmitOperationInternal never
        /// applies here.
        /// </summary>
        public AimSimulation SaveSolverFiles(SolverFilesOptions options, int timeout = 0)
        {
            return SubmitOperationInternal(
                id => PerformSaveSolverFilesOperation(options, id),
                timeout,
                Guid.NewGuid());
        }

        public async Task<AimSimulation> SaveSolverFilesAsync(SolverFilesOptions options, int timeout = 0)
        {
            return await SubmitOperationInternalAsync(
                id => PerformSaveSolverFilesOperation(options, id),
                timeout,
                Guid.NewGuid());
        }

        /// <summary>
        /// The order of steps matters. The Deleted check comes first, so nothing is sent for a
        /// deleted simulation. Next the id is fixed, then the wait is registered, and only then
        /// does the action run, so the wait object already exists when the request goes out.
        /// </summary>
        private async Task<AimSimulation> SubmitOperationInternalAsync(
            Action<Guid> action,
            int timeout,
            Guid transactionId)
        {
            if (Deleted) throw new SimulationDeletedException();

            if (transactionId == Guid.Empty) transactionId = Guid.NewGuid();

            var messageEvent = _messageClient.RegisterForWait(transactionId);

            action(transactionId);

            // A timeout of zero or less is passed to the wait as 0, and any positive value is
            // passed as given; for example, -5 waits with 0 and 3000 waits with 3000. A false
            // result means no final status for this transaction was signalled within that wait.
            var finished = timeout <= 0
                ? await messageEvent.WaitOneAsync(0)
                : await messageEvent.WaitOneAsync(timeout);

            if (!finished) throw new OperationTimeoutException();

            // A finished wait can still be a failure. An Error status becomes an
            // OperationAbortedException carrying the first entry of the status's Messages, or that
            // entry type's default when the list is empty.
            if (messageEvent.StatusMessage?.Status == MessageType.Error)
                throw new OperationAbortedException(messageEvent.StatusMessage?.Messages.FirstOrDefault());

            // Returns the same instance so calls can be chained, for example
            // SetGeometry(path).Solve().
            return this;
        }

        /// <summary>
        /// Blocking twin of SubmitOperationInternalAsync, following the same order: Deleted check,
        /// id, wait registration, action, wait.
        /// </summary>
        private AimSimulation SubmitOperationInternal(Action<Guid> action, int timeout, Guid transactionId)
        {
            if (Deleted) throw new SimulationDeletedException();

            if (transactionId == Guid.Empty) transactionId = Guid.NewGuid();

            var messageEvent = _messageClient.RegisterForWait(transactionId);

            action(transactionId);

            // Uses the same timeout mapping as the async version; WaitOne blocks the calling
            // thread for up to that long.
            if (timeout <= 0 ? !messageEvent.WaitOne(0) : !messageEvent.WaitOne(timeout))
                throw new OperationTimeoutException();

            if (messageEvent.StatusMessage?.Status == MessageType.Error)
                throw new OperationAbortedException(messageEvent.StatusMessage?.Messages.FirstOrDefault());

            return this;
        }

        // Used internally when deleting the object before the object has beem informed that it has been deleted
        internal void SetAsDeleted()
        {
            // After this, every method that goes through SubmitOperationInternal or its async twin
            // throws, which covers all job, query and SaveSolverFiles calls. PauseSolve and
            // StopSolve still reach the service, and the message handlers stay attached.
            Deleted = true;
        }
    }
}
