// Stand-in of the AIM service: a connection to a session of the in-process stand-in.
using System.Security.Cryptography.X509Certificates;
using Melmedex.Artemis.Simulation.Client.Exceptions;
using Melmedex.Artemis.Simulation.Client.ServiceConnections;

namespace Melmedex.Artemis.Simulation.Client.Mock
{
    /// <summary>
    /// Connects a client to a session of the in-process stand-in of the AIM service.
    /// </summary>
    internal class MockServicesConnection : AimServicesConnection
    {
        private readonly X509Certificate2 _certificate;
        private readonly string _uri;
        private readonly AimProcess _process;
        private readonly bool _terminateOnClose;
        private MockAimSession _session;

        /// <summary>
        /// Launches the AIM program, starts a session for it and connects to that session.
        /// </summary>
        public MockServicesConnection(X509Certificate2 certificate, AimStartupArguments startupArguments)
        {
            _certificate = certificate;
            _process = StartAim(startupArguments);
            _terminateOnClose = startupArguments.TerminateAimOnClose;
            _uri = MockAimSession.Start(certificate, startupArguments.Interactive);
            Connect();
        }

        /// <summary>
        /// Connects to the session running under <paramref name="uri"/>.
        /// </summary>
        public MockServicesConnection(X509Certificate2 certificate, string uri)
        {
            _certificate = certificate;
            _uri = uri;
            Connect();
        }

        public override string Uri => _uri;

        private void Connect()
        {
            if (!TryReconnect())
            {
                throw new ConnectionLostException();
            }

            StartKeepAliveSignal();
        }

        /// <inheritdoc />
        public override void Reconnect()
        {
            _session = MockAimSession.Join(_uri, _certificate, MessageClient);
            SimulationService = _session;
            SessionService = _session;
            InvokeConnectionReEstablished();
        }

        /// <inheritdoc />
        public override void Shutdown(int timeout = 0)
        {
            _session?.End();
            StopKeepAliveSignal();
            if (_process == null || _process.BaseProcess.HasExited)
            {
                return;
            }

            _process.BaseProcess.Kill(true);
            if (timeout > 0)
            {
                _process.BaseProcess.WaitForExit(timeout);
            }
            else
            {
                _process.BaseProcess.WaitForExit();
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing && _terminateOnClose)
            {
                Shutdown();
            }

            base.Dispose(disposing);
        }
    }
}
