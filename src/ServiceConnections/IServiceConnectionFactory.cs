using System.Security.Cryptography.X509Certificates;

namespace Melmedex.Artemis.Simulation.Client.ServiceConnections
{
    /// <summary>
    /// Creates the connections of one connection type; plug-ins implement it.
    /// </summary>
    public interface IServiceConnectionFactory
    {
        /// <summary>
        /// The name of the connection type, such as "Mocked".
        /// </summary>
        string ConnectionType { get; }

        /// <summary>
        /// Starts a local AIM session and connects to it.
        /// </summary>
        /// <param name="certificate">The certificate that secures the session.</param>
        /// <param name="startupArguments">The arguments to start AIM with.</param>
        AimServicesConnection CreateLocal(X509Certificate2 certificate, AimStartupArguments startupArguments);

        /// <summary>
        /// Connects to a running AIM session.
        /// </summary>
        /// <param name="certificate">The certificate of the session.</param>
        /// <param name="uri">The URI of the session.</param>
        AimServicesConnection ConnectRemote(X509Certificate2 certificate, string uri);
    }
}
