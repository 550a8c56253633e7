using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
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
        private class ForeignObject : ArtemisObjectDto
        {
        }

        private class ForeignSetting : ArtemisSettingDto
        {
        }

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
            Assert.Equal(expected.Objects.Select(o => (o.GetType(), o.ObjectId)), actual.Objects.Select(o => (o.GetType(), o.ObjectId)));
            Assert.Equal(expected.Settings.Select(s => s.GetType()), actual.Settings.Select(s => s.GetType()));
            Assert.IsType<AimSimulationOptions>(actual.SimulationOptions);
            Assert.Equal(expected.Geometry.Path, actual.Geometry.Path);
        }

        [Fact]
        public void ToJobSortsObjectsAndSettingsIntoTheJob()
        {
            var package = Package("part.step");
            package.Settings = package.Settings.Append(new TestPostSetting());

            var job = package.ToJob();

            Assert.Equal(package.SimulationId, job.ContextId);
            Assert.Same(package.SimulationOptions, job.SimulationOptions);
            Assert.Same(package.Geometry, job.GeometryImport);
            var objects = package.Objects.ToList();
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

            Assert.Throws<NotSupportedException>(() => withObject.ToJob());
            Assert.Throws<NotSupportedException>(() => withSetting.ToJob());
        }

        [Fact]
        public void APackageGoesToJsonAndBackWhole()
        {
            var package = Package("part.step");
            var file = Path.Combine(TestSession.TemporaryDirectory(), "package.json");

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
            Assert.Equal($"activeSimulation={package.SimulationId:N}\napiVersion=1\n", settings.ReadToEnd().Replace("\r", ""));
        }

        [Fact]
        public void ExportRefusesAMissingGeometryFileAndNoPackages()
        {
            var folder = TestSession.TemporaryDirectory();

            Assert.Throws<FileNotFoundException>(() =>
                DtoUtil.ExportSimulationFiles(new[] { Package(Path.Combine(folder, "missing.step")) }, Path.Combine(folder, "a.artemis")));
            Assert.Throws<ArgumentException>(() =>
                DtoUtil.ExportSimulationFiles(new AimSimulationPackage[0], Path.Combine(folder, "b.artemis")));
        }
    }
}
