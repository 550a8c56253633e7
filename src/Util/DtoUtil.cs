/*
 * Extension helpers move simulation data between a live AimSimulation, an AimSimulationPackage, a
 * Job and a zipped export archive. To create a simulation from a package, the code casts the
 * package's options, creates the simulation under the package's id, and then submits the package
 * converted into a job. Querying runs the other way, reading object, setting, option and geometry
 * state back into a package. Export stages JSON files, copied geometry and a settings.ini in a
 * fresh temporary directory, zips that directory to the target path, and always tries to delete
 * the directory. The JSON helpers use DataContractJsonSerializer with UTF-8 as the default
 * encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Contracts.Data.Objects;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Client;
using Melmedex.Artemis.Simulation.Contracts.Data.Geometry;
using Melmedex.Artemis.Simulation.Contracts.Data.Jobs;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    public static class DtoUtil
    {
        #region ArtemisAim

        /// <summary>
        /// The simulation must exist before the job is submitted to it. The cast throws
        /// InvalidCastException if the package's options are not AimSimulationOptions. The
        /// package's id serves as the simulation id and, through ToJob, as the job's ContextId.
        /// </summary>
        public static AimSimulation CreateAimSimulation(this ArtemisAim artemisAim, AimSimulationPackage package)
        {
            var simulation = artemisAim.CreateAimSimulation(
                (AimSimulationOptions) package.SimulationOptions,
                package.SimulationId);

            simulation.SubmitJob(package.ToJob());

            return simulation;
        }

        /// <summary>
        /// Asynchronous counterpart of the method above. Submission is awaited only after creation
        /// has completed, so the job always goes to an existing simulation.
        /// </summary>
        public static async Task<AimSimulation> CreateAimSimulationAsync(this ArtemisAim artemisAim, AimSimulationPackage package)
        {
            var simulation = await artemisAim.CreateAimSimulationAsync(
                (AimSimulationOptions) package.SimulationOptions,
                package.SimulationId);

            await simulation.SubmitJobAsync(package.ToJob());

            return simulation;
        }

        #endregion

        #region AimSimulation

        public static AimSimulationPackage QuerySimulationPackage(this AimSimulation simulation)
        {
            var objects = simulation.QueryObjectStates().Values.Select(data => data.ObjectDto).ToList();
            var settings = simulation.QuerySettingStates().Values
                .SelectMany(data => data)
                .Select(data => data.SettingsDto).ToList();
            var simulationOptions = simulation.QuerySimulationState().SimulationOptions;
            // A simulation without geometry statistics gives a package without geometry.
            var geometryUri = simulation.QueryGeometryStatistics()?.GeometrySourceUri;

            return new AimSimulationPackage()
            {
                SimulationId = simulation.SimulationId,
                Objects = objects,
                Settings = settings,
                SimulationOptions = simulationOptions,
                Geometry = geometryUri == null ? null : new GeometryFileImport
                {
                    Path = new Uri(geometryUri).LocalPath
                }
            };
        }

        /// <summary>
        /// Same package as the synchronous version, but the queries are awaited one after another
        /// in order: objects, settings, options, geometry. The { } pattern produces a null Geometry
        /// both when there are no statistics and when the source URI is null.
        /// </summary>
        public static async Task<AimSimulationPackage> QuerySimulationPackageAsync(this AimSimulation simulation)
        {
            return new AimSimulationPackage()
            {
                SimulationId = simulation.SimulationId,
                Objects = (await simulation.QueryObjectStatesAsync()).Values.Select(data => data.ObjectDto).ToList(),
                Settings = (await simulation.QuerySettingStatesAsync()).Values.SelectMany(data => data)
                    .Select(data => data.SettingsDto).ToList(),
                SimulationOptions = (await simulation.QuerySimulationStateAsync()).SimulationOptions,
                Geometry = (await simulation.QueryGeometryStatisticsAsync())?.GeometrySourceUri is { } geometryUri ? new GeometryFileImport
                {
                    Path = new Uri(geometryUri).LocalPath
                } : null
            };
        }

        #endregion

        #region AimSimulationPackage

        /// <summary>
        /// Exports one simulation; its own id becomes the active simulation in the archive.
        /// </summary>
        public static void ExportSimulationFile(this AimSimulation simulation, string path)
        {
            simulation.QuerySimulationPackage().ExportSimulationFile(path);
        }

        public static async Task ExportSimulationFileAsync(this AimSimulation simulation, string path)
        {
            (await simulation.QuerySimulationPackageAsync()).ExportSimulationFile(path);
        }

        /// <summary>
        /// Exports every simulation of the instance into a single archive. Without an active
        /// simulation, Guid.Empty is passed, so the last package becomes active. With no
        /// simulations at all, ExportSimulationFiles throws ArgumentException.
        /// </summary>
        public static void ExportSimulationFile(this ArtemisAim aim, string path, AimSimulation? activeSimulation = null)
        {
            var packages = aim.GetAimSimulations()
                .Select(simulation => simulation.QuerySimulationPackage())
                .ToList();

            ExportSimulationFiles(packages, path, activeSimulation?.SimulationId ?? default);
        }

        /// <summary>
        /// Each simulation is queried in sequence, not concurrently; the archive itself is written
        /// synchronously.
        /// </summary>
        public static async Task ExportSimulationFileAsync(this ArtemisAim aim, string path, AimSimulation? activeSimulation = null)
        {
            var packages = new List<AimSimulationPackage>();

            foreach (var simulation in aim.GetAimSimulations())
            {
                packages.Add(await simulation.QuerySimulationPackageAsync());
            }

            ExportSimulationFiles(packages, path, activeSimulation?.SimulationId ?? default);
        }

        public static void ExportSimulationFile(this AimSimulationPackage package, string path)
        {
            ExportSimulationFiles(new[] {package}, path, package.SimulationId);
        }

        /// <summary>
        /// A null or empty path throws before any directory is created. Each package becomes a
        /// simulation_{id}.json file in the archive, and its geometry file is stored next to it.
        /// </summary>
        public static void ExportSimulationFiles(IEnumerable<AimSimulationPackage> packages,
            string path, Guid activeSimulation = default)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            // A new GUID per call keeps concurrent exports from sharing a staging directory. The
            // "N" format gives 32 hex digits with no hyphens.
            var tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Artemis", "Export",
                Guid.NewGuid().ToString("N")));

            try
            {
                // Only the file-name part is checked, so a dot in a folder name does not count.
                // For example, out/run becomes out/run.artemis, while out/run.zip stays unchanged.
                if (!Path.GetFileName(path).Contains("."))
                {
                    path += ".artemis";
                }

                // Stays null for an empty sequence, which is detected after the loop; otherwise it
                // supplies the default active id.
                AimSimulationPackage? lastPackage = null;
                // Maps each archive entry name to the full source path placed there. This tells
                // the same file referenced twice apart from different files that share a name.
                var archivedGeometry = new Dictionary<string, string>();

                foreach (var package in packages)
                {
                    lastPackage = package;

                    string? geometryFileName = null;

                    if (package.Geometry is not null)
                    {
                        // Only the bare file name goes into the archive; a different file whose
                        // name is already taken goes in under the simulation's id.
                        geometryFileName = Path.GetFileName(package.Geometry.Path);

                        if (String.IsNullOrEmpty(geometryFileName) || !File.Exists(package.Geometry.Path))
                        {
                            throw new FileNotFoundException(
                                $"The geometry file specified in simulation {package.SimulationId} could not be reached");
                        }

                        var sourcePath = Path.GetFullPath(package.Geometry.Path);

                        // Example: if a/mesh.stl is archived first as mesh.stl and a later package
                        // references b/mesh.stl, the later file is stored as {id:N}_mesh.stl. A
                        // second reference to a/mesh.stl keeps the name mesh.stl.
                        if (archivedGeometry.TryGetValue(geometryFileName, out var archivedPath) && archivedPath != sourcePath)
                        {
                            geometryFileName = $"{package.SimulationId:N}_{geometryFileName}";
                        }

                        archivedGeometry[geometryFileName] = sourcePath;
                    }

                    // The serialized copy holds only the archive entry name as its geometry path,
                    // not the source path, so it points to the copied file inside the archive.
                    ExportJsonFile(
                        path: Path.Combine(tempDir.FullName, $"simulation_{package.SimulationId}.json"),
                        dto: new AimSimulationPackage
                        {
                            Geometry = geometryFileName == null
                                ? null
                                : new GeometryFileImport {Path = geometryFileName},
                            Objects = package.Objects,
                            Settings = package.Settings,
                            SimulationId = package.SimulationId,
                            SimulationOptions = package.SimulationOptions
                        });

                    if (geometryFileName is not null)
                    {
                        var geometryPath = Path.Combine(tempDir.FullName, geometryFileName);

                        // Several simulations may reference the same geometry file; the first copy
                        // wins and later packages with that same file reuse it instead of failing
                        // on an existing destination.
                        if (!File.Exists(geometryPath))
                        {
                            File.Copy(package.Geometry!.Path, geometryPath);
                        }
                    }
                }

                // For an empty sequence, the staging directory has already been created; the
                // finally block removes it before this exception propagates.
                if (lastPackage is null)
                {
                    throw new ArgumentException("No simulations provided to export", nameof(packages));
                }

                // Guid.Empty means no active simulation was given.
                var activeSimulationId = activeSimulation == Guid.Empty
                    ? lastPackage.SimulationId
                    : activeSimulation;

                // Written after the loop because the active id may depend on the last package.
                File.WriteAllLines(
                    Path.Combine(tempDir.FullName, "settings.ini"),
                    new[]
                    {
                        // sets the active simulation when loading the file
                        $"activeSimulation={activeSimulationId:N}",
                        // sets the file's API version when saved
                        $"apiVersion={ArtemisDto.ApiVersion}"
                    });

                // Zipping is the last step, so an exception earlier leaves no archive at the
                // target path. CreateFromDirectory throws IOException if a file already exists at
                // that path.
                ZipFile.CreateFromDirectory(tempDir.FullName, path);
            }
            finally
            {
                // Errors during cleanup are swallowed, so they cannot replace the export's own
                // exception or fail an export that succeeded.
                try
                {
                    Directory.Delete(tempDir.FullName, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Options, geometry import and context id are copied straight from the package. The cast
        /// throws if the options are not AimSimulationOptions. Objects and then settings are then
        /// split into the job's typed collections.
        /// </summary>
        public static Job ToJob(this AimSimulationPackage package)
        {
            var job = new Job()
            {
                SimulationOptions = (AimSimulationOptions) package.SimulationOptions,
                GeometryImport = package.Geometry,
                ContextId = package.SimulationId
            };

            job.SortObjectManipulationIntoJob(package.Objects);
            job.SortSettingsManipulationIntoJob(package.Settings);

            return job;
        }

        #endregion

        #region Misc DTO utils

        /// <summary>
        /// Serializing with the runtime type, not ArtemisDto, writes the members of the derived
        /// DTO. The serializer writes UTF-8 into the memory stream, which is decoded back into a
        /// string here.
        /// </summary>
        public static string ToJsonString(this ArtemisDto dto)
        {
            var json = new DataContractJsonSerializer(dto.GetType());

            using var stream = new MemoryStream();
            json.WriteObject(stream, dto);

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// File.WriteAllText with Encoding.UTF8 writes a byte-order mark; File.ReadAllText in the
        /// loaders recognizes it.
        /// </summary>
        public static void ExportJsonFile(this ArtemisDto dto, string path, Encoding? encoding = null)
        {
            File.WriteAllText(path, dto.ToJsonString(), encoding ?? Encoding.UTF8);
        }

        public static TDto LoadFromJsonString<TDto>(string data) where TDto : ArtemisDto
        {
            return (TDto) LoadFromJsonString(typeof(TDto), data);
        }

        /// <summary>
        /// The string is encoded back into UTF-8 bytes because the serializer reads from a stream.
        /// The result is cast to ArtemisDto, so dtoType must derive from it.
        /// </summary>
        public static ArtemisDto LoadFromJsonString(Type dtoType, string data)
        {
            var json = new DataContractJsonSerializer(dtoType);

            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(data));

            return (ArtemisDto) json.ReadObject(stream)!;
        }

        /// <summary>
        /// The whole file is read into memory before it is deserialized.
        /// </summary>
        public static ArtemisDto LoadFromJsonFile(Type dtoType, string path, Encoding? encoding = null)
        {
            return LoadFromJsonString(dtoType, File.ReadAllText(path, encoding ?? Encoding.UTF8));
        }

        public static TDto LoadFromJsonFile<TDto>(string path, Encoding? encoding = null) where TDto : ArtemisDto
        {
            var data = File.ReadAllText(path, encoding ?? Encoding.UTF8);
            return (TDto) LoadFromJsonString(typeof(TDto), data);
        }

        /// <summary>
        /// Type checks run in the order shown, so a DTO matching more than one type goes to the
        /// first list. An unsupported DTO throws before any job property is assigned, which leaves
        /// the job unchanged. New items are appended after existing ones, and a null collection is
        /// replaced by the new list.
        /// </summary>
        internal static Job SortObjectManipulationIntoJob(this Job job, IEnumerable<ArtemisObjectDto> dtos)
        {
            var boundaries = new List<PhysicsBoundaryDto>();
            var regions = new List<PhysicsRegionDto>();
            var auxiliaryDefinitions = new List<AuxiliaryDefinitionDto>();
            var resultDefinitions = new List<ResultDefinitionDto>();

            foreach (var dto in dtos)
            {
                if (dto is PhysicsBoundaryDto boundary)
                {
                    boundaries.Add(boundary);
                }
                else if (dto is PhysicsRegionDto region)
                {
                    regions.Add(region);
                }
                else if (dto is AuxiliaryDefinitionDto auxiliaryDefinition)
                {
                    auxiliaryDefinitions.Add(auxiliaryDefinition);
                }
                else if (dto is ResultDefinitionDto resultDefinition)
                {
                    resultDefinitions.Add(resultDefinition);
                }
                else
                {
                    throw new NotSupportedException(
                        $"The DTO type {dto.GetType()} is an ArtemisObjectDto, but is not usable within a Job");
                }
            }

            // Concat is lazy: the job holds a deferred sequence over the earlier collection plus
            // this list.
            job.PhysicsBoundaries = job.PhysicsBoundaries != null
                ? job.PhysicsBoundaries.Concat(boundaries)
                : boundaries;

            job.PhysicsRegions = job.PhysicsRegions != null
                ? job.PhysicsRegions.Concat(regions)
                : regions;

            job.AuxiliaryDefinitions = job.AuxiliaryDefinitions != null
                ? job.AuxiliaryDefinitions.Concat(auxiliaryDefinitions)
                : auxiliaryDefinitions;

            job.ResultDefinitions = job.ResultDefinitions != null
                ? job.ResultDefinitions.Concat(resultDefinitions)
                : resultDefinitions;

            return job;
        }

        /// <summary>
        /// Follows the same rules as SortObjectManipulationIntoJob: checks are made in order, an
        /// unsupported type throws before the job is modified, and items are appended after
        /// existing ones or replace a null collection.
        /// </summary>
        internal static Job SortSettingsManipulationIntoJob(this Job job, IEnumerable<ArtemisSettingDto> dtos)
        {
            var simulationSettings = new List<AimSimulationSettingDto>();
            var postSettings = new List<AimPostSettingDto>();

            foreach (var dto in dtos)
            {
                if (dto is AimSimulationSettingDto simulationSetting)
                {
                    simulationSettings.Add(simulationSetting);
                }
                else if (dto is AimPostSettingDto postSetting)
                {
                    postSettings.Add(postSetting);
                }
                else
                {
                    throw new NotSupportedException(
                        $"The DTO type {dto.GetType()} is an ArtemisSettingDto, but is not usable within a Job");
                }
            }

            job.SimulationSettings = job.SimulationSettings != null
                ? job.SimulationSettings.Concat(simulationSettings)
                : simulationSettings;

            job.PostSettings = job.PostSettings != null
                ? job.PostSettings.Concat(postSettings)
                : postSettings;

            return job;
        }

        #endregion
    }
}
