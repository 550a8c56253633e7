using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Data.Messages.StatusMessages;
using Melmedex.Artemis.Contracts.Data.Returns;
using Melmedex.Artemis.Contracts.Data.Returns.Operations;
using Melmedex.Artemis.Contracts.Data.Returns.Queries;
using Melmedex.Artemis.Simulation.Client.Exceptions;
using Melmedex.Artemis.Simulation.Client.ServiceConnections;
using Melmedex.Artemis.Simulation.Client.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Returns.Queries;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Melmedex.Artemis.Simulation.Contracts.Services;
using System.Security.Cryptography.X509Certificates;

namespace Melmedex.Artemis.Simulation.Client
{
    /// <summary>
    /// Represents the main entry point for using Melmedex ARTEMIS services. It provides the execution support annd object model for building ARTEMIS simulations. 
    /// </summary>
    /// <remarks>
    /// This object provides a .NET interface for executing Melmedex ARTEMIS simulations. After starting an ARTEMIS product session, initialize your ARTEMIS project 
    /// and simulation within this object. From here, the simulation is built, configured, and executed. 
    /// </remarks>
    /// 
    public class ArtemisAim : IDisposable
    {
        /// <summary>
        /// Represents the method which responds to the <see cref="OnConnectionLost" /> event. This delegate specifies the object of reconnect attempts and defines
        /// the function to execute.
        /// </summary>
        /// <param name="reconnectTries">Specifies the number of reconnect attempts.</param>
        public delegate bool ConnectionLostDelegate(int reconnectTries);

        /// <summary>
        /// Represents the method that responds to the <see cref="OnSimulationCreated" /> event. This delegate specifies the object of simulation
        /// and defines the function to execute.
        /// </summary>
        /// <param name="simulation">Specifies the instance of the simulation that was created.</param>
        public delegate void SimulationCreatedDelegate(AimSimulation simulation);
        /// <summary>
        /// Represents the method that responds to the <see cref="OnSimulationDeleted" /> event. This delegate specifies the object of the simulation
        /// and defines the function to execute.
        /// </summary>
        /// <param name="simulation">Specifies the instance of the simulation that was deleted.</param>
        public delegate void SimulationDeletedDelegate(AimSimulation simulation);

        /// <summary>
        /// Cache of simulation wrappers keyed by SimulationId. All access goes through
        /// _simulationsLock because session message handlers update it from other threads.
        /// </summary>
        private readonly IDictionary<Guid, AimSimulation> _simulations = new Dictionary<Guid, AimSimulation>();
        private readonly ServiceConnectionFactoryRepository _servicesConnectionFactoryRepo = new ServiceConnectionFactoryRepository();
        private AimServicesConnection _servicesConnection;
        private readonly object _simulationsLock = new object();

        private bool _disposed;

        /// <summary>
        /// Gets a value that indicates if the ARTEMIS session and service to endpoint connection are active.
        /// </summary>
        public Boolean ConnectionActive => _servicesConnection != null && !_servicesConnection.ConnectionLost;

        /// <summary>
        /// Gets the connection Uri associated with ARTEMIS services to endpoints. 
        /// </summary>
        public String ConnectionUri => _servicesConnection.Uri;

        /// <summary>
        /// Gets the URI associated with the ARTEMIS session logging service. 
        /// This allows access to session logs by connecting to the Uri, independent of ARTEMIS client access. 
        /// </summary>
        public String LoggingUri => _servicesConnection.PerformSessionOperation(service => service.GetLoggingUri());

        /// <summary>
        /// Responds to the event of the ARTEMIS connection being lost. This method calls the delegate specified in the <c>OnConnectionLostDelegate</c>. 
        /// </summary>
        public event ConnectionLostDelegate OnConnectionLost;

        /// <summary>
        /// Responds to the event of a simulation being created. This method calls the delegate specified in the <c>SimulationCreatedDelegate</c>.
        /// </summary>
        public event SimulationCreatedDelegate OnSimulationCreated;

        /// <summary>
        /// Responds to the event of a simulatio being deleted. This method calls the delegate specified in the <c>SimulationDeletedDelegate</c>.
        /// </summary>
        public event SimulationDeletedDelegate OnSimulationDeleted;

        /// <summary>
        /// Creates an instance of an <c>ArtemisAim</c> object asynchronously.
        /// </summary>
        /// <param name="certificate">Specifies the security certificate used to start the server.</param>
        /// <param name="startupArguments">Specifies arguments for customizing the ARTEMIS product.</param>
        public static async Task<ArtemisAim> CreateAsync(byte[] certificate, AimStartupArguments startupArguments)
        {
            // The constructor starts or connects to the session synchronously, so it is moved to
            // the thread pool to keep the caller free.
            return await Task.Run(() => new ArtemisAim(certificate, startupArguments));
        }

        /// <summary>
        /// Creates an instance of an <c>ArtemisAim</c> object asynchronously.
        /// </summary>
        /// <param name="certificate">Specifies the security certificate used to start the server.</param>
        /// <param name="startupArguments">Specifies arguments for customizing the ARTEMIS product.</param>
        public static async Task<ArtemisAim> CreateAsync(X509Certificate2 certificate, AimStartupArguments startupArguments)
        {
            return await Task.Run(() => new ArtemisAim(certificate, startupArguments));
        }

