using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Xunit;

// The tests share the process environment (MELMEDEX_AIM_ROOT), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Artemis.Simulation.Client.Tests
{
    /// <summary>
    /// A post setting of the caller's own.
    /// </summary>
    public class TestPostSetting : AimPostSettingDto
    {
    }

    /// <summary>
    /// Starts sessions of the AIM stand-in the way a caller does.
    /// </summary>
    internal static class TestSession
    {
        public static readonly X509Certificate2 Certificate = CreateCertificate();

        /// <summary>
        /// The stand-in of the AIM install, in the repository's stubs folder.
        /// </summary>
        public static readonly string AimRoot = FindAimRoot();

        static TestSession()
        {
            Environment.SetEnvironmentVariable("MELMEDEX_AIM_ROOT", AimRoot);
        }

        public static X509Certificate2 CreateCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Artemis test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        private static string FindAimRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "aim")))
            {
                folder = folder.Parent;
            }

            return Path.Combine(folder.FullName, "stubs", "aim");
        }

        public static string TemporaryDirectory()
        {
            return Directory.CreateTempSubdirectory("artemis-test").FullName;
        }

        public static string GeometryFile(string folder)
        {
            var path = Path.Combine(folder, "part.step");
            File.WriteAllText(path, "ISO-10303-21;");
            return path;
        }

        public static AimStartupArguments Arguments(bool interactive = false)
        {
            return new AimStartupArguments
            {
                CommunicationChannelType = ConnectionType.Mocked,
                TemporaryDirectory = TemporaryDirectory(),
                Interactive = interactive
            };
        }

        public static ArtemisAim Start(bool interactive = false)
        {
            return new ArtemisAim(Certificate, Arguments(interactive));
        }
    }
}
