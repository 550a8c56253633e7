namespace Melmedex.Artemis.Common
{
    /// <summary>
    /// Version and install information shared by the ARTEMIS clients.
    /// </summary>
    public static class VersionInfo
    {
        /// <summary>
        /// The environment variable holding the AIM install root.
        /// </summary>
        public const string AimInstallEnvVar = "MELMEDEX_AIM_ROOT";
    }
}