        /// <summary>
        /// Initializes an instance of an <c>ArtemisAim</c> object.
        /// </summary>
        /// <param name="certificate">Specifies the security certificate used to start the server.</param>
        /// <param name="startupArguments">Specifies arguments for customizing the ARTEMIS product.</param>
        public ArtemisAim(byte[] certificate, AimStartupArguments startupArguments) : this(SecurityUtil.LoadCertificate(certificate), startupArguments) { }

        /// <summary>
        /// Initializes an instance of an <c>ArtemisAim</c> object.
        /// </summary>
        /// <param name="certificate">Specifies the security certificate used to start the server.</param>
        /// <param name="startupArguments">Specifies arguments for customizing the ARTEMIS product.</param>
        public ArtemisAim(X509Certificate2 certificate, AimStartupArguments startupArguments)
        {
            // The factory is chosen by the name GetConnectionType derives from the startup
            // arguments; the local session is then started with the certificate.
            _servicesConnection = _servicesConnectionFactoryRepo
                .GetFactory(GetConnectionType(startupArguments.CommunicationChannelType))
                .CreateLocal(certificate, startupArguments);

            Initialize();
        }

        /// <summary>
        /// Initializes an instance of the remote client to the running remote <see cref="ArtemisAim"/>.
        /// </summary>
        /// <param name="certificate">Specifies the security certificate to access running remote ARTEMIS session.</param>
        /// <param name="uri">Specifies the connection URI to the running remote ARTEMIS session.</param>
        /// <param name="connectionType">Specifies the connection type to a remote ARTEMIS session. Valid options are Mocked, SignalR or WCF.</param>
        public ArtemisAim(byte[] certificate, string uri, ConnectionType connectionType = ConnectionType.Wcf) : this(SecurityUtil.LoadCertificate(certificate), uri, connectionType) { }

        /// <summary>
        /// Initializes an instance of the remote client to the running remote <see cref="ArtemisAim"/>.
        /// </summary>
        /// <param name="certificate">Specifies the security certificate to access running remote ARTEMIS session.</param>
        /// <param name="uri">Specifies the connection URI to the running remote ARTEMIS session.</param>
        /// <param name="connectionType">Specifies the connection type to a remote ARTEMIS session. Valid options are Mocked, SignalR or WCF.</param>
        public ArtemisAim(X509Certificate2 certificate, string uri, ConnectionType connectionType = ConnectionType.Wcf)
        {
            // Connects to an already running session at uri instead of starting one.
            _servicesConnection = _servicesConnectionFactoryRepo
                .GetFactory(GetConnectionType(connectionType))
                .ConnectRemote(certificate, uri);

            Initialize();
        }

        /// <summary>
        /// Internal method used by automation to initialized a <see cref="ArtemisAim"/> instance.
        /// </summary>
        /// <param name="connection">Specifies the service connection reference.</param>
        public ArtemisAim(AimServicesConnection connection)
        {
            _servicesConnection = connection;

            Initialize();
        }

        /// <summary>
        /// Wires connection events to this instance. Every constructor ends here, after
        /// _servicesConnection has been assigned, because each subscription dereferences it.
        /// </summary>
        private void Initialize()
        {
            // Forwards the connection's lost event to this client's subscribers. With no
            // subscriber the handler returns false. The bool it returns is the value the
            // connection receives back from the handler.
            _servicesConnection.OnConnectionLost += reconnectTries => OnConnectionLost?.Invoke(reconnectTries) ?? false;
            // Reconnect and health check share one handler, so waiting jobs are refreshed in both
            // cases.
            _servicesConnection.ConnectionReEstablished += RefreshOnReconnect;
            _servicesConnection.ConnectionHealthCheck += RefreshOnReconnect;
            // Session messages drive the simulation cache; see SessionMessageReceived.
            _servicesConnection.MessageClient.OnSessionMessageEvent += SessionMessageReceived;
        }

        /// <summary>
        /// Called both after a reconnect and on each health check. It resynchronises the message
        /// client's list of awaited jobs with what the session reports. It does nothing unless the
        /// client is currently waiting for jobs, which avoids a query on every health check.
        /// </summary>
        private void RefreshOnReconnect()
        {
            if (!_servicesConnection.MessageClient.WaitingForJobs)
            {
                return;
            }

            // The session returns the queued ids and a single running id.
            var jobIds = _servicesConnection.PerformSimulationOperation(service => service.QueryQueuedJobs());
            // The running id is appended to the queued ids and Guid.Empty entries are dropped, so
            // an empty running slot is never passed on as a job. For example, queued {A, B} and
            // running Empty gives the list {A, B}.
            _servicesConnection.MessageClient.RefreshWaitingJobs(jobIds.QueuedJobIds.Concat(new[] { jobIds.RunningJobId })
                .Where(id => id != Guid.Empty).ToList());
        }

        internal void DisableAutomaticPing()
        {
            _servicesConnection.StopKeepAliveSignal();
        }

        internal void EnableAutomaticPing()
        {
            _servicesConnection.StartKeepAliveSignal();
        }

