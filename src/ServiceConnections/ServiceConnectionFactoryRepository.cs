/*
 * Finds connection factories in the allowlisted plugin DLLs beside this assembly and returns them
 * by connection type. Creating an instance scans the directory. The factory map, the allowlist and
 * the loaded-file set are static, so every instance shares them and skips files already recorded
 * as loaded. Lookups ignore case because keys are lowercased both when stored and when looked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Melmedex.Artemis.Simulation.Client.Exceptions;

namespace Melmedex.Artemis.Simulation.Client.ServiceConnections
{
    /// <summary>
    /// Used to store the implementations of the <see cref="IServiceConnectionFactory"/>
    /// </summary>
    internal class ServiceConnectionFactoryRepository
    {
        #region private attributes
        /// <summary>
        /// Keyed by the lowercased ConnectionType, so a later factory with the same type replaces
        /// an earlier one.
        /// </summary>
        private static readonly IDictionary<String, IServiceConnectionFactory> _factories = new Dictionary<String, IServiceConnectionFactory>();
        private static readonly ISet<String> _legalPlugins = new HashSet<String>
                                                                       {
                                                                           "Melmedex.Artemis.Simulation.Client.Wcf.dll",
                                                                           "Melmedex.Artemis.Simulation.Client.SignalR.dll",
                                                                           "Melmedex.Artemis.Simulation.Client.Mock.dll",
                                                                       };
        /// <summary>
        /// Holds full paths, because it is checked against Directory.GetFiles entries. A path is
        /// added only after all of its types are processed, so a file that threw is tried again on
        /// the next scan.
        /// </summary>
        private static readonly ISet<String> _loadedAssemblies = new HashSet<String>();

        public ServiceConnectionFactoryRepository()
        {
            ScanForAssemblies();
        }
        #endregion

        private void ScanForAssemblies()
        {
            String directoryName = Path.GetDirectoryName(typeof(ServiceConnectionFactoryRepository).Assembly.Location);
            // A null or empty directory ends the scan with no factories registered.
            if (String.IsNullOrEmpty(directoryName))
            {
                return;
            }

            foreach (String fileName in Directory.GetFiles(directoryName))
            {
                // The ".dll" check and the allowlist lookup are both case-sensitive, and the
                // allowlist is matched against the bare file name.
                if (!fileName.EndsWith(".dll") || !_legalPlugins.Contains(Path.GetFileName(fileName)) || _loadedAssemblies.Contains(fileName)) continue;

                try
                {
                    Type[] types = Assembly.LoadFrom(fileName).GetTypes();
                    foreach (Type type in types)
                    {
                        // Activator.CreateInstance needs a public parameterless constructor; if
                        // one is missing, the exception stops this file and it is not recorded.
                        if (!typeof(IServiceConnectionFactory).IsAssignableFrom(type) || !type.IsClass || type.IsAbstract)
                        {
                            continue;
                        }

                        var factory = (IServiceConnectionFactory) Activator.CreateInstance(type);
                        _factories[factory.ConnectionType.ToLowerInvariant()] = factory;
                    }
                    _loadedAssemblies.Add(fileName);
                }
                catch{}//note: only legal assemblies are loaded; exceptions shouldn't happen
            }
        }

        public IServiceConnectionFactory GetFactory(String connectionType)
        {            
            // For example, "WCF" and "wcf" both look up the key "wcf".
            if (!_factories.TryGetValue(connectionType.ToLowerInvariant(), out var factory))
            {
                throw new KeyNotFoundException($"No connection mechanism is available for {connectionType}. Ensure the binaries for the connection type are locally available.");
            }

            return factory;
        }
    }
}
