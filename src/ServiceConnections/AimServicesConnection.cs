using System;
using System.Security.Authentication;
using System.Timers;
using Melmedex.Artemis.Simulation.Client.Exceptions;
using Melmedex.Artemis.Simulation.Client.Util;
using Melmedex.Artemis.Simulation.Contracts.Services;

namespace Melmedex.Artemis.Simulation.Client.ServiceConnections
{
    /// <summary>
    /// Abstract parent class for AIM connection variations.
    /// </summary>
    public abstract class AimServicesConnection : IDisposable
    {
        #region delegates
        /// <summary>
        /// This delegate is used to define the connection lost callback when a connection loss occurs.
        /// </summary>
        /// <param name="reconnectTries">The number of times that the <see cref="AimServicesConnection"/> has attempted to reconnect so far.</param>
        /// <returns>Whether another attempt should be made.</returns>
        public delegate bool ConnectionLostDelegate(int reconnectTries);
        #endregion

        #region events
        /// <summary>
        /// This event provides a mechanism for receiving a callback when a connection loss occurs.
        /// </summary>
        public event ConnectionLostDelegate OnConnectionLost;
        #endregion

        #region Properties
        /// <summary>
        /// Reflects whether the connection to the AIM process was lost or not
        /// </summary>
        public bool ConnectionLost { get; protected set; }
        #endregion
        #region constructors
        /// <summary>
        /// Base constructor.
        /// </summary>
        protected AimServicesConnection()
        {
        }
        #endregion

        public abstract String Uri { get; }

        #region Reconnection logic
        /// <summary>
        /// This method re-establishes the connection to the AIM service.
        /// </summary>
        public abstract void Reconnect();

        /// <summary>
        /// This method attempts to connect to the AIM service at the URI specified when this connection was created
        /// </summary>
        /// <returns><c>true</c> if the connection succeeded; otherwise <c>false</c></returns>
        public bool TryReconnect(int reconnectTries = 0)
        {
            // Reconnection recurses once per attempt for as long as the OnConnectionLost callback
            // returns true, so a callback that never declines keeps retrying without limit and
            // deepens the stack each time.
            try
            {
                // The flag is cleared before Reconnect runs so a successful attempt leaves it
                // false; any failure sets it back to true below.
                ConnectionLost = false;
                Reconnect();
                return true;
            }
            catch (InvalidCredentialException)
            {
                // Credential failures are rethrown at once and never passed to the callback, since
                // retrying with the same credentials cannot succeed.
                throw;
            }
            catch
            {
                ConnectionLost = true;
                // With no subscriber, or one returning false, reconnection stops after this single
                // attempt and false is returned.
                if (OnConnectionLost?.Invoke(reconnectTries) == true)
                {
                    //continue trying to reconnect if the callback received requests another reconnect attempt
                    return TryReconnect(reconnectTries + 1);
                }
            }
            return false;
        }
        #endregion

        #region service encapsulation

        private TReturn PerformServiceOperation<TService,TReturn>(Func<TService,TReturn> action, Func<TService> getService)
        {
            Exception lastError = null;
            // At most two passes: a failed call marks the connection lost, so the second pass
            // reconnects first and retries the action once. Two failures rethrow the last
            // exception.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // TryReconnect rethrows InvalidCredentialException itself; any other failed
                // reconnect surfaces to the caller as ConnectionLostException.
                if (ConnectionLost && !TryReconnect(0))
                {
                    throw new ConnectionLostException();
                }

                try
                {
                    // getService is called inside the try so the service field is read again after
                    // a reconnect has replaced it.
                    return action(getService());
                }
                catch (InvalidCredentialException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    lastError = e;
                    ConnectionLost = true;
                }
            }

            if (lastError != null)
            {
                // Throwing the stored exception resets its stack trace to this line.
                throw lastError;
            }
            // Reached only if the loop ends without recording an error, which two passes of the
            // shown loop never do.
            throw new InvalidOperationException("The service call did not complete successfully due to a server error");
        }

        private void PerformServiceOperation<TService>(Action<TService> action, Func<TService> getService)
        {
            // The void form reuses the generic path by returning a dummy null result.
            PerformServiceOperation<TService, object>(service =>
            {
                action(service);
                return null;
            }, getService);
        }

        /// <summary>
        /// This function limits calls to contracted service to ensure the channels are recreated and the calls fail gracefully if the connection is lost.
        /// </summary>
        /// <param name="action">Action against the service</param>
        public void PerformSimulationOperation(Action<IAimSimulationService> action)
        {
           PerformServiceOperation(action, ()=>SimulationService);
        }

