// Stand-in of the AIM service: an in-process AIM session. It keeps the simulations, runs the
// jobs in order and answers the queries from what it holds; it has no geometry kernel, mesher
// or solver, so meshing and solving only mark the simulation and report progress.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Data.Messages.StatusMessages;
using Melmedex.Artemis.Contracts.Data.Objects;
using Melmedex.Artemis.Contracts.Data.Queries;
using Melmedex.Artemis.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Contracts.Data.Returns;
using Melmedex.Artemis.Contracts.Data.Returns.Operations;
using Melmedex.Artemis.Contracts.Data.Returns.Queries;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Client.ServiceConnections;
using Melmedex.Artemis.Simulation.Client.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Geometry;
using Melmedex.Artemis.Simulation.Contracts.Data.Jobs;
using Melmedex.Artemis.Simulation.Contracts.Data.Messages;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Returns.Queries;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Melmedex.Artemis.Simulation.Contracts.Services;

namespace Melmedex.Artemis.Simulation.Client.Mock
{
    /// <summary>
    /// One client's view of an in-process AIM session; every client of a session shares its state.
    /// </summary>
    internal class MockAimSession : IAimSimulationService, IAimSessionService
    {
        private static readonly Dictionary<string, SessionState> _sessions = new Dictionary<string, SessionState>();

        private readonly SessionState _state;
        private readonly AimServicesMessageClient _client;

        private MockAimSession(SessionState state, AimServicesMessageClient client)
        {
            _state = state;
            _client = client;
        }

        #region session registry

        /// <summary>
        /// Starts a session secured by <paramref name="certificate"/> and returns its URI.
        /// </summary>
        public static string Start(X509Certificate2 certificate, bool interactive)
        {
            var state = new SessionState
            {
                Uri = $"mock://localhost/{Guid.NewGuid():N}",
                Thumbprint = certificate.Thumbprint,
                Interactive = interactive
            };
            lock (_sessions)
            {
                _sessions[state.Uri] = state;
            }

            return state.Uri;
        }

        /// <summary>
        /// Joins the session running under <paramref name="uri"/>, whose messages then go to <paramref name="client"/>.
        /// </summary>
        public static MockAimSession Join(string uri, X509Certificate2 certificate, AimServicesMessageClient client)
        {
            SessionState state;
            lock (_sessions)
            {
                if (!_sessions.TryGetValue(uri, out state))
                {
                    throw new InvalidOperationException($"No AIM session is running at {uri}");
                }
            }

            if (state.Thumbprint != certificate.Thumbprint)
            {
                throw new InvalidCredentialException("The certificate is not the session's");
            }

            lock (state)
            {
                state.Clients.Add(client);
            }

            return new MockAimSession(state, client);
        }

        /// <summary>
        /// Ends the session: every later call of its clients throws.
        /// </summary>
        public void End()
        {
            lock (_state)
            {
                _state.Ended = true;
            }

            lock (_sessions)
            {
                _sessions.Remove(_state.Uri);
            }
        }

        #endregion

        #region IAimSessionService

        public void Ping()
        {
            lock (_state)
            {
                CheckRunning();
            }
        }

        public string GetLoggingUri()
        {
            lock (_state)
            {
                CheckRunning();
                return _state.Uri + "/log";
            }
        }

        public IEnumerable<Guid> GetAvailableSimulations()
        {
            lock (_state)
            {
                CheckRunning();
                return _state.Simulations.Keys.ToList();
            }
        }

        public ReturnMessage SaveProject(SaveOperation operation, Guid transactionId)
        {
            lock (_state)
            {
                CheckRunning();
                var path = string.IsNullOrEmpty(operation.Path) ? _state.LastSavePath : operation.Path;
                if (path == null)
                {
                    return Failure("The project has not been saved before");
                }

                try
                {
                    File.Delete(path);
                    DtoUtil.ExportSimulationFiles(_state.Simulations.Select(s => s.Value.ToPackage(s.Key)).ToList(), path);
                }
                catch (Exception e)
                {
                    return Failure(e.Message);
                }

                _state.LastSavePath = path;
                return CompleteSessionOperation(transactionId);
            }
        }

