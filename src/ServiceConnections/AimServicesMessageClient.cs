using Melmedex.Artemis.Simulation.Contracts.Data.Messages;
using Melmedex.Artemis.Simulation.Contracts.Services.Messages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Services.Messages;
using Melmedex.Artemis.Simulation.Client.Util;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Melmedex.Artemis.Simulation.Client.ServiceConnections
{
    /// <summary>
    /// Client object receiving messages from AIM.  All locally-hosted messages are routed to the same client
    /// </summary>
    public sealed class AimServicesMessageClient : IAimSessionMessageClient, ISimulationMessageClient, IAimSimulationMessageClient, ISessionMessageClient, IDisposable
    {
        #region message events

        /// <summary>
        /// Callback for session level operations used to handle session level status messages
        /// </summary>
        public event StatusMessageReceived OnSessionMessageEvent;

        /// <summary>
        /// Callback for status messages that has to do with the simulation
        /// </summary>
        public event StatusMessageReceived OnSimulationMessageEvent;

        /// <summary>
        /// Callback for operation messages
        /// </summary>
        public event OperationMessageReceived OnOperationMessageEvent;
        #endregion


        #region private variables

        /// <summary>
        /// Volatile so the worker thread sees the shutdown flag set by Dispose without a lock.
        /// </summary>
        private volatile Boolean _workerThreadShutdown;

        /// <summary>
        /// Concurrent because message records complete waiters on the worker thread while callers
        /// register and refresh waits on other threads.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, StatusMessageEvent> _transactionAwaiters =
        new ConcurrentDictionary<Guid, StatusMessageEvent>();

        private readonly ConcurrentQueue<MessageRecord> _messageQueue = new ConcurrentQueue<MessageRecord>();
        private readonly AsyncAutoResetEvent _workerThreadSignal = new AsyncAutoResetEvent(false);

        #endregion

        #region constructor

        /// <summary>
        /// Constructor for <see cref="AimServicesMessageClient"/>
        /// </summary>
        public AimServicesMessageClient()
        {
            // Background thread, so a client that is never disposed does not keep the process
            // alive.
            var workerThread = new Thread(RunWorkQueue){IsBackground = true};
            workerThread.Start();
        }

        #endregion

        #region message hooks

        /// <inheritdoc />
        public void OnSessionMessageReceived(StatusMessage message)
        {
            // Incoming messages are only queued here so the receiving channel returns at once;
            // handlers run later on the single worker thread, in arrival order.
            _messageQueue.Enqueue(new MessageRecord.Session(message));
            _workerThreadSignal.Set();
        }

        /// <inheritdoc />
        public void OnSimulationMessageReceived(StatusMessage message)
        {
            _messageQueue.Enqueue(new MessageRecord.Simulation(message));
            _workerThreadSignal.Set();
        }

        /// <inheritdoc />
        public void OnOperationMessageReceived(OperationMessage message)
        {
            _messageQueue.Enqueue(new MessageRecord.Operation(message));
            _workerThreadSignal.Set();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Used to release all resources allocated by this <see cref="AimServicesMessageClient"/>.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The flag is set before the signal so the woken worker sees it and leaves its
                // loop; messages still queued may go unprocessed.
                _workerThreadShutdown = true;
                _workerThreadSignal.Set();
            }
            catch
            {
                // Dispose is called on the exit process path, and this does not care if this call fails
            }
        }
        #endregion

        #region waiting for a job to complete
        /// <summary>
        /// This method will remove all jobs on the wait list that aren't found in the runningOperations
        /// manifest. This is used to clean up outstanding waits for jobs that may have had their messages
        /// lost in transit.
        /// </summary>
        /// <param name="runningOperationIds">The full list of all running operation IDs.</param>
        public void RefreshWaitingJobs(IEnumerable<Guid> runningOperationIds)
        {
            // ToList copies the keys before the loop because entries are removed while iterating.
            foreach (var opId in _transactionAwaiters.Keys.Except(runningOperationIds).ToList())
            {
                // The worker may complete the same transaction meanwhile; whoever removes the entry
                // signals it.
                if (!_transactionAwaiters.TryRemove(opId, out var wait)) continue;
                //Wake the thread and force a message refresh if a job has stale waiters
                wait.StatusMessage = null;
                wait.Set();
            }
        }

        /// <summary>
        /// This method is used to clean up waiting for job responses to avoid deadlocks.
        /// </summary>
        /// <param name="transactionId">The transaction to wait for.</param>
        public StatusMessageEvent RegisterForWait(Guid transactionId)
        {
            var waiter = new StatusMessageEvent(false);
            // Registering the same transaction twice replaces the earlier waiter, which is then
            // never signalled by a message.
            _transactionAwaiters[transactionId] = waiter;
            return waiter;
        }
        private void TriggerAwaiters(StatusMessage message)
        {
            // Only terminal statuses release a waiter; progress messages leave it registered.
            if (!(message.Status == Melmedex.Artemis.Contracts.Data.Enums.MessageType.Completed ||
                  message.Status == Melmedex.Artemis.Contracts.Data.Enums.MessageType.Failed)) return;
            if (_transactionAwaiters.TryRemove(message.TransactionId, out var wait))
            {
                wait.StatusMessage = message;
                wait.Set();
            }
        }
        /// <summary>
        /// Used to determine if the client is still waiting to hear back from jobs
        /// </summary>
        public bool WaitingForJobs => _transactionAwaiters.Count > 0;
        #endregion

        #region delegates

        /// <summary>
        /// Callback used to processes session and simulation level messages
        /// </summary>
        public delegate void StatusMessageReceived(StatusMessage message);

        /// <summary>
        /// Callback used to process transcript level messages
        /// </summary>
        public delegate void TranscriptMessageReceived(TranscriptMessage message);

        /// <summary>
        /// Callback used to process operation level messages
        /// </summary>
        public delegate void OperationMessageReceived(OperationMessage message);
        #endregion

        #region worker thread

        /// <summary>
        /// This logic handles the worker thread associated with this class
        /// </summary>
        private void RunWorkQueue()
        {
            // The flag is checked only between batches, so a batch already being drained is
            // finished before shutdown is observed.
            while (!_workerThreadShutdown)
            {
                //process work until the work queue is exhausted
                while (_messageQueue.TryDequeue(out MessageRecord record))
                {
                    record.Run(this);
                }

                //work queue is empty, wait until worker signal for more work
                _workerThreadSignal.WaitOne();
            }
        }

        /// <summary>
        /// This is a container class that contains a message, its associated callback, and its respective awaiter classes
        /// </summary>
        private abstract class MessageRecord
        {
            /// <summary>
            /// This method is the entrypoint for the worker thread processing queued messages
            /// </summary>
            public abstract void Run(AimServicesMessageClient client);

            /// <summary>
            /// This is a <see cref="MessageRecord"/> implementation that provides the execution logic for handling session level status messages
            /// </summary>
            public sealed class Session : MessageRecord
            {
                private readonly StatusMessage _message;

                /// <summary>
                /// Default constructor for the <see cref="MessageRecord"/>
                /// </summary>
                /// <param name="message">The status message received for this record</param>
                public Session(StatusMessage message)
                {
                    _message = message;
                }

                /// <inheritdoc />
                public override void Run(AimServicesMessageClient client)
                {
                    try
                    {
                        // The listener runs before the waiter is released, so it sees the final
                        // message first; the waiter is released even if the listener throws.
                        client.OnSessionMessageEvent?.Invoke(_message);
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged and swallowed so one faulty listener does not stop
                        // the worker thread.
                        Trace.WriteLine(
                            $"Exception was caught when executing the session message callback to prevent the communication channel from closing: {e.Message}\n{e.StackTrace}");

                    }
                    client.TriggerAwaiters(_message);
                }
            }

            /// <summary>
            /// This is a <see cref="MessageRecord"/> implementation that provides the execution logic for handling simulation level status messages
            /// </summary>
            public sealed class Simulation : MessageRecord
            {
                private readonly StatusMessage _message;

                /// <summary>
                /// Default constructor for the <see cref="MessageRecord"/>
                /// </summary>
                /// <param name="message">The status message received for this record</param>
                public Simulation(StatusMessage message)
                {
                    _message = message;
                }

                /// <inheritdoc />
                public override void Run(AimServicesMessageClient client)
                {
                    try
                    {
                        client.OnSimulationMessageEvent?.Invoke(_message);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(
                            $"Exception was caught when executing the simulation message callback to prevent the communication channel from closing: {e.Message}\n{e.StackTrace}");
                    }
                    client.TriggerAwaiters(_message);

                }
            }

            /// <summary>
            /// This is a <see cref="MessageRecord"/> implementation that provides the execution logic for handling operation level status messages
            /// </summary>
            public sealed class Operation : MessageRecord
            {
                private readonly OperationMessage _message;

                /// <summary>
                /// Default constructor for the <see cref="MessageRecord"/>
                /// </summary>
                /// <param name="message">The status message received for this record</param>
                public Operation(OperationMessage message)
                {
                    _message = message;
                }

                /// <inheritdoc />
                public override void Run(AimServicesMessageClient client)
                {
                    try
                    {
                        // Operation messages have no waiters; only status messages complete
                        // transactions.
                        client.OnOperationMessageEvent?.Invoke(_message);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(
                            $"Exception was caught when executing the operation message callback to prevent the communication channel from closing: {e.Message}\n{e.StackTrace}");
                    }
                }
            }
        }

        #endregion
    }
}