        /// <summary>
        /// This function limits calls to contracted service to ensure the channels are recreated and the calls fail gracefully if the connection is lost.
        /// </summary>
        /// <param name="action">Action against the service</param>
        public TReturn PerformSimulationOperation<TReturn>(Func<IAimSimulationService,TReturn> action)
        {
            return PerformServiceOperation(action, ()=>SimulationService);
        }

        /// <summary>
        /// This function limits calls to contracted session sensitive service to ensure the channels are recreated and the calls fail gracefully if the connection is lost.
        /// </summary>
        /// <param name="action">Action against the service</param>
        public void PerformSessionOperation(Action<IAimSessionService> action)
        {
            PerformServiceOperation(action, ()=>SessionService);
        }

        /// <summary>
        /// This function limits calls to contracted session sensitive service to ensure the channels are recreated and the calls fail gracefully if the connection is lost.
        /// </summary>
        /// <param name="action">Action against the service</param>
        public TReturn PerformSessionOperation<TReturn>(Func<IAimSessionService,TReturn> action)
        {
           return PerformServiceOperation(action, ()=>SessionService);
        }
        #endregion

        #region Shutdown

        /// <summary>
        /// This method shuts down the connected AIM process without reconnecting.
        /// </summary>
        public abstract void Shutdown(int timeout = 0);
        #endregion

        #region keep alive signal

        /// <summary>
        /// This method is used to start the periodic ping call that is used to check that the AIM service is responding and that the connection hasn't been lost.
        /// </summary>
        protected internal void StartKeepAliveSignal()
        {
            // The timer is created once and reused, so repeated starts do not attach a second
            // Elapsed handler.
            if (_keepAliveTimer == null)
            {
                // Pings every 15 seconds and repeats until StopKeepAliveSignal or Dispose.
                _keepAliveTimer = new Timer(15*1000);
                _keepAliveTimer.Elapsed += TimerEvent;
            }

            _keepAliveTimer.AutoReset = true;
            _keepAliveTimer.Start();
        }

        internal void StopKeepAliveSignal()
        {
            _keepAliveTimer?.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it can race with service operations on the calling
        /// thread over ConnectionLost.
        /// </summary>
        private void TimerEvent(object sender, ElapsedEventArgs e)
        {
            try
            {
                SimulationService.Ping();
                // Both services must answer; a failure in either marks the connection lost.
                SessionService.Ping();
                ConnectionLost = false;
            }
            catch
            {
                ConnectionLost = true;
                // The callback sees 0 tries and the retry then starts counting at 1, continuing
                // the count TryReconnect would use.
                if (OnConnectionLost?.Invoke(0) == true)
                {
                    TryReconnect(1);
                }            
            }
            _pingCycles++;
            // The health check fires on every fourth tick, about once a minute at the 15-second
            // interval, whether or not the pings succeeded.
            if (_pingCycles >= 4)
            {
                _pingCycles -= 4;
                ConnectionHealthCheck?.Invoke();
            }
        }


        /// <summary>
        /// Used to tell the SDK to launch a non-connecting AIM process exclusively...
        /// The connection classes will use this to launch a connection class to AIM.
        /// The launch AIM instance will not be attached and must be managed by the user.
        /// </summary>
        /// <param name="args">Flags to pass to the launching AIM instance.</param>
        /// <param name="extraFlags">Any additional flags to pass the the AIM instance</param>
        /// <returns>The <see cref="AimProcess"/> that was spawned which encapsulates the process and its flags</returns>
        protected AimProcess StartAim(AimStartupArguments args, params string[] extraFlags)
        {
            return AimLauncherUtil.LaunchAim(args, extraFlags);
        }
        #endregion


        public delegate void ConnectionReEstablishedDelegate();

        public event ConnectionReEstablishedDelegate ConnectionReEstablished;

        public event ConnectionReEstablishedDelegate ConnectionHealthCheck;

        protected void InvokeConnectionReEstablished() { ConnectionReEstablished?.Invoke(); }
        #region Dispose pattern

        /// <summary>
        /// Standard dispose pattern function
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern function
        /// </summary>
        /// <param name="disposing">State of program</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are ignored after the first.
            if (_disposed) return;
            if (disposing)
            {
                // The message client and timer are managed objects, so they are released only on
                // the explicit dispose path, never from a finalizer.
                MessageClient?.Dispose();
                _keepAliveTimer?.Dispose();
            }
            _disposed = true;
        }

        private Timer _keepAliveTimer;
        private bool _disposed;
        #endregion
        #region Protected base class members
        /// <summary>
        /// Gets or sets the AIM connection's simulation level contract.
        /// </summary>
        protected IAimSimulationService SimulationService;

        /// <summary>
        /// Gets or sets the AIM connection's session level contract.
        /// </summary>
        protected IAimSessionService SessionService;
        #endregion

        public AimServicesMessageClient MessageClient { get; } = new AimServicesMessageClient();
        private int _pingCycles;
    }
}
