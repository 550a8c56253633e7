using System.Security.Cryptography.X509Certificates;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    /// <summary>
    /// Loads the certificates that secure a session.
    /// </summary>
    internal static class SecurityUtil
    {
        /// <summary>
        /// Loads a certificate from its encoded bytes.
        /// </summary>
        public static X509Certificate2 LoadCertificate(byte[] certificate)
        {
            return X509CertificateLoader.LoadCertificate(certificate);
        }
    }
}