        public ReturnMessage LoadProject(LoadOperation operation, Guid transactionId)
        {
            lock (_state)
            {
                CheckRunning();
                var folder = Directory.CreateTempSubdirectory("Artemis").FullName;
                List<AimSimulationPackage> packages;
                try
                {
                    var path = operation.Path;
                    if (operation is ProjectUnarchive unarchive)
                    {
                        File.Copy(path, unarchive.UnarchivedProjectPath, true);
                        path = unarchive.UnarchivedProjectPath;
                    }

                    ZipFile.ExtractToDirectory(path, folder);
                    packages = Directory.GetFiles(folder, "simulation_*.json")
                        .Select(file => DtoUtil.LoadFromJsonFile<AimSimulationPackage>(file)).ToList();
                }
                catch (Exception e)
                {
                    return Failure(e.Message);
                }

                _state.Simulations.Clear();
                foreach (var package in packages)
                {
                    if (package.Geometry != null)
                    {
                        package.Geometry.Path = Path.Combine(folder, package.Geometry.Path);
                    }

                    _state.Simulations[package.SimulationId] = new SimulationState();
                    Run(package.ToJob());
                }

                return CompleteSessionOperation(transactionId);
            }
        }

        public ReturnMessage RunScript(Script script, Guid transactionId)
        {
            lock (_state)
            {
                CheckRunning();
                return File.Exists(script.Path)
                    ? CompleteSessionOperation(transactionId)
                    : Failure($"The script {script.Path} does not exist");
            }
        }

        public GraphicsServiceQueryReturn GetGraphicsServiceEndpoints()
        {
            lock (_state)
            {
                CheckRunning();
                return !_state.Interactive ? null : new GraphicsServiceQueryReturn
                {
                    ScenegraphKeys = _state.Simulations.Keys.Select(id => id.ToString()).ToList(),
                    ScenegraphSuppliers = new[] { _state.Uri }
                };
            }
        }

        #endregion

        #region IAimSimulationService

        public void SubscribeToMessages(Guid simulationId)
        {
            lock (_state)
            {
                CheckRunning();
                if (!_state.Subscribers.TryGetValue(simulationId, out var subscribers))
                {
                    _state.Subscribers[simulationId] = subscribers = new HashSet<AimServicesMessageClient>();
                }

                subscribers.Add(_client);
            }
        }

        public ReturnMessage CreateSimulation(Guid simulationId, AimSimulationOptions options, bool subscribe, Guid transactionId)
        {
            lock (_state)
            {
                CheckRunning();
                if (_state.Simulations.ContainsKey(simulationId))
                {
                    return Failure($"A simulation {simulationId} exists already");
                }

                _state.Simulations[simulationId] = new SimulationState { Options = options };
                return CompleteSimulationOperation(transactionId, simulationId, SimulationOperationReturn.Type.Create);
            }
        }

        public ReturnMessage DeleteSimulation(Guid simulationId, Guid transactionId)
        {
            lock (_state)
            {
                CheckRunning();
                if (!_state.Simulations.Remove(simulationId))
                {
                    return Failure($"There is no simulation {simulationId}");
                }

                return CompleteSimulationOperation(transactionId, simulationId, SimulationOperationReturn.Type.Delete);
            }
        }

        public ReturnMessage SubmitJob(Job job)
        {
            lock (_state)
            {
                CheckRunning();
                if (!_state.Simulations.ContainsKey(job.ContextId))
                {
                    return Failure($"There is no simulation {job.ContextId}");
                }

                _state.Queue.Add(job);
                RunNextJob();
                return new ReturnMessage { OperationStatus = ReturnCode.Success };
            }
        }

        public ReturnMessage SaveSolverFiles(SolverFilesOptions options, Guid transactionId)
        {
            lock (_state)
            {
                CheckRunning();
                return CompleteSessionOperation(transactionId);
            }
        }