        /// <summary>
        /// Attempts to reconnect to a running session. 
        ///
        /// If successful, this resets the <see cref="ArtemisAim" /> reconnect count and reinitializes service references, enabling new operations for this client. 
        /// </summary>
        /// <returns>Returns <c>True</c> to indicate the client successfully reconnected to the session and <c>False</c> if the reconnect attempt was unsuccessful.</returns>
        /// <exception cref="ConnectionLostException">Thrown if the ARTEMIS session has lost connection to all services.</exception>
        public bool Reconnect()
        {
            // An active connection counts as success without any reconnect attempt.
            if (!_servicesConnection.ConnectionLost)
            {
                return true;
            }

            // A single reconnect attempt is made, passing 0 as the attempt count.
            return _servicesConnection.TryReconnect(0);
        }

        /// <summary>
        /// Creates an instance of an <c>AimSimulation</c> object using the <c>AimSimulationOptions</c> <paramref name="options" /> from an ARTEMIS configuration file. 
        /// If supplied, validates the <c>SimulationId</c> <paramref name="simulationId" /> against existing simulations in the session and generates an identifier if needed. 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="options">Specifies an <c>AimSimulationOptions</c> object based on an ARTEMIS configuration file.</param>
        /// <param name="simulationId">Specifies an optional identifier for this <c>AimSimulation</c> operation.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <returns>Returns an <c>AimSimulation</c> object as the union of the configuration file, <paramref name="options" /> and specified <paramref name="simulationId" />.</returns>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public AimSimulation CreateAimSimulation(AimSimulationOptions options, Guid simulationId = new Guid(),
            int timeout = 0)
        {
            // Guid.Empty is the parameter default and means that no id was supplied, so a fresh
            // one is generated. An explicit id is passed to the service as given.
            if (simulationId == Guid.Empty)
            {
                simulationId = Guid.NewGuid();
            }

            PerformOperationInternal(transactionId =>
                    ReturnMessageUtil.ThrowOnFailure(
                        _servicesConnection.PerformSimulationOperation(service =>
                            service.CreateSimulation(simulationId, options, true, transactionId))), timeout);
            // The cache is checked after the operation completes. The session's own creation
            // progress message may already have added this id through
            // UpdateFromProgressSimulationCreated, and that instance is reused instead of
            // replaced.
            AimSimulation simulation;
            lock (_simulationsLock)
            {
                if (!_simulations.TryGetValue(simulationId, out simulation))
                {
                    simulation = new AimSimulation(this, _servicesConnection, _servicesConnection.MessageClient, simulationId);
                    _simulations[simulation.SimulationId] = simulation;
                }
            }

            return simulation;
        }

