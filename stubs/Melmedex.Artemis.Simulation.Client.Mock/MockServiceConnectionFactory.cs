// Stand-in of the AIM service: the factory of the "Mocked" connection plug-in.
using System.Security.Cryptography.X509Certificates;
using Melmedex.Artemis.Simulation.Client.ServiceConnections;

namespace Melmedex.Artemis.Simulation.Client.Mock
{
    /// <summary>
    /// Creates the connections to the in-process stand-in of the AIM service.
    /// </summary>
    public class MockServiceConnectionFactory : IServiceConnectionFactory
    {
        /// <inheritdoc />
        public string ConnectionType => "Mocked";

        /// <inheritdoc />
        public AimServicesConnection CreateLocal(X509Certificate2 certificate, AimStartupArguments startupArguments)
        {
            return new MockServicesConnection(certificate, startupArguments);
        }

        /// <inheritdoc />
        public AimServicesConnection ConnectRemote(X509Certificate2 certificate, string uri)
        {
            return new MockServicesConnection(certificate, uri);
        }
    }
}
