/*
 * Tests the DTO helpers for simulation packages: sorting a package's objects and settings into a
 * Job, JSON round trips through a string and a file, exporting packages into .artemis zip
 * archives, and creating and exporting simulations in a live session. Package builds one object of
 * each of four kinds and two simulation settings around a given geometry path. AssertSame compares
 * packages by ids, types and setting type names, because deserialized packages hold new instances.
 * Archives are read back entry by entry through System.IO.Compression.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Objects;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Client.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Geometry;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Fluid;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.SimulationSteps;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Xunit;

namespace Melmedex.Artemis.Simulation.Client.Tests
{
    public class DtoUtilTests
    {
        /// <summary>
        /// A minimal object type and setting type that a job has no list for, used to make ToJob
        /// refuse them.
        /// </summary>
        private class ForeignObject : ArtemisObjectDto
        {
        }

        private class ForeignSetting : ArtemisSettingDto
        {
        }

        /// <summary>
        /// Every call draws fresh ids for the package and each object, so two packages never share
        /// ids even when they share a geometry path.
        /// </summary>
        private static AimSimulationPackage Package(string geometryPath)
        {
            return new AimSimulationPackage
            {
                SimulationId = Guid.NewGuid(),
                Objects = new ArtemisObjectDto[]
                {
                    new PhysicsBoundaryDto { ObjectId = Guid.NewGuid() },
                    new PhysicsRegionDto { ObjectId = Guid.NewGuid() },
                    new AuxiliaryDefinitionDto { ObjectId = Guid.NewGuid() },
                    new ResultDefinitionDto { ObjectId = Guid.NewGuid() }
                },
                Settings = new ArtemisSettingDto[] { new GravitySettings(), new MultistepOptions() },
                SimulationOptions = new AimSimulationOptions(),
                Geometry = new GeometryFileImport { Path = geometryPath }
            };
        }

        private static void AssertSame(AimSimulationPackage expected, AimSimulationPackage actual)
        {
            Assert.Equal(expected.SimulationId, actual.SimulationId);
            // Objects are compared as (id, type) pairs sorted by id, because their order after a
            // round trip is not relied on.
            Assert.Equal(expected.Objects.Select(o => (o.ObjectId, o.GetType())).OrderBy(o => o.ObjectId),
                actual.Objects.Select(o => (o.ObjectId, o.GetType())).OrderBy(o => o.ObjectId));
            Assert.Equal(expected.Settings.Select(s => s.GetType().Name).OrderBy(n => n), actual.Settings.Select(s => s.GetType().Name).OrderBy(n => n));
            // Only the type of the options is checked; their values are not compared.
            Assert.IsType<AimSimulationOptions>(actual.SimulationOptions);
            Assert.Equal(expected.Geometry.Path, actual.Geometry.Path);
        }

        [Fact]
        public void ToJobSortsObjectsAndSettingsIntoTheJob()
        {
            var package = Package("part.step");
            package.Settings = package.Settings.Append(new TestPostSetting());

            var job = package.ToJob();

            // The package id becomes the job's ContextId, and the options and geometry are carried
            // over as the same instances.
            Assert.Equal(package.SimulationId, job.ContextId);
            Assert.Same(package.SimulationOptions, job.SimulationOptions);
            Assert.Same(package.Geometry, job.GeometryImport);
            var objects = package.Objects.ToList();
            // Each object lands in the list for its kind, in the order Package creates them. Of
            // the three settings, the two simulation settings go to SimulationSettings and
            // TestPostSetting goes to PostSettings.
            Assert.Same(objects[0], Assert.Single(job.PhysicsBoundaries));
            Assert.Same(objects[1], Assert.Single(job.PhysicsRegions));
            Assert.Same(objects[2], Assert.Single(job.AuxiliaryDefinitions));
            Assert.Same(objects[3], Assert.Single(job.ResultDefinitions));
            Assert.Equal(2, job.SimulationSettings.Count());
            Assert.IsType<TestPostSetting>(Assert.Single(job.PostSettings));
        }

        [Fact]
        public void ToJobRefusesObjectsAndSettingsAJobCannotHold()
        {
            var withObject = Package("part.step");
            withObject.Objects = new ArtemisObjectDto[] { new ForeignObject() };
            var withSetting = Package("part.step");
            withSetting.Settings = new ArtemisSettingDto[] { new ForeignSetting() };

            // Any object or setting outside the known kinds makes ToJob throw
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => withObject.ToJob());
            Assert.Throws<NotSupportedException>(() => withSetting.ToJob());
        }

        [Fact]
        public void APackageGoesToJsonAndBackWhole()
        {
            var package = Package("part.step");
            var file = Path.Combine(TestSession.TemporaryDirectory(), "package.json");

            // Both the generic string loader and the Type-based file loader are exercised, and
            // both must rebuild the package whole.
            var fromString = DtoUtil.LoadFromJsonString<AimSimulationPackage>(package.ToJsonString());
            package.ExportJsonFile(file);
            var fromFile = (AimSimulationPackage) DtoUtil.LoadFromJsonFile(typeof(AimSimulationPackage), file);

            AssertSame(package, fromString);
            AssertSame(package, fromFile);
        }

        [Fact]
        public void ExportWritesThePackagesTheGeometryAndTheSettings()
        {
            var folder = TestSession.TemporaryDirectory();
            var geometry = TestSession.GeometryFile(folder);
            var package = Package(geometry);

            // The output path has no extension, and the archive is expected as out.artemis beside
            // it.
            DtoUtil.ExportSimulationFiles(new[] { package }, Path.Combine(folder, "out"));

            using var zip = ZipFile.OpenRead(Path.Combine(folder, "out.artemis"));
            var json = zip.GetEntry($"simulation_{package.SimulationId}.json");
            using (var reader = new StreamReader(json.Open()))
            {
                var written = DtoUtil.LoadFromJsonString<AimSimulationPackage>(reader.ReadToEnd());
                package.Geometry.Path = Path.GetFileName(geometry);
                AssertSame(package, written);
            }

            Assert.NotNull(zip.GetEntry(Path.GetFileName(geometry)));
            using var settings = new StreamReader(zip.GetEntry("settings.ini").Open());
            // settings.ini names the active simulation by its id in N format, 32 hex digits
            // without hyphens, followed by the apiVersion line. Carriage returns are stripped so
            // the check holds for either line ending.
            Assert.Equal($"activeSimulation={package.SimulationId:N}\napiVersion=1\n", settings.ReadToEnd().Replace("\r", ""));
        }

        [Fact]
        public void ExportKeepsApartGeometryFilesOfTheSameName()
        {
            var folder = TestSession.TemporaryDirectory();
            // Both geometry files come from TestSession.GeometryFile and so share a file name. The
            // second one is overwritten with different content.
            var other = TestSession.GeometryFile(TestSession.TemporaryDirectory());
            File.WriteAllText(other, "other part");
            var packages = new[] { Package(TestSession.GeometryFile(folder)), Package(other) };
            var archive = Path.Combine(folder, "out.artemis");

            DtoUtil.ExportSimulationFiles(packages, archive);

            // Each package's stored geometry path must lead to an entry with its own content: the
            // first entry holds the text GeometryFile wrote, the second the overwritten text. The
            // two same-named files are therefore not merged into one entry.
            var geometry = packages.Select(package => DtoUtil.LoadFromJsonString<AimSimulationPackage>(
                ReadEntry(archive, $"simulation_{package.SimulationId}.json")).Geometry.Path);
            Assert.Equal(new[] { "ISO-10303-21;", "other part" }, geometry.Select(entry => ReadEntry(archive, entry)));
        }

        [Fact]
        public void ExportRefusesAMissingGeometryFileAndNoPackages()
        {
            var folder = TestSession.TemporaryDirectory();

            // A geometry path that does not exist fails with FileNotFoundException, and an empty
            // package list fails with ArgumentException.
            Assert.Throws<FileNotFoundException>(() =>
                DtoUtil.ExportSimulationFiles(new[] { Package(Path.Combine(folder, "missing.step")) }, Path.Combine(folder, "a.artemis")));
            Assert.Throws<ArgumentException>(() =>
                DtoUtil.ExportSimulationFiles(new AimSimulationPackage[0], Path.Combine(folder, "b.artemis")));
        }

        [Fact]
        public async Task ASimulationIsCreatedFromAPackageAndQueriedBack()
        {
            var folder = TestSession.TemporaryDirectory();
            var package = Package(TestSession.GeometryFile(folder));
            // Same geometry file, but a separate package with its own ids.
            var asyncPackage = Package(package.Geometry.Path);
            using var aim = TestSession.Start();

            var simulation = aim.CreateAimSimulation(package);
            var asyncSimulation = await aim.CreateAimSimulationAsync(asyncPackage);

            Assert.Equal(package.SimulationId, simulation.SimulationId);
            // Querying the package back gives the ids, types and geometry path the simulation was
            // created from.
            AssertSame(package, simulation.QuerySimulationPackage());
            AssertSame(asyncPackage, await asyncSimulation.QuerySimulationPackageAsync());
            var bare = aim.CreateAimSimulation(new AimSimulationOptions());
            // A simulation created from options alone has no geometry in its package.
            Assert.Null(bare.QuerySimulationPackage().Geometry);
            Assert.Null((await bare.QuerySimulationPackageAsync()).Geometry);
        }

        /// <summary>
        /// Opens the archive anew for each entry. ZipArchive.GetEntry returns null for an unknown
        /// name, so a missing entry fails the test on Open.
        /// </summary>
        private static string ReadEntry(string archive, string entry)
        {
            using var zip = ZipFile.OpenRead(archive);
            using var reader = new StreamReader(zip.GetEntry(entry).Open());
            return reader.ReadToEnd();
        }

        [Fact]
        public async Task SimulationsOfASessionAreExportedToArtemisFiles()
        {
            var folder = TestSession.TemporaryDirectory();
            var geometry = TestSession.GeometryFile(folder);
            using var aim = TestSession.Start();
            var first = aim.CreateAimSimulation(Package(geometry));
            var second = aim.CreateAimSimulation(Package(geometry));

            // A simulation exports itself alone. The session exports all of its simulations, and
            // the simulation passed in, or the last one when none is given, becomes the active
            // simulation in settings.ini.
            first.ExportSimulationFile(Path.Combine(folder, "first.artemis"));
            await second.ExportSimulationFileAsync(Path.Combine(folder, "second.artemis"));
            aim.ExportSimulationFile(Path.Combine(folder, "all.artemis"), first);
            await aim.ExportSimulationFileAsync(Path.Combine(folder, "last.artemis"));

            Assert.StartsWith($"activeSimulation={first.SimulationId:N}", ReadEntry(Path.Combine(folder, "first.artemis"), "settings.ini"));
            Assert.StartsWith($"activeSimulation={second.SimulationId:N}", ReadEntry(Path.Combine(folder, "second.artemis"), "settings.ini"));
            Assert.StartsWith($"activeSimulation={first.SimulationId:N}", ReadEntry(Path.Combine(folder, "all.artemis"), "settings.ini"));
            var last = aim.GetAimSimulations().Last().SimulationId;
            Assert.StartsWith($"activeSimulation={last:N}", ReadEntry(Path.Combine(folder, "last.artemis"), "settings.ini"));
            foreach (var simulation in new[] { first, second })
            {
                var written = DtoUtil.LoadFromJsonString<AimSimulationPackage>(
                    ReadEntry(Path.Combine(folder, "all.artemis"), $"simulation_{simulation.SimulationId}.json"));
                // The session export holds a package for every simulation, with the geometry
                // reduced to its file name and all four objects kept.
                Assert.Equal("part.step", written.Geometry.Path);
                Assert.Equal(4, written.Objects.Count());
            }
        }
    }
}