        public SolveControlReturn PauseSolve(Guid simulationId)
        {
            return ControlSolve(simulationId);
        }

        public SolveControlReturn StopSolve(Guid simulationId)
        {
            return ControlSolve(simulationId);
        }

        public QueuedJobsQueryReturn QueryQueuedJobs()
        {
            lock (_state)
            {
                CheckRunning();
                return new QueuedJobsQueryReturn
                {
                    QueuedJobIds = _state.Queue.Select(job => job.TransactionId).ToList(),
                    RunningJobId = _state.RunningJobId
                };
            }
        }

        public void PauseJobExecution()
        {
            lock (_state)
            {
                CheckRunning();
                _state.Paused = true;
            }
        }

        public void ResumeJobExecution()
        {
            lock (_state)
            {
                CheckRunning();
                _state.Paused = false;
                RunNextJob();
            }
        }

        #endregion

        #region jobs

        /// <summary>
        /// Starts the first queued job unless the queue is paused or a job is running; called under the lock.
        /// </summary>
        private void RunNextJob()
        {
            if (_state.Paused || _state.RunningJobId != Guid.Empty || _state.Queue.Count == 0)
            {
                return;
            }

            var job = _state.Queue[0];
            _state.Queue.RemoveAt(0);
            _state.RunningJobId = job.TransactionId;
            Task.Run(() =>
            {
                lock (_state)
                {
                    if (!_state.Ended)
                    {
                        var completion = Run(job);
                        SendToSubscribers(job.ContextId, client => client.OnSimulationMessageReceived(completion));
                    }

                    _state.RunningJobId = Guid.Empty;
                    RunNextJob();
                }
            });
        }

        /// <summary>
        /// Applies a job to its simulation and returns its completion; called under the lock.
        /// </summary>
        private StatusMessage Run(Job job)
        {
            if (!_state.Simulations.TryGetValue(job.ContextId, out var simulation))
            {
                return Completion(new StatusMessage(), job, MessageType.Failed, $"The simulation {job.ContextId} was deleted");
            }

            simulation.Options = job.SimulationOptions ?? simulation.Options;
            if (job.GeometryImport != null)
            {
                if (job.GeometryImport is GeometryFileImport file && !File.Exists(file.Path))
                {
                    return Completion(new StatusMessage(), job, MessageType.Failed, $"The geometry file {file.Path} does not exist");
                }

                simulation.Geometry = job.GeometryImport;
                simulation.Meshed = false;
            }

            var now = DateTime.UtcNow;
            var objects = Enumerable.Empty<ArtemisObjectDto>()
                .Concat(job.PhysicsBoundaries ?? Enumerable.Empty<ArtemisObjectDto>())
                .Concat(job.PhysicsRegions ?? Enumerable.Empty<ArtemisObjectDto>())
                .Concat(job.AuxiliaryDefinitions ?? Enumerable.Empty<ArtemisObjectDto>())
                .Concat(job.ResultDefinitions ?? Enumerable.Empty<ArtemisObjectDto>());
            foreach (var dto in objects)
            {
                simulation.Objects[dto.ObjectId] = (dto, now);
            }

            foreach (var objectId in job.ObjectsToDelete ?? Enumerable.Empty<Guid>())
            {
                simulation.Objects.Remove(objectId);
            }

            simulation.Fidelity = job.SolutionFidelity ?? simulation.Fidelity;
            var settings = (job.SimulationSettings ?? Enumerable.Empty<ArtemisSettingDto>())
                .Concat(job.PostSettings ?? Enumerable.Empty<ArtemisSettingDto>());
            foreach (var setting in settings)
            {
                simulation.Settings[setting.GetType().Name] = setting;
            }

            if (job.EvaluateOperation != null)
            {
                if (simulation.Geometry == null)
                {
                    return Completion(new StatusMessage(), job, MessageType.Failed, $"{job.EvaluateOperation} needs a geometry");
                }

                if (job.EvaluateOperation == EvaluateOperation.Solve)
                {
                    ReportSolveProgress(job);
                }

                simulation.Meshed = true;
            }

            // The post operations have nothing to evaluate without a solver.
            if (job.Queries == null)
            {
                return Completion(new StatusMessage(), job, MessageType.Completed);
            }

            return Completion(new QueryStatusMessage
            {
                QueriedData = job.Queries.SelectMany(query => Answer(simulation, query)).ToList()
            }, job, MessageType.Completed);
        }

