/*
 * Tests the session-level client ArtemisAim: launching the AIM program with the requested flags, a
 * second client joining by URI, creating and deleting simulations, saving, archiving and loading
 * projects, scripts, the job queue, graphics endpoints and losing the connection. A local launch
 * is observed from outside through the RunWB2.args and RunWB2.pid files in the temporary directory
 * and through /proc, so the process checks need a Linux-style procfs. TestSession.Start depends on
 * the process-wide MELMEDEX_AIM_ROOT variable, which one test clears and then restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Artemis.Simulation.Client.Exceptions;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Xunit;

namespace Melmedex.Artemis.Simulation.Client.Tests
{
    public class ArtemisAimTests
    {
        /// <summary>
        /// Polls every 50 ms for at most 100 tries, about 5 seconds, and then reads the file
        /// whether or not it appeared. A file that never shows up fails the test through the
        /// FileNotFoundException of File.ReadAllLines. The extra 50 ms pause follows even when the
        /// file was found at once.
        /// </summary>
        private static string[] WaitForFile(string path)
        {
            for (var i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(50);
            }

            Thread.Sleep(50);
            return File.ReadAllLines(path);
        }

        private static bool Running(int processId)
        {
            // On Linux, /proc has one directory per live process id, so its presence tells whether
            // the process still runs.
            return Directory.Exists($"/proc/{processId}");
        }

        [Fact]
        public async Task ALocalSessionLaunchesAimWithTheAskedFlagsAndShutsItDown()
        {
            var arguments = TestSession.Arguments();
            // Each non-default argument must show up as a flag. The timeout of 30 becomes
            // -kArtemis.Timeout30 and Normal diagnostics become -kFramework.DebugLog. Custom flags
            // get the -k prefix only where it is missing, so Foo becomes -kFoo and -kBar stays as
            // it is.
            arguments.ServiceTimeout = 30;
            arguments.CustomFlags = new[] { "Foo", "-kBar" };
            arguments.FrameworkDiagnosticsLevel = DiagnosticsLevel.Normal;

            // The certificate is passed as raw bytes here and as an object in the next test, so
            // both overloads are covered.
            var aim = await ArtemisAim.CreateAsync(TestSession.Certificate.RawData, arguments);

            Assert.True(aim.ConnectionActive);
            Assert.StartsWith("mock://localhost/", aim.ConnectionUri);
            // The logging URI is the session URI with /log appended.
            Assert.Equal(aim.ConnectionUri + "/log", aim.LoggingUri);
            var flags = WaitForFile(Path.Combine(arguments.TemporaryDirectory, "RunWB2.args"));
            // A non-interactive launch starts with --start-and-wait and -nowindow; the interactive
            // test below expects --start-and-wait-interactive as the first flag instead.
            Assert.Equal(new[] { "--start-and-wait", "-wASim", "-cArtemis", "-nowindow", "-kFramework.DebugLog", "-kArtemis.Timeout30", "-kFoo", "-kBar" }, flags);
            var processId = int.Parse(WaitForFile(Path.Combine(arguments.TemporaryDirectory, "RunWB2.pid"))[0]);
            Assert.True(Running(processId));

            // In the Mocked connection, Shutdown ends the session and stops the keep-alive signal,
            // then kills the launched process together with its child processes. With a positive
            // timeout it waits that many milliseconds at most for the exit; with 0 it waits
            // without limit.
            aim.Shutdown(5000);

            Assert.False(aim.ConnectionActive);
            Assert.False(Running(processId));
        }

        [Fact]
        public async Task DisposingALocalSessionEndsAim()
        {
            var arguments = TestSession.Arguments(interactive: true);
            var aim = await ArtemisAim.CreateAsync(TestSession.Certificate, arguments);
            Assert.Equal("--start-and-wait-interactive", WaitForFile(Path.Combine(arguments.TemporaryDirectory, "RunWB2.args"))[0]);
            var processId = int.Parse(WaitForFile(Path.Combine(arguments.TemporaryDirectory, "RunWB2.pid"))[0]);

            // In the Mocked connection, disposing reaches Shutdown only when TerminateAimOnClose
            // was set in the startup arguments.
            aim.Dispose();

            Assert.False(aim.ConnectionActive);
            Assert.False(Running(processId));
        }

        [Fact]
        public void ALocalSessionNeedsTheAimInstallAndAConnectionPlugIn()
        {
            try
            {
                // With the variable cleared, starting fails with InvalidOperationException. With a
                // root pointing at a temporary folder that holds no install, it fails with
                // FileNotFoundException.
                Environment.SetEnvironmentVariable("MELMEDEX_AIM_ROOT", null);
                Assert.Throws<InvalidOperationException>(() => TestSession.Start());
                Environment.SetEnvironmentVariable("MELMEDEX_AIM_ROOT", TestSession.TemporaryDirectory());
                Assert.Throws<FileNotFoundException>(() => TestSession.Start());
            }
            finally
            {
                // The variable is process-wide, so it is restored even when an assertion fails;
                // otherwise later tests would start without the install.
                Environment.SetEnvironmentVariable("MELMEDEX_AIM_ROOT", TestSession.AimRoot);
            }

            var arguments = TestSession.Arguments();
            arguments.CommunicationChannelType = ConnectionType.Wcf;
            // The connection plug-in is looked up by connection type. No plug-in serves Wcf here,
            // so the constructor throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => new ArtemisAim(TestSession.Certificate, arguments));
        }

        [Fact]
        public void ASecondClientJoinsBySessionUri()
        {
            using var aim = TestSession.Start();
            var first = aim.CreateAimSimulation(new AimSimulationOptions());

            // Joins the running session through its URI, using the same certificate and Mocked,
            // the type that MockServiceConnectionFactory reports. Joining goes through the URI
            // constructor of MockServicesConnection, which launches no process.
            using var other = new ArtemisAim(TestSession.Certificate.RawData, aim.ConnectionUri, ConnectionType.Mocked);
            var created = new List<Guid>();
            other.OnSimulationCreated += simulation => created.Add(simulation.SimulationId);
            var second = aim.CreateAimSimulation(new AimSimulationOptions());

            Assert.Equal(new[] { first.SimulationId, second.SimulationId }.OrderBy(id => id),
                other.GetAimSimulations().Select(s => s.SimulationId).OrderBy(id => id));
            // The joined client lists both simulations, but its OnSimulationCreated fired only for
            // the one created after it joined.
            Assert.Equal(new[] { second.SimulationId }, created);
        }

        [Fact]
        public void JoiningNeedsTheSessionsCertificateAndARunningSession()
        {
            using var aim = TestSession.Start();

            // A different certificate is refused with InvalidCredentialException. A URI with no
            // running session gives ConnectionLostException, which Connect throws when
            // TryReconnect fails.
            Assert.Throws<InvalidCredentialException>(() =>
                new ArtemisAim(TestSession.CreateCertificate(), aim.ConnectionUri, ConnectionType.Mocked));
            Assert.Throws<ConnectionLostException>(() =>
                new ArtemisAim(TestSession.Certificate, "mock://localhost/none", ConnectionType.Mocked));
        }

        [Fact]
        public async Task SimulationsAreCreatedListedAndDeleted()
        {
            using var aim = TestSession.Start();
            var created = new List<AimSimulation>();
            var deleted = new List<AimSimulation>();
            aim.OnSimulationCreated += created.Add;
            aim.OnSimulationDeleted += deleted.Add;
            var givenId = Guid.NewGuid();

            var first = aim.CreateAimSimulation(new AimSimulationOptions());
            var second = await aim.CreateAimSimulationAsync(new AimSimulationOptions(), givenId);
            var listed = aim.GetAimSimulations();
            // listed was taken before the third simulation existed, so it holds only the first
            // two. The created events fire in creation order.
            var third = aim.CreateAimSimulation(new AimSimulationOptions(), timeout: 5000);

            Assert.Equal(givenId, second.SimulationId);
            Assert.Equal(new[] { first, second, third }, created);
            Assert.Equal(3, aim.GetAimSimulations().Count());
            Assert.Equal(new[] { first, second }, listed);
            // Reusing an id that is already in the session aborts the creation.
            Assert.Throws<OperationAbortedException>(() => aim.CreateAimSimulation(new AimSimulationOptions(), givenId));

            aim.DeleteAimSimulation(first);
            await aim.DeleteAimSimulationAsync(second);
            Assert.True(first.Deleted);
            Assert.Equal(new[] { third }, aim.GetAimSimulations());
            // Once a simulation is deleted, any call on it throws SimulationDeletedException.
            Assert.Throws<SimulationDeletedException>(() => first.SetSolutionFidelity(SolutionFidelity.Basic));

            // The second delete-all finds nothing left. The deleted list ends with exactly three
            // entries, one per simulation in deletion order.
            aim.DeleteAllAimSimulations();
            await aim.DeleteAllAimSimulationsAsync();
            Assert.Empty(aim.GetAimSimulations());
            Assert.Equal(new[] { first, second, third }, deleted);
        }

        [Fact]
        public async Task AProjectIsSavedArchivedLoadedAndUnarchived()
        {
            var folder = TestSession.TemporaryDirectory();
            var geometry = TestSession.GeometryFile(folder);
            using var aim = TestSession.Start();
            // With no simulations yet, saving aborts, whether to a path or to an empty one.
            Assert.Throws<OperationAbortedException>(() => aim.Save(Path.Combine(folder, "empty.artemis")));
            Assert.Throws<OperationAbortedException>(() => aim.Save(""));
            var simulation = aim.CreateAimSimulation(new AimSimulationOptions()).SetGeometry(geometry);
            var ids = aim.GetAimSimulations().Select(s => s.SimulationId).ToList();
            var project = Path.Combine(folder, "project.artemis");

            aim.Save(project);
            File.Delete(project);
            // An empty path saves again to the last path used. The project file deleted after the
            // first save exists again once the archives have been written.
            await aim.SaveAsync("");
            aim.Archive(Path.Combine(folder, "a.artemis"));
            aim.Archive(new ProjectArchive { Path = Path.Combine(folder, "b.artemis") });
            await aim.ArchiveAsync(Path.Combine(folder, "c.artemis"), excludeVoxelFiles: true);
            Assert.True(File.Exists(project));

            // Loading replaces the session's simulations. The old AimSimulation objects become
            // Deleted, and new ones with the saved ids, in the same order, take their place.
            aim.Load(project);
            Assert.True(simulation.Deleted);
            var loaded = aim.GetAimSimulations().ToList();
            Assert.Equal(ids, loaded.Select(s => s.SimulationId));
            // The loaded geometry source points at a file that exists on disk.
            Assert.True(File.Exists(new Uri(loaded[0].QueryGeometryStatistics().GeometrySourceUri).LocalPath));

            // Unarchiving extracts to the given project path and, like loading, replaces the
            // current simulations.
            aim.Unarchive(Path.Combine(folder, "b.artemis"), Path.Combine(folder, "unarchived.artemis"));
            Assert.True(loaded[0].Deleted);
            Assert.True(File.Exists(Path.Combine(folder, "unarchived.artemis")));
            Assert.Equal(ids, aim.GetAimSimulations().Select(s => s.SimulationId));
            Assert.Throws<OperationAbortedException>(() => aim.Load(Path.Combine(folder, "missing.artemis")));
        }

        [Fact]
        public async Task AScriptRunsWhenItsFileExists()
        {
            var folder = TestSession.TemporaryDirectory();
            var script = Path.Combine(folder, "script.py");
            File.WriteAllText(script, "pass");
            using var aim = TestSession.Start();

            // The script runs in both forms; only a path to a file that does not exist aborts.
            aim.RunScript(script);
            await aim.RunScriptAsync(script);

            Assert.Throws<OperationAbortedException>(() => aim.RunScript(Path.Combine(folder, "missing.py")));
        }

        [Fact]
        public async Task APausedJobQueueHoldsJobsUntilResumed()
        {
            using var aim = TestSession.Start();
            var simulation = aim.CreateAimSimulation(new AimSimulationOptions());

            // While the queue is paused, queued work does not finish. Calls with a 300 ms timeout
            // throw OperationTimeoutException, and the first async call is still pending
            // afterwards.
            aim.PauseJobQueue();
            var held = simulation.SetSolutionFidelityAsync(SolutionFidelity.Fine);
            Assert.Throws<OperationTimeoutException>(() => simulation.SetSolutionFidelity(SolutionFidelity.Basic, 300));
            await Assert.ThrowsAsync<OperationTimeoutException>(() => simulation.MeshAsync(300));
            Assert.False(held.IsCompleted);
            aim.ResumeJobQueue();

            // After resuming, the held call completes with the simulation itself. WaitAsync caps
            // the wait at 10 seconds, so a stuck queue fails the test instead of hanging it.
            Assert.Same(simulation, await held.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task AnInteractiveSessionHasGraphicsEndpoints()
        {
            using var interactive = TestSession.Start(interactive: true);
            var simulation = interactive.CreateAimSimulation(new AimSimulationOptions());

            var endpoints = interactive.GetGraphicsServiceEndpoints();
            var awaited = await interactive.AwaitGraphicsServiceEndpointsAsync(1000);

            // An interactive session offers one scenegraph key per simulation, which is the
            // simulation id as a string, supplied by the session's own URI.
            Assert.Equal(new[] { simulation.SimulationId.ToString() }, endpoints.ScenegraphKeys);
            Assert.Equal(new[] { interactive.ConnectionUri }, endpoints.ScenegraphSuppliers);
            Assert.Equal(endpoints.ScenegraphKeys, awaited.ScenegraphKeys);

            using var batch = TestSession.Start();
            // A batch session has no endpoints: the getter returns null and awaiting them times
            // out.
            Assert.Null(batch.GetGraphicsServiceEndpoints());
            Assert.Throws<OperationTimeoutException>(() => batch.AwaitGraphicsServiceEndpoints(600));
        }

        [Fact]
        public void AClientLosesItsConnectionWhenTheSessionShutsDown()
        {
            // Not in a using block, because the Shutdown below ends this session.
            var aim = TestSession.Start();
            using var other = new ArtemisAim(TestSession.Certificate, aim.ConnectionUri, ConnectionType.Mocked);
            var lost = new List<int>();
            // The handler gets a count of tries and returns false. It is not called again after
            // that, so the list ends as just 0.
            other.OnConnectionLost += tries =>
            {
                lost.Add(tries);
                return false;
            };

            aim.Shutdown();

            // Once the session is gone, calls throw ConnectionLostException, the connection is
            // inactive, and Reconnect reports false.
            Assert.Throws<ConnectionLostException>(() => other.GetAimSimulations());
            Assert.Equal(new[] { 0 }, lost);
            Assert.False(other.ConnectionActive);
            Assert.False(other.Reconnect());
        }
    }
}
