/*
 * Runs one simulation end to end from the command line: the first argument is the geometry file
 * and the second is the export path. A self-signed certificate and a Mocked connection start a
 * session. The session creates a simulation, which then takes geometry, objects, settings and a
 * fidelity before it is meshed and solved. Message handlers are attached before meshing so
 * progress reaches the console, and object and setting states are listed after solving. The
 * simulation is exported before the session is shut down.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Melmedex.Artemis.Simulation.Client.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Fluid;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.SimulationSteps;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Simulation.Client.Example
{
    /// <summary>
    /// Starts a local session, builds, meshes and solves one simulation, and exports it.
    /// Usage: Example GEOMETRY_FILE OUTPUT.artemis
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The key signs the certificate below, and the using declaration disposes it when Main
            // returns.
            using var key = RSA.Create(2048);
            // Self-signed with SHA-256 and PKCS#1 v1.5 padding and valid from now for one day, so
            // no certificate authority is involved.
            var certificate = new CertificateRequest("CN=Artemis example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));

            // Mocked selects the in-process connection, and CreateTempSubdirectory makes a fresh,
            // uniquely named folder under the system temp path, prefixed artemis-example.
            var aim = new ArtemisAim(certificate, new AimStartupArguments
            {
                CommunicationChannelType = ConnectionType.Mocked,
                TemporaryDirectory = Directory.CreateTempSubdirectory("artemis-example").FullName
            });
            Console.WriteLine($"Session started at {aim.ConnectionUri}");

            var simulation = aim.CreateAimSimulation(new AimSimulationOptions());
            Console.WriteLine($"Simulation {simulation.SimulationId} created");

            // GetFullPath resolves a relative argument against the current directory; with fewer
            // than two arguments, args[0] or args[1] throws IndexOutOfRangeException.
            simulation.SetGeometry(Path.GetFullPath(args[0]));
            Console.WriteLine($"Geometry set from {simulation.QueryGeometryStatistics().GeometrySourceUri}");

            simulation.SetObjects(
                new PhysicsRegionDto { ObjectId = Guid.NewGuid() },
                new PhysicsBoundaryDto { ObjectId = Guid.NewGuid() },
                new ResultDefinitionDto { ObjectId = Guid.NewGuid() });
            simulation.ApplyGravitySettings(new GravitySettings());
            simulation.ApplyMultistepSettings(new MultistepOptions());
            simulation.SetSolutionFidelity(SolutionFidelity.Standard);

            // Sample model diagonal passed to each sizing calculation below, together with the
            // Standard fidelity set just above.
            const double diagonal = 0.25;
            Console.WriteLine($"Fidelity {simulation.SolutionFidelity}, diagonal {diagonal}: " +
                              $"max face size {MeshingDefaultsUtil.CalculateMaxFaceSize(true, diagonal, simulation.SolutionFidelity)}, " +
                              $"min size {MeshingDefaultsUtil.CalculateMinSize(true, diagonal, simulation.SolutionFidelity)}, " +
                              $"curvature normal angle {MeshingDefaultsUtil.CalculateCurvatureNormalAngle(true, simulation.SolutionFidelity)}, " +
                              $"growth rate {MeshingDefaultsUtil.CalculateGrowthRate(true)}");

            // Handlers are attached before Mesh and Solve so that messages raised during those
            // calls reach the console.
            simulation.OnProgressMessageReceived += message => Console.WriteLine($"  progress: {string.Join(" ", message.Messages)}");
            simulation.OnSolveMessageReceived += message => Console.WriteLine("  solve message");
            simulation.OnTranscriptMessageReceived += message => Console.WriteLine("  transcript message");
            simulation.OnMonitoredValueMessageReceived += message => Console.WriteLine("  monitored value message");
            simulation.Mesh();
            Console.WriteLine("Meshed");
            simulation.Solve();
            Console.WriteLine("Solved");

            foreach (var state in simulation.QueryObjectStates().Values)
            {
                Console.WriteLine($"Object {state.ObjectId}: {state.ObjectDto.GetType().Name}");
            }

            foreach (var setting in simulation.QuerySettingStates().Keys)
            {
                Console.WriteLine($"Setting {setting}");
            }

            simulation.ExportSimulationFile(args[1]);
            Console.WriteLine($"Exported to {args[1]}");

            aim.Shutdown();
            Console.WriteLine("Session shut down");
        }
    }
}