        /// <summary>
        /// Creates an instance of an <c>AimSimulation</c> object using the <c>AimSimulationOptions</c> <paramref name="options" /> from an ARTEMIS configuration file. 
        /// If supplied, validates the <c>SimulationId</c> <paramref name="simulationId" /> against existing simulations in the session and generates an identifier if needed. 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="options">Specifies an <c>AimSimulationOptions</c> object based on an ARTEMIS configuration file.</param>
        /// <param name="simulationId">Specifies an optional identifier for this <c>AimSimulation</c> operation.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <returns>Returns an <c>AimSimulation</c> object as the union of the configuration file, <paramref name="options" /> and specified <paramref name="simulationId" />.</returns>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public async Task<AimSimulation> CreateAimSimulationAsync(AimSimulationOptions options,
            Guid simulationId = new Guid(), int timeout = 0)
        {
            // Guid.Empty means that no id was supplied, as in CreateAimSimulation.
            if (simulationId == Guid.Empty)
            {
                simulationId = Guid.NewGuid();
            }

            await PerformOperationInternalAsync(transactionId =>
                ReturnMessageUtil.ThrowOnFailure(
                    _servicesConnection.PerformSimulationOperation(service =>
                        service.CreateSimulation(simulationId, options, true, transactionId))), timeout);
            // The progress handler may have cached this id already, so the existing instance is
            // reused.
            AimSimulation simulation;
            lock (_simulationsLock)
            {
                if (!_simulations.TryGetValue(simulationId, out simulation))
                {
                    simulation = new AimSimulation(this, _servicesConnection, _servicesConnection.MessageClient, simulationId);
                    _simulations[simulation.SimulationId] = simulation;
                }
            }

            return simulation;
        }

        /// <summary>
        /// Deletes the simulation <paramref name="simulation" /> in the ARTEMIS session. 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="simulation">Specifies the unique identifier for the <c>AimSimulation</c> to be deleted.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void DeleteAimSimulation(AimSimulation simulation, int timeout = 0)
        {
            // Deleting an already deleted simulation returns at once without contacting the
            // session.
            if (simulation.Deleted)
            {
                return;
            }

            PerformOperationInternal(transactionId =>
                ReturnMessageUtil.ThrowOnFailure(
                    _servicesConnection.PerformSimulationOperation(service =>
                        service.DeleteSimulation(simulation.SimulationId, transactionId))), timeout);
            // The entry is removed and flagged only after the session confirmed the delete. A
            // timeout or abort leaves the entry cached and not marked deleted.
            lock (_simulationsLock)
            {
                _simulations.Remove(simulation.SimulationId);
                simulation.SetAsDeleted();
            }
        }

        /// <summary>
        /// Deletes the simulation <paramref name="simulation" /> in the ARTEMIS session. 
        /// </summary>
        /// <param name="simulation">Specifies the unique identifier for the <c>AimSimulation</c> to be deleted.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public async Task DeleteAimSimulationAsync(AimSimulation simulation, int timeout = 0)
        {
            // Deleting an already deleted simulation returns at once without contacting the
            // session.
            if (simulation.Deleted)
            {
                return;
            }

            await PerformOperationInternalAsync(transactionId =>
                ReturnMessageUtil.ThrowOnFailure(
                    _servicesConnection.PerformSimulationOperation(service =>
                        service.DeleteSimulation(simulation.SimulationId, transactionId))), timeout);
            // The cache is updated only after a confirmed delete, as in the synchronous version.
            lock (_simulationsLock)
            {
                _simulations.Remove(simulation.SimulationId);
                simulation.SetAsDeleted();
            }
        }

        /// <summary>
        /// Deletes all simulations in the ARTEMIS session. 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void DeleteAllAimSimulations(int timeout = 0)
        {
            // A snapshot of the cache is taken under the lock and the session calls run outside
            // it. Progress handlers can still update the cache during the loop, and deletes
            // reported by them mark instances that the Deleted check below then skips.
            List<AimSimulation> simulations;
            lock (_simulationsLock)
            {
                simulations = _simulations.Values.ToList();
            }

            // Deletes run one at a time, each with the full timeout. A failure or timeout stops
            // the loop, leaving the remaining simulations in place.
            foreach (var simulation in simulations)
            {
                if (simulation.Deleted)
                {
                    continue;
                }

                PerformOperationInternal(transactionId =>
                        ReturnMessageUtil.ThrowOnFailure(
                            _servicesConnection.PerformSimulationOperation(service =>
                                service.DeleteSimulation(simulation.SimulationId, transactionId))), timeout);
                lock (_simulationsLock)
                {
                    _simulations.Remove(simulation.SimulationId);
                    simulation.SetAsDeleted();
                }
            }
        }

        /// <summary>
        /// Deletes all simulations in the ARTEMIS session.
        /// </summary>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task DeleteAllAimSimulationsAsync(int timeout = 0)
        {
            // Snapshot first so the awaited deletes do not run while the lock is held; a lock
            // cannot be held across an await.
            List<AimSimulation> simulations;
            lock (_simulationsLock)
            {
                simulations = _simulations.Values.ToList();
            }

            // Sequential, each with its own timeout; the first failure ends the loop.
            foreach (var simulation in simulations)
            {
                if (simulation.Deleted)
                {
                    continue;
                }

                await PerformOperationInternalAsync(
                    transactionId =>
                        ReturnMessageUtil.ThrowOnFailure(
                            _servicesConnection.PerformSimulationOperation(service =>
                                service.DeleteSimulation(simulation.SimulationId, transactionId))), timeout);
                lock (_simulationsLock)
                {
                    _simulations.Remove(simulation.SimulationId);
                    simulation.SetAsDeleted();
                }
            }
        }

        /// <summary>
        /// Gets all simulations in the ARTEMIS session.
        /// </summary>
        public IEnumerable<AimSimulation> GetAimSimulations()
        {
            // Merges ids the session reports with the local cache. Cached instances are kept, so
            // references held by callers stay the same objects. Only ids missing locally get new
            // instances.
            lock (_simulationsLock)
            {
                // The session query runs inside the lock, so progress handlers cannot add one of
                // these ids between the comparison and the Add below, which would otherwise throw
                // on a duplicate key.
                var simulationIds = new HashSet<Guid>(_servicesConnection.PerformSessionOperation(service => service.GetAvailableSimulations()));
                var existingSimulationIds = new HashSet<Guid>(_simulations.Keys);

                var missingSimulationIds = new HashSet<Guid>(simulationIds);
                missingSimulationIds.ExceptWith(existingSimulationIds);

                foreach (var simulationId in missingSimulationIds)
                {
                    var simulation = new AimSimulation(this, _servicesConnection, _servicesConnection.MessageClient, simulationId);
                    _simulations.Add(simulation.SimulationId, simulation);
                }

                // A copy, so the caller's list does not change under it as simulations come and go.
                return _simulations.Values.ToList();
            }
        }

        /// <summary>
        /// Only progress messages affect the cache; other status messages are ignored here.
        /// </summary>
        private void SessionMessageReceived(StatusMessage message)
        {
            switch (message)
            {
                case ProgressStatusMessage progressMessage:
                    UpdateFromProgress(progressMessage);
                    break;
            }
        }

        /// <summary>
        /// Applies successful simulation create and delete operations reported by the session to
        /// the local cache. Operations with any status other than Success are skipped, so a failed
        /// create never adds an entry. Other operation types are ignored.
        /// </summary>
        private void UpdateFromProgress(ProgressStatusMessage progressMessage)
        {
            foreach (var operation in progressMessage.OperationStates)
            {
                if (operation.OperationStatus != ReturnCode.Success) 
                {
                    continue;
                }


                switch (operation)
                {
                    // The same SimulationOperationReturn carries both create and delete; its
                    // Operation field selects the handler. Other Operation values fall through
                    // with no effect.
                    case SimulationOperationReturn simulationOperation:
                        switch (simulationOperation.Operation)
                        {
                            case SimulationOperationReturn.Type.Create:
                                UpdateFromProgressSimulationCreated(simulationOperation);
                                break;
                            case SimulationOperationReturn.Type.Delete:
                                UpdateFromProgressSimulationDeleted(simulationOperation);
                                break;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Handles a create reported by the session. The create may come from this client, from
        /// another client, or from a script. An instance already cached by CreateAimSimulation is
        /// reused, so subscribers and callers share one object per id.
        /// </summary>
        private void UpdateFromProgressSimulationCreated(SimulationOperationReturn simulationOperation)
        {
            AimSimulation simulation;
            lock (_simulationsLock)
            {
                if (!_simulations.TryGetValue(simulationOperation.ContextId, out simulation))
                {
                    simulation = new AimSimulation(this, _servicesConnection, _servicesConnection.MessageClient, simulationOperation.ContextId);
                    _simulations.Add(simulation.SimulationId, simulation);
                }
            }

            // The event is raised outside the lock so that handlers can call back into this client
            // without blocking on _simulationsLock.
            OnSimulationCreated?.Invoke(simulation);
        }

        /// <summary>
        /// Handles a delete reported by the session. When the id is not cached, a fresh instance is
        /// built only to be marked deleted and passed to the event; it is never added to the cache.
        /// Subscribers therefore always receive a non-null simulation.
        /// </summary>
        private void UpdateFromProgressSimulationDeleted(SimulationOperationReturn simulationOperation)
        {
            AimSimulation simulation;
            lock (_simulationsLock)
            {
                if (!_simulations.TryGetValue(simulationOperation.ContextId, out simulation))
                {
                    simulation = new AimSimulation(this, _servicesConnection, _servicesConnection.MessageClient, simulationOperation.ContextId);
                }
                else
                {
                    _simulations.Remove(simulationOperation.ContextId);
                }

                // SetAsDeleted runs inside the lock, which keeps the Deleted flag consistent with
                // the cache state seen by the delete methods.
                simulation.SetAsDeleted();
            }

            // Raised outside the lock, like OnSimulationCreated.
            OnSimulationDeleted?.Invoke(simulation);
        }

        /// <summary>
        /// Shared by save and archive; both are save operations sent to the session. A failed
        /// return throws through ThrowOnFailure.
        /// </summary>
        private void PerformSaveOperation(Guid transactionId, SaveOperation operation)
        {
            ReturnMessageUtil.ThrowOnFailure(
                _servicesConnection.PerformSessionOperation(service => service.SaveProject(operation, transactionId)));
        }

        /// <summary>
        /// Saves the current project in the ARTEMIS session. Supply a file name using the <paramref name="filepath"/> parameter to save the project to the specified location. 
        /// If the <paramref name="filepath"/> parameter is not supplied, or if <see cref="System.String.Empty" /> is supplied, the project will be saved to the last save location.
        /// </summary>
        /// <param name="filepath">
        /// Optionally specifies the full local path including directory and file name (including the extension) where the project will be saved.
        /// If the <paramref name="filepath"/> parameter is not supplied, or if <see cref="System.String.Empty" /> is supplied, the project will be saved to the last save location.
        /// </param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void Save(string filepath, int timeout = 0)
        {
            PerformOperationInternal(transactionId => PerformSaveOperation(transactionId, new ProjectSave() { Path = filepath }), timeout);
        }

        /// <summary>
        /// Saves the current project in the ARTEMIS session asynchronously. Supply a file name using the <paramref name="filepath"/> parameter to save the project to the specified location. 
        /// If the <paramref name="filepath"/> parameter is not supplied, or if <see cref="System.String.Empty" /> is supplied, the project will be saved to the last save location.
        /// </summary>
        /// <param name="filepath">
        /// Optionally specifies the full local path including directory and file name (including the extension) where the project will be saved.
        /// If the <paramref name="filepath"/> parameter is not supplied, or if <see cref="System.String.Empty" /> is supplied, the project will be saved to the last save location.
        /// </param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task SaveAsync(string filepath, int timeout = 0)
        {
            await PerformOperationInternalAsync(transactionId => PerformSaveOperation(transactionId, new ProjectSave() { Path = filepath }), timeout);
        }

        /// <summary>
        /// Archives the current project in the ARTEMIS session, which includes all the simulations with all data. The Archive Settings will specify the archive file location.  
        /// </summary>
        /// <param name="settings">The project archive settings that includes the output archive file path and name.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void Archive(ProjectArchive settings, int timeout = 0)
        {
            PerformOperationInternal(transactionId => PerformSaveOperation(transactionId, settings), timeout);
        }

        /// <summary>
        /// Archives the current project in the ARTEMIS session, which includes all the simulations with all data.
        /// </summary>
        /// <param name="filepath">
        /// Specifies the full local path including directory and file name (including the extension) where the archived project will be saved.
        /// </param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void Archive(string filepath, int timeout = 0)
        {
            // The filepath-only overload always sets IncludeSkippedFiles to true.
            PerformOperationInternal(transactionId => PerformSaveOperation(transactionId, new ProjectArchive() { Path = filepath, IncludeSkippedFiles = true }), timeout);
        }
        /// <summary>
        /// Archives the current project in the ARTEMIS session, which includes all the simulations with all data. 
        /// The Archive Settings will specify the archive file location.  
        /// </summary>
        /// <param name="settings">The project archive settings that includes the output archive file path and name.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task ArchiveAsync(ProjectArchive settings, int timeout = 0)
        {
            await PerformOperationInternalAsync(transactionId => PerformSaveOperation(transactionId, settings), timeout);
        }

        /// <summary>
        /// Archives the current project in the ARTEMIS session, which includes all the simulations with all data. 
        /// The Archive Settings will specify the archive file location.  
        /// </summary>
        /// <param name="filepath">
        /// Optionally specifies the full local path including directory and file name (including the extension) where the project will be saved.
        /// If the <paramref name="filepath"/> parameter is not supplied, or if <see cref="System.String.Empty" /> is supplied, the project will be saved to the last save location.
        /// </param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <param name="excludeVoxelFiles">Specifies an optional bool excludeVoxelFiles (default false) to skip voxel data file when creating archive file.</param>
        public async Task ArchiveAsync(string filepath, int timeout = 0, bool excludeVoxelFiles = false)
        {
            await PerformOperationInternalAsync(transactionId => PerformSaveOperation(transactionId, new ProjectArchive() { Path = filepath, IncludeSkippedFiles = true, ExcludeVoxelFiles = excludeVoxelFiles }), timeout);
        }

        /// <summary>
        /// Loading replaces the whole project, so every cached simulation object becomes stale. The
        /// lock is held across the remote load call and the cache reset. A progress message that
        /// tries to add a simulation has to wait until the cache has been cleared, so it cannot add
        /// an entry that is then wiped.
        /// </summary>
        private void PerformLoadOperation(Guid transactionId, LoadOperation operation)
        {
            lock (_simulationsLock)
            {
                // If the load fails, ThrowOnFailure throws before the cache is touched, so the
                // existing simulations stay registered and are not marked deleted.
                ReturnMessageUtil.ThrowOnFailure(_servicesConnection.PerformSessionOperation(service =>
                    service.LoadProject(operation, transactionId)));
                // Each old instance is flagged as deleted before the dictionary is emptied, so
                // callers still holding a reference see Deleted and the delete methods skip them.
                foreach (var simulation in _simulations.Values)
                {
                    simulation.SetAsDeleted();
                }

                _simulations.Clear();
            }
        }

        /// <summary>
        /// Loads an ARTEMIS session using the project settings <paramref name="settings" />.
        /// 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="settings">Specifies the settings for the ARTEMIS session.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void Load(ProjectLoad settings, int timeout = 0)
        {
            PerformOperationInternal(transactionId => PerformLoadOperation(transactionId, settings), timeout);
        }

        /// <summary>
        /// Loads an ARTEMIS session using the project settings at <paramref name="filepath" />.
        /// 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="filepath">Specifies the full local path including directory and file name (including the extension) of the project file.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void Load(string filepath, int timeout = 0)
        {
            PerformOperationInternal(transactionId => PerformLoadOperation(transactionId, new ProjectLoad() { Path = filepath }), timeout);
        }

        /// <summary>
        /// Loads an ARTEMIS session using the project settings <paramref name="settings" /> asynchronously.
        /// 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="settings">Specifies the settings for the ARTEMIS session.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task LoadAsync(ProjectLoad settings, int timeout = 0)
        {
            await PerformOperationInternalAsync(transactionId => PerformLoadOperation(transactionId, settings), timeout);
        }

        /// <summary>
        /// Loads an ARTEMIS session asynchronously. 
        /// 
        /// If supplied, the operation will timeout based on the time (in milliseconds) specified in <paramref name="timeout" />.
        /// </summary>
        /// <param name="filepath">Specifies the full local path including directory and file name (including the extension) of the project file.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task LoadAsync(string filepath, int timeout = 0)
        {
            await PerformOperationInternalAsync(transactionId => PerformLoadOperation(transactionId, new ProjectLoad() { Path = filepath }), timeout);
        }

        /// <summary>
        /// Unarchives an ARTEMIS archive file and loads an ARTEMIS session using the archive <paramref name="settings"/>. 
        /// </summary>        
        /// <param name="settings">Specifies the settings for the ARTEMIS archive.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void Unarchive(ProjectUnarchive settings, int timeout = 0)
        {
            PerformOperationInternal(transactionId => PerformLoadOperation(transactionId, settings), timeout);
        }

        /// <summary>
        /// Unarchives ARTEMIS archive using the <paramref name="filepath" /> and loads an ARTEMIS session using the unarchived project file <paramref name="projectPath" />. 
        /// </summary>
        /// <param name="filepath">Specifies the full local path including directory and file name (including the extension) of the archive file.</param>
        /// <param name="projectPath">Specifies the full local path including directory and file name (including the extension) of the unarchived project file.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void Unarchive(string filepath, string projectPath, int timeout = 0)
        {
            PerformOperationInternal(transactionId => PerformLoadOperation(transactionId, new ProjectUnarchive() { Path = filepath, UnarchivedProjectPath = projectPath }), timeout);
        }

        /// <summary>
        /// Unarchives an ARTEMIS archive file and loads an ARTEMIS session using the archive <paramref name="settings"/> asynchronously. 
        /// </summary>        
        /// <param name="settings">Specifies the settings for the ARTEMIS archive.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task UnarchiveAsync(ProjectUnarchive settings, int timeout = 0)
        {
            await PerformOperationInternalAsync(transactionId => PerformLoadOperation(transactionId, settings), timeout);
        }

        /// <summary>
        /// Unarchives ARTEMIS archive using the <paramref name="filepath" /> and loads an ARTEMIS session using the unarchived project file <paramref name="projectPath" /> asynchronously. 
        /// </summary>
        /// <param name="filepath">Specifies the full local path including directory and file name (including the extension) of the archive file.</param>
        /// <param name="projectPath">Specifies the full local path including directory and file name (including the extension) of the unarchived project file.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task UnarchiveAsync(string filepath, string projectPath, int timeout = 0)
        {
            await PerformOperationInternalAsync(transactionId => PerformLoadOperation(transactionId, new ProjectUnarchive() { Path = filepath, UnarchivedProjectPath = projectPath }), timeout);
        }

        /// <summary>
        /// A failed script return throws through ThrowOnFailure, so the wait for completion is
        /// never reached.
        /// </summary>
        private void PerformScriptOperation(Guid transactionId, Script script)
        {
            ReturnMessageUtil.ThrowOnFailure(_servicesConnection.PerformSessionOperation(service =>
                service.RunScript(script, transactionId)));
        }

        /// <summary>
        /// Runs a script within the ARTEMIS session using the specified script file at <paramref name="filepath"/>. 
        /// </summary>
        /// <param name="filepath">Specifies the full local path including directory and file name (including the extension) of the script file.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out.</exception>
        public void RunScript(string filepath, int timeout = 0)
        {
            PerformOperationInternal(transactionId => PerformScriptOperation(transactionId, new Script() { Path = filepath }), timeout);
        }

        /// <summary>
        /// Runs a script within the ARTEMIS session using the specified script file at <paramref name="filepath"/> asynchronously. 
        /// </summary>
        /// <param name="filepath">Specifies the full local path including directory and file name (including the extension) of the script file.</param>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to wait for this operation to complete.</param>
        public async Task RunScriptAsync(string filepath, int timeout = 0)
        {
            await PerformOperationInternalAsync(transactionId => PerformScriptOperation(transactionId, new Script() { Path = filepath }), timeout);
        }

        /// <summary>
        /// Suspends the execution of simulation jobs at the next available job point. Jobs can be resumed with a call to <see cref="ResumeJobQueue" />.
        /// </summary>
        /// <exception cref="ConnectionLostException">Thrown if the ARTEMIS session has lost connection to all services.</exception>
        public void PauseJobQueue()
        {
            // Sent directly to the session, without a transaction id or any wait for completion.
            _servicesConnection.PerformSimulationOperation(service => service.PauseJobExecution());
        }

        /// <summary>
        /// Continues the execution of simulation jobs. 
        /// </summary>
        /// <exception cref="ConnectionLostException">Thrown if the ARTEMIS session has lost connection to all services.</exception>
        public void ResumeJobQueue()
        {
            _servicesConnection.PerformSimulationOperation(service => service.ResumeJobExecution());
        }

        /// <summary>
        /// Runs one tracked session operation and blocks until the session reports its outcome. A
        /// new transaction id is created per call and registered with the message client before the
        /// operation is sent, so a completion message that arrives while the request is still in
        /// flight is not lost. A positive timeout is the wait in milliseconds; an expired wait
        /// throws OperationTimeoutException. A completion whose status is Aborted throws
        /// OperationAbortedException carrying the first message text, or null if there is none. Any
        /// failure thrown by the operation itself propagates before the wait starts.
        /// </summary>
        private void PerformOperationInternal(Action<Guid> operation, int timeout)
        {
            var transactionId = Guid.NewGuid();
            // Registration must stay ahead of operation(transactionId); the same id is passed to
            // the service so the completion message can be matched to this wait token.
            var waitToken = _servicesConnection.MessageClient.RegisterForWait(transactionId);

            operation(transactionId);

            // A positive timeout bounds the wait in milliseconds.
            if (!(timeout > 0 ? waitToken.WaitOne(timeout) : waitToken.WaitOne(0)))
            {
                throw new OperationTimeoutException();
            }

            // Reaching here means the token was signalled. Status is checked with null propagation
            // because the token may carry no status message.
            if (waitToken.StatusMessage?.Status == MessageType.Aborted)
            {
                throw new OperationAbortedException(waitToken.StatusMessage?.Messages.FirstOrDefault());
            }
        }

        /// <summary>
        /// Same contract as PerformOperationInternal, but the wait is awaited instead of blocking
        /// the calling thread. The operation delegate itself still runs synchronously on the caller
        /// before the first await.
        /// </summary>
        private async Task PerformOperationInternalAsync(Action<Guid> operation, int timeout)
        {
            var transactionId = Guid.NewGuid();
            // Register before sending for the same reason as the synchronous version: the
            // completion can arrive before the await begins.
            var waitToken = _servicesConnection.MessageClient.RegisterForWait(transactionId);
           
            operation(transactionId);

            if (!(timeout > 0 ? await waitToken.WaitOneAsync(timeout) : await waitToken.WaitOneAsync(0)))
            {
                throw new OperationTimeoutException();
            }

            if (waitToken.StatusMessage?.Status == MessageType.Aborted)
            {
                throw new OperationAbortedException(waitToken.StatusMessage?.Messages.FirstOrDefault());
            }
        }

        /// <summary>
        /// Gets the non-blocking list of the current graphics services hosting the scenegraph keys and corresponding 
        /// scenegraph suppliers. If this ARTEMIS session was not started with interactive graphics services enabled, or 
        /// the session has yet to start, a <c>null</c> is returned.
        /// </summary>
        /// <returns>Returns a <c>GraphicsServiceQueryReturn</c> object for querying the graphics services.</returns>
        public GraphicsServiceQueryReturn GetGraphicsServiceEndpoints()
        {
            return _servicesConnection.PerformSessionOperation(service => service.GetGraphicsServiceEndpoints());
        }

        /// <summary>
        /// Continuously gets the current graphics services hosting the scenegraph keys and corresponding scenegraph suppliers. 
        /// If the <paramref name="timeout" /> is specified, the call may timeout based on the time (in milliseconds) specified with the exception <c>OperationTimeoutException</c>. 
        /// If this ARTEMIS session was not started with interactive graphics services enabled, or the session has yet to start, a <c>null</c> result is returned. 
        /// </summary>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to attempt retrieval of the graphics service endpoints.</param>
        /// <returns>Returns a <c>GraphicsServiceQueryReturn</c> object for querying the graphics services.</returns>
        /// <exception cref="OperationTimeoutException">Thrown if the operation timed out while awaiting graphics service endpoints.</exception>
        public GraphicsServiceQueryReturn AwaitGraphicsServiceEndpoints(int timeout = 0)
        {
            // A timeout of zero or less polls until the endpoints appear.
            var infinite = timeout <= 0;
            // Poll period in milliseconds. Each wait is capped by the remaining timeout. For
            // example, timeout 1200 sleeps 500, 500 and then 200, and the fourth failed query
            // throws; that makes four queries in total.
            const int checkInterval = 500;
            while (true)
            {
                var endpoints = _servicesConnection.PerformSessionOperation(service => service.GetGraphicsServiceEndpoints());
                // A result counts only when both collections are present. A null return, or a
                // partial return while services are still starting, keeps the loop polling.
                if (endpoints?.ScenegraphKeys != null && endpoints.ScenegraphSuppliers != null)
                {
                    return endpoints;
                }

                var interval = checkInterval;

                if (!infinite)
                {
                    // The budget is exhausted only after at least one extra query following the
                    // last sleep.
                    if (timeout <= 0)
                    {
                        throw new OperationTimeoutException();
                    }

                    if (timeout < interval)
                    {
                        interval = timeout;
                    }

                    timeout -= interval;
                }

                System.Threading.Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Continuously gets the current graphics services hosting the scenegraph keys and corresponding scenegraph suppliers. 
        /// If the <paramref name="timeout" /> is specified, the call may timeout based on the time (in milliseconds) specified with the exception <c>OperationTimeoutException</c>. 
        /// If this ARTEMIS session was not started with interactive graphics services enabled, or the session has yet to start, a <c>null</c> result is returned. 
        /// </summary>
        /// <param name="timeout">Specifies an optional timeout (in milliseconds) to attempt retrieval of the graphics service endpoints.</param>
        /// <returns>Returns a <c>GraphicsServiceQueryReturn</c> object for querying the graphics services.</returns>
        public async Task<GraphicsServiceQueryReturn> AwaitGraphicsServiceEndpointsAsync(int timeout = 0)
        {
            // Runs the blocking poll on a thread-pool thread so that Thread.Sleep does not block
            // the caller.
            return await Task.Run(() => AwaitGraphicsServiceEndpoints(timeout));
        }

        /// <summary>
        /// Maps the enum to the factory key. Any value other than Mocked or SignalR, including
        /// unlisted ones, selects "Wcf".
        /// </summary>
        private string GetConnectionType(ConnectionType connectionType)
        {
            switch (connectionType)
            {
                case ConnectionType.Mocked:
                    return "Mocked";
                case ConnectionType.SignalR:
                    return "SignalR";
                default:
                    return "Wcf";
            }
        }

        /// <summary>
        /// Shuts the down the ARTEMIS session and all related services.
        /// </summary>
        public void Shutdown(int timeout = 0)
        {
            // After Dispose, _servicesConnection is null, so a repeated Shutdown does nothing.
            if (_servicesConnection == null) return;

            // The session is shut down first and the connection is released afterwards; disposing
            // first would leave no connection to send the shutdown through.
            _servicesConnection.Shutdown(timeout);
            Dispose();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// <para>This operation attempts to shut down the ARTEMIS session and all related services.</para>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// <para>Dispose with true releases the service connection. Dispose with false only marks this instance as disposed.</para>
        /// </summary>
        /// <param name="disposing">Sets whether to release the service connection.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose may be called more than once, for example by Shutdown and then by a using
            // block; later calls return here.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // The field is cleared, so ConnectionActive reports false afterwards.
                _servicesConnection?.Dispose();
                _servicesConnection = null;
            }

            _disposed = true;
        }
    }
}