        private void ReportSolveProgress(Job job)
        {
            var operationMessages = new OperationMessage[]
            {
                new AimOperationProgressMessage { ContextId = job.ContextId },
                new TranscriptMessage { ContextId = job.ContextId },
                new MonitoredValueMessage { ContextId = job.ContextId }
            };
            var progress = Completion(new ProgressStatusMessage(), job, MessageType.Progress, "Solving");
            SendToSubscribers(job.ContextId, client =>
            {
                foreach (var message in operationMessages)
                {
                    client.OnOperationMessageReceived(message);
                }

                client.OnSimulationMessageReceived(progress);
            });
        }

        private static IEnumerable<QueryData> Answer(SimulationState simulation, ArtemisQuery query)
        {
            switch (query)
            {
                case ObjectQuery objectQuery:
                    return simulation.Objects
                        .Where(o => (objectQuery.Filters ?? Enumerable.Empty<ObjectQueryFilter>()).All(filter => Passes(filter, o.Key, o.Value.Dto, o.Value.Set)))
                        .Select(o => new ObjectStateQueryData { ObjectId = o.Key, ObjectDto = objectQuery.IncludeRebuiltDtos ? o.Value.Dto : null })
                        .ToList();
                case SettingQuery settingQuery:
                    var typeFilters = (settingQuery.Filters ?? Enumerable.Empty<SettingQueryFilter>()).OfType<SettingFilters.TypeSettingQueryFilter>();
                    return simulation.Settings
                        .Where(s => typeFilters.All(filter => filter.AllowedTypes.Contains(s.Key)))
                        .Select(s => new SimulationSettingQueryData { SettingsType = s.Key, SettingsDto = settingQuery.IncludeRebuiltDtos ? s.Value : null })
                        .ToList();
                case SimulationQuery _:
                    return new[] { new SimulationStateQueryData { SimulationOptions = simulation.Options } };
                case GeometryQuery _ when simulation.Geometry is GeometryFileImport file:
                    return new[] { new GeometryStatisticsQueryData { GeometrySourceUri = new Uri(Path.GetFullPath(file.Path)).AbsoluteUri } };
                case MeshQuery _ when simulation.Meshed:
                    return new[] { new MeshStatisticsQueryData() };
                case AvailableRapidResultsQuery rapidResultsQuery
                    when simulation.Objects.TryGetValue(rapidResultsQuery.PhysicsRegion, out var region) && region.Dto is PhysicsRegionDto:
                    return new[] { new ResultStateQueryData { ObjectId = rapidResultsQuery.PhysicsRegion, Summary = new RapidResultSummaryData() } };
                case ContactQuery _:
                    return new[] { new ContactPairQueryData() };
                case RegionInterfaceQuery _:
                    return new[] { new RegionInterfacePairQueryData() };
                case AvailableResultsQuery _:
                    return new[] { new ResultsVariablesData() };
                default:
                    return Enumerable.Empty<QueryData>();
            }
        }

        private static bool Passes(ObjectQueryFilter filter, Guid objectId, ArtemisObjectDto dto, DateTime set)
        {
            switch (filter)
            {
                case ObjectFilters.IdObjectQueryFilter idFilter:
                    return idFilter.AllowedIds.Contains(objectId);
                case ObjectFilters.TypeObjectQueryFilter typeFilter:
                    return typeFilter.AllowedTypes.Contains(dto.GetType().Name);
                case ObjectFilters.StateObjectQueryFilter stateFilter:
                    return stateFilter.AllowedStates.Contains(MessageStateType.Valid);
                case ObjectFilters.TimestampObjectQueryFilter timestampFilter:
                    return set > timestampFilter.AfterTimestamp.ToUniversalTime();
                default:
                    return true;
            }
        }

