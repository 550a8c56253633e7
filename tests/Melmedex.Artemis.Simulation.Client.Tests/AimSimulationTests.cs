/*
 * Drives one AimSimulation against a session started through TestSession: geometry import, storing
 * and querying objects and settings, meshing and solving with their message events, result
 * evaluation and solver files. xUnit creates a new instance for every test, so each test gets its
 * own temporary folder, its own session and a fresh simulation from the constructor. Dispose ends
 * that session. Most operations are called in both sync and async form, and the assertions check
 * the combined effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Data.Queries;
using Melmedex.Artemis.Simulation.Client.Exceptions;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Geometry;
using Melmedex.Artemis.Simulation.Contracts.Data.Jobs;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Post.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Fluid;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.SimulationSteps;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Xunit;

namespace Melmedex.Artemis.Simulation.Client.Tests
{
    public sealed class AimSimulationTests : IDisposable
    {
        private readonly string _folder = TestSession.TemporaryDirectory();
        private readonly ArtemisAim _aim = TestSession.Start();
        private readonly AimSimulation _simulation;

        public AimSimulationTests()
        {
            // Default options are enough. Every test works on this simulation unless it creates
            // another one.
            _simulation = _aim.CreateAimSimulation(new AimSimulationOptions());
        }

        public void Dispose()
        {
            // Only the ArtemisAim is disposed; the simulation is not cleaned up on its own.
            _aim.Dispose();
        }

        [Fact]
        public async Task TheGeometryIsSetFromAFile()
        {
            var geometry = TestSession.GeometryFile(_folder);

            _simulation.SetGeometry(geometry);
            // The source is reported as the absolute file URI built from the path, not as the path
            // string itself, so the expected value goes through Uri as well.
            Assert.Equal(new Uri(geometry).AbsoluteUri, _simulation.QueryGeometryStatistics().GeometrySourceUri);
            await _simulation.SetGeometryAsync(new GeometryFileImport { Path = geometry });

            var missing = Path.Combine(_folder, "missing.step");
            // A failed import throws OperationAbortedException with the missing path in its
            // message. The assertion after it shows that the geometry imported earlier is kept.
            var error = Assert.Throws<OperationAbortedException>(() => _simulation.SetGeometry(missing));
            Assert.Contains(missing, error.Message);
            Assert.Equal(new Uri(geometry).AbsoluteUri, (await _simulation.QueryGeometryStatisticsAsync()).GeometrySourceUri);
        }

        [Fact]
        public async Task ObjectsAreSetQueriedAndDeleted()
        {
            var boundary = new PhysicsBoundaryDto { ObjectId = Guid.NewGuid() };
            var region = new PhysicsRegionDto { ObjectId = Guid.NewGuid() };
            var auxiliary = new AuxiliaryDefinitionDto { ObjectId = Guid.NewGuid() };
            var result = new ResultDefinitionDto { ObjectId = Guid.NewGuid() };
            _simulation.SetObjects(boundary, region);
            // The pause places the timestamp taken next strictly between the two batches, so the
            // timestamp filter can tell them apart.
            Thread.Sleep(20);
            var between = DateTime.Now;
            await _simulation.SetObjectsAsync(auxiliary, result);

            var all = _simulation.QueryObjectStates();
            // All four objects from both batches are stored, and each entry holds the very DTO
            // instance that was passed in.
            Assert.Equal(4, all.Count);
            Assert.Same(region, all[region.ObjectId].ObjectDto);
            // The query overloads filter by object id, by DTO type, by state and by timestamp.
            Assert.Equal(new[] { boundary.ObjectId }, _simulation.QueryObjectStates(boundary.ObjectId).Keys);
            Assert.Equal(new[] { region.ObjectId }, (await _simulation.QueryObjectStatesAsync(typeof(PhysicsRegionDto))).Keys);
            Assert.Equal(4, _simulation.QueryObjectStates(MessageStateType.Valid).Count);
            Assert.Equal(new[] { auxiliary.ObjectId, result.ObjectId }.OrderBy(id => id), _simulation.QueryObjectStates(between).Keys.OrderBy(id => id));
            // Filters in a list must all hold. On their own, the timestamp filter matches the two
            // later objects and the Valid filter matches all four, so together they match 2.
            Assert.Equal(2, _simulation.QueryObjectStates(new ObjectQueryFilter[]
            {
                new ObjectFilters.TimestampObjectQueryFilter { AfterTimestamp = between },
                new ObjectFilters.StateObjectQueryFilter { AllowedStates = new[] { MessageStateType.Valid } }
            }).Count);

            _simulation.DeleteObjects(boundary);
            await _simulation.DeleteObjectsAsync(new[] { region.ObjectId });
            // Keys are compared after sorting because their order is not relied on. Deleting works
            // with the DTO or with its id.
            Assert.Equal(new[] { auxiliary.ObjectId, result.ObjectId }.OrderBy(id => id), _simulation.QueryObjectStates().Keys.OrderBy(id => id));
        }

        [Fact]
        public async Task FidelityAndSettingsAreApplied()
        {
            _simulation.SetSolutionFidelity(SolutionFidelity.Fine);
            // The fidelity is read back from the simulation's property rather than through a
            // query.
            Assert.Equal(SolutionFidelity.Fine, _simulation.SolutionFidelity);
            _simulation.ApplyMultistepSettings(new MultistepOptions());
            await _simulation.ApplyGravitySettingsAsync(new GravitySettings());
            _simulation.ApplyGlobalFidelity(new AimGlobalFidelitySettingDto());
            _simulation.ApplyPostSetting(new TestPostSetting());
            var gravity = new GravitySettings();
            _simulation.ApplySimulationSetting(gravity);

            var all = _simulation.QuerySettingStates();
            // Settings are keyed by type name, so post settings and simulation settings share one
            // dictionary. GravitySettings was applied twice but has one key.
            Assert.Equal(new[] { "AimGlobalFidelitySettingDto", "GravitySettings", "MultistepOptions", "TestPostSetting" }, all.Keys.OrderBy(k => k));
            // The entry for GravitySettings holds a single state, and it is the instance applied
            // last.
            Assert.Same(gravity, Assert.Single(all["GravitySettings"]).SettingsDto);
            // Filtering by type, or by type name in the async form, returns only the matching key.
            Assert.Equal(new[] { "GravitySettings" }, _simulation.QuerySettingStates(0, typeof(GravitySettings)).Keys);
            Assert.Equal(new[] { "MultistepOptions" }, (await _simulation.QuerySettingStatesAsync(new[] { "MultistepOptions" })).Keys);
        }

        [Fact]
        public async Task MeshingAndSolvingReportProgressToTheirSimulationOnly()
        {
            // One list collects every message, including those raised through the other
            // simulation's handlers, so the checks below cover both simulations.
            var received = new List<object>();
            var other = _aim.CreateAimSimulation(new AimSimulationOptions());
            other.OnProgressMessageReceived += received.Add;
            other.OnSolveMessageReceived += received.Add;
            // Without geometry, solving aborts and no mesh statistics exist yet.
            Assert.Throws<OperationAbortedException>(() => _simulation.Solve());
            Assert.Null(_simulation.QueryMeshStatistics());

            _simulation.SetGeometry(TestSession.GeometryFile(_folder));
            _simulation.OnSolveMessageReceived += received.Add;
            _simulation.OnTranscriptMessageReceived += received.Add;
            _simulation.OnMonitoredValueMessageReceived += received.Add;
            _simulation.OnProgressMessageReceived += received.Add;
            _simulation.Mesh();
            Assert.NotNull(await _simulation.QueryMeshStatisticsAsync());
            // The first Mesh raises none of the subscribed events, so the eight messages counted
            // below come from MeshAsync, Solve and SolveAsync.
            Assert.Empty(received);
            await _simulation.MeshAsync();
            _simulation.Solve();
            await _simulation.SolveAsync();

            Assert.Equal(8, received.Count);
            // Each message, whether a StatusMessage or an OperationMessage, must carry this
            // simulation's id as its context. A message for other would fail this check.
            Assert.All(received, message => Assert.Equal(_simulation.SimulationId,
                message is StatusMessage status ? status.ContextId : ((OperationMessage) message).ContextId));
            // Pausing and stopping after the solve both report success.
            Assert.Equal(ReturnCode.Success, _simulation.PauseSolve().OperationStatus);
            Assert.Equal(ReturnCode.Success, _simulation.StopSolve().OperationStatus);
        }

        [Fact]
        public async Task ResultsAreEvaluatedAndTheirVariablesQueried()
        {
            var region = new PhysicsRegionDto { ObjectId = Guid.NewGuid() };
            var result = new ResultDefinitionDto { ObjectId = Guid.NewGuid() };
            _simulation.SetObjects(region, result);

            // Results are evaluated by id in both forms, and exploration takes a list of variable
            // types, for which the default value is enough.
            _simulation.EvaluateResults(0, result.ObjectId);
            await _simulation.EvaluateResultsAsync(new[] { result.ObjectId });
            _simulation.EvaluateResultExploration(new[] { default(EvaluateResultExploration.VariableType) });

            // Result variables exist for the result definition and rapid variables for the region.
            // Asking rapid variables of the result definition returns null.
            Assert.NotNull(_simulation.QueryAvailableResultsVariables(result.ObjectId));
            Assert.NotNull(_simulation.QueryAvailableRapidResultsVariables(region.ObjectId));
            Assert.Null(await _simulation.QueryAvailableRapidResultsVariablesAsync(result.ObjectId));
        }

        [Fact]
        public async Task TheSimulationStateContactsAndInterfacesAreQueried()
        {
            // The simulation state carries its options, and the contact and interface queries
            // return a value even on an empty simulation.
            Assert.NotNull(_simulation.QuerySimulationState().SimulationOptions);
            Assert.NotNull(_simulation.QueryContacts());
            Assert.NotNull(await _simulation.QueryRegionInterfacesAsync());
        }

        [Fact]
        public async Task SolverFilesAreSavedAndACallersJobIsRun()
        {
            var region = new PhysicsRegionDto { ObjectId = Guid.NewGuid() };

            _simulation.SaveSolverFiles(new SolverFilesOptions());
            await _simulation.SaveSolverFilesAsync(new SolverFilesOptions());
            // The job's contents are applied to this simulation: afterwards its only object is the
            // very region instance the job carried.
            await _simulation.SubmitJobAsync(new Job { SolutionFidelity = SolutionFidelity.Coarse, PhysicsRegions = new[] { region } });

            Assert.Same(region, _simulation.QueryObjectStates().Values.Single().ObjectDto);
        }
    }
}