        #endregion

        #region messages

        private void CheckRunning()
        {
            if (_state.Ended)
            {
                throw new InvalidOperationException($"The AIM session at {_state.Uri} has ended");
            }
        }

        private SolveControlReturn ControlSolve(Guid simulationId)
        {
            lock (_state)
            {
                CheckRunning();
                var known = _state.Simulations.ContainsKey(simulationId);
                return new SolveControlReturn
                {
                    OperationStatus = known ? ReturnCode.Success : ReturnCode.Failure,
                    Messages = known ? new string[0] : new[] { $"There is no simulation {simulationId}" }
                };
            }
        }

        private static ReturnMessage Failure(string message)
        {
            return new ReturnMessage { OperationStatus = ReturnCode.Failure, Messages = new[] { message } };
        }

        private static TMessage Completion<TMessage>(TMessage message, Job job, MessageType status, params string[] texts)
            where TMessage : StatusMessage
        {
            message.ContextId = job.ContextId;
            message.TransactionId = job.TransactionId;
            message.Status = status;
            message.Messages = texts;
            return message;
        }

        private ReturnMessage CompleteSessionOperation(Guid transactionId, params ReturnMessage[] operationStates)
        {
            var message = new ProgressStatusMessage
            {
                TransactionId = transactionId,
                Status = MessageType.Completed,
                Messages = new string[0],
                OperationStates = operationStates
            };
            foreach (var client in _state.Clients)
            {
                client.OnSessionMessageReceived(message);
            }

            return new ReturnMessage { OperationStatus = ReturnCode.Success };
        }

        private ReturnMessage CompleteSimulationOperation(Guid transactionId, Guid simulationId, SimulationOperationReturn.Type operation)
        {
            return CompleteSessionOperation(transactionId, new SimulationOperationReturn
            {
                OperationStatus = ReturnCode.Success,
                Operation = operation,
                ContextId = simulationId
            });
        }

        private void SendToSubscribers(Guid simulationId, Action<AimServicesMessageClient> send)
        {
            if (_state.Subscribers.TryGetValue(simulationId, out var subscribers))
            {
                foreach (var client in subscribers)
                {
                    send(client);
                }
            }
        }

        #endregion

        #region state

        /// <summary>
        /// What the clients of one session share.
        /// </summary>
        private class SessionState
        {
            public string Uri;
            public string Thumbprint;
            public bool Interactive;
            public bool Ended;
            public bool Paused;
            public string LastSavePath;
            public Guid RunningJobId;
            public readonly List<Job> Queue = new List<Job>();
            public readonly HashSet<AimServicesMessageClient> Clients = new HashSet<AimServicesMessageClient>();
            public readonly Dictionary<Guid, HashSet<AimServicesMessageClient>> Subscribers = new Dictionary<Guid, HashSet<AimServicesMessageClient>>();
            public readonly Dictionary<Guid, SimulationState> Simulations = new Dictionary<Guid, SimulationState>();
        }

        /// <summary>
        /// What a session holds of one simulation.
        /// </summary>
        private class SimulationState
        {
            public AimSimulationOptions Options;
            public AimGeometryDto Geometry;
            public SolutionFidelity? Fidelity;
            public bool Meshed;
            public readonly Dictionary<Guid, (ArtemisObjectDto Dto, DateTime Set)> Objects = new Dictionary<Guid, (ArtemisObjectDto Dto, DateTime Set)>();
            public readonly Dictionary<string, ArtemisSettingDto> Settings = new Dictionary<string, ArtemisSettingDto>();

            public AimSimulationPackage ToPackage(Guid simulationId)
            {
                return new AimSimulationPackage
                {
                    SimulationId = simulationId,
                    Objects = Objects.Values.Select(o => o.Dto).ToList(),
                    Settings = Settings.Values.ToList(),
                    SimulationOptions = Options,
                    Geometry = Geometry as GeometryFileImport
                };
            }
        }

        #endregion
    }
}
