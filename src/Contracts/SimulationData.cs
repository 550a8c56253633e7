using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Data.Objects;
using Melmedex.Artemis.Contracts.Data.Queries;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Geometry;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Post.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values
{
    /// <summary>
    /// A value with its unit.
    /// </summary>
    public class ValueAndUnit
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Enums
{
    /// <summary>
    /// The fidelity of a solution, from Basic to Very Fine.
    /// </summary>
    public enum SolutionFidelity
    {
        /// <summary>The fidelity follows from the physics assumptions.</summary>
        PhysicsAssumptions = 0,
        /// <summary>Basic fidelity.</summary>
        Basic = 1,
        /// <summary>Coarse fidelity.</summary>
        Coarse,
        /// <summary>Standard fidelity.</summary>
        Standard,
        /// <summary>Fine fidelity.</summary>
        Fine,
        /// <summary>Very fine fidelity.</summary>
        VeryFine
    }

    /// <summary>
    /// The evaluations a job can run.
    /// </summary>
    public enum EvaluateOperation
    {
        /// <summary>Solves the simulation.</summary>
        Solve,
        /// <summary>Meshes the simulation.</summary>
        Mesh
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Geometry
{
    /// <summary>
    /// Base of the geometry imports.
    /// </summary>
    public abstract class AimGeometryDto : ArtemisDto
    {
    }

    /// <summary>
    /// Imports the geometry from a file.
    /// </summary>
    public class GeometryFileImport : AimGeometryDto
    {
        /// <summary>
        /// The path of the geometry file.
        /// </summary>
        public string Path { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects
{
    /// <summary>
    /// Base of the objects of an AIM simulation.
    /// </summary>
    public abstract class AimObjectDto : ArtemisObjectDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions
{
    /// <summary>
    /// An auxiliary definition.
    /// </summary>
    public class AuxiliaryDefinitionDto : AimObjectDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics
{
    /// <summary>
    /// A physics boundary.
    /// </summary>
    public class PhysicsBoundaryDto : AimObjectDto
    {
    }

    /// <summary>
    /// A physics region.
    /// </summary>
    public class PhysicsRegionDto : AimObjectDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results
{
    /// <summary>
    /// A result definition.
    /// </summary>
    public class ResultDefinitionDto : AimObjectDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Settings
{
    /// <summary>
    /// Base of the simulation settings.
    /// </summary>
    public abstract class AimSimulationSettingDto : ArtemisSettingDto
    {
    }

    /// <summary>
    /// Base of the post-processing settings.
    /// </summary>
    public abstract class AimPostSettingDto : ArtemisSettingDto
    {
    }

    /// <summary>
    /// The global fidelity setting.
    /// </summary>
    public class AimGlobalFidelitySettingDto : AimSimulationSettingDto
    {
    }

    /// <summary>
    /// Which solver files to save.
    /// </summary>
    public class SolverFilesOptions
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Settings.Fluid
{
    /// <summary>
    /// The gravity setting.
    /// </summary>
    public class GravitySettings : AimSimulationSettingDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Settings.SimulationSteps
{
    /// <summary>
    /// The multistep setting.
    /// </summary>
    public class MultistepOptions : AimSimulationSettingDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Post.Operations
{
    /// <summary>
    /// Base of the post-processing operations.
    /// </summary>
    public abstract class PostOperation
    {
    }

    /// <summary>
    /// Evaluates result definitions.
    /// </summary>
    public class EvaluateResultDefinitions : PostOperation
    {
        /// <summary>
        /// The result definitions to evaluate.
        /// </summary>
        public IEnumerable<Guid> ResultIds { get; set; }
    }

    /// <summary>
    /// Evaluates the result exploration.
    /// </summary>
    public class EvaluateResultExploration : PostOperation
    {
        /// <summary>
        /// The variables of a result exploration.
        /// </summary>
        public enum VariableType
        {
        }

        /// <summary>
        /// The variables to evaluate.
        /// </summary>
        public IEnumerable<VariableType> ResultExplorationVariables { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Simulation
{
    /// <summary>
    /// The options of a simulation.
    /// </summary>
    public class AimSimulationOptions : ArtemisDto
    {
    }

    /// <summary>
    /// A whole simulation: its options, geometry, objects and settings.
    /// </summary>
    public class AimSimulationPackage : ArtemisDto
    {
        /// <summary>
        /// The id of the simulation.
        /// </summary>
        public Guid SimulationId { get; set; }

        /// <summary>
        /// The objects of the simulation.
        /// </summary>
        public IEnumerable<ArtemisObjectDto> Objects { get; set; }

        /// <summary>
        /// The settings of the simulation.
        /// </summary>
        public IEnumerable<ArtemisSettingDto> Settings { get; set; }

        /// <summary>
        /// The options of the simulation.
        /// </summary>
        public ArtemisDto SimulationOptions { get; set; }

        /// <summary>
        /// The geometry file of the simulation.
        /// </summary>
        public GeometryFileImport Geometry { get; set; }
    }

    /// <summary>
    /// Base of the ways to save a project.
    /// </summary>
    public abstract class SaveOperation
    {
        /// <summary>
        /// Where to save, or the last location when empty.
        /// </summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// Saves a project.
    /// </summary>
    public class ProjectSave : SaveOperation
    {
    }

    /// <summary>
    /// Archives a project.
    /// </summary>
    public class ProjectArchive : SaveOperation
    {
        /// <summary>
        /// Whether files skipped by a save are archived too.
        /// </summary>
        public bool IncludeSkippedFiles { get; set; }

        /// <summary>
        /// Whether voxel files are left out.
        /// </summary>
        public bool ExcludeVoxelFiles { get; set; }
    }

    /// <summary>
    /// Base of the ways to load a project.
    /// </summary>
    public abstract class LoadOperation
    {
        /// <summary>
        /// The file to load.
        /// </summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// Loads a project.
    /// </summary>
    public class ProjectLoad : LoadOperation
    {
    }

    /// <summary>
    /// Unarchives and loads a project.
    /// </summary>
    public class ProjectUnarchive : LoadOperation
    {
        /// <summary>
        /// Where the unarchived project goes.
        /// </summary>
        public string UnarchivedProjectPath { get; set; }
    }

    /// <summary>
    /// A script to run.
    /// </summary>
    public class Script
    {
        /// <summary>
        /// The path of the script file.
        /// </summary>
        public string Path { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Jobs
{
    /// <summary>
    /// A unit of work on a simulation.
    /// </summary>
    public class Job
    {
        /// <summary>
        /// The simulation the job works on.
        /// </summary>
        public Guid ContextId { get; set; }

        /// <summary>
        /// The transaction whose completion ends the job.
        /// </summary>
        public Guid TransactionId { get; set; }

        /// <summary>
        /// The evaluation to run, if any.
        /// </summary>
        public EvaluateOperation? EvaluateOperation { get; set; }

        /// <summary>
        /// The solution fidelity to set, if any.
        /// </summary>
        public SolutionFidelity? SolutionFidelity { get; set; }

        /// <summary>
        /// The options to set, if any.
        /// </summary>
        public AimSimulationOptions SimulationOptions { get; set; }

        /// <summary>
        /// The geometry to import, if any.
        /// </summary>
        public AimGeometryDto GeometryImport { get; set; }

        /// <summary>
        /// The objects to delete.
        /// </summary>
        public IEnumerable<Guid> ObjectsToDelete { get; set; }

        /// <summary>
        /// The physics boundaries to set.
        /// </summary>
        public IEnumerable<PhysicsBoundaryDto> PhysicsBoundaries { get; set; }

        /// <summary>
        /// The physics regions to set.
        /// </summary>
        public IEnumerable<PhysicsRegionDto> PhysicsRegions { get; set; }

        /// <summary>
        /// The auxiliary definitions to set.
        /// </summary>
        public IEnumerable<AuxiliaryDefinitionDto> AuxiliaryDefinitions { get; set; }

        /// <summary>
        /// The result definitions to set.
        /// </summary>
        public IEnumerable<ResultDefinitionDto> ResultDefinitions { get; set; }

        /// <summary>
        /// The simulation settings to apply.
        /// </summary>
        public IEnumerable<AimSimulationSettingDto> SimulationSettings { get; set; }

        /// <summary>
        /// The post-processing settings to apply.
        /// </summary>
        public IEnumerable<AimPostSettingDto> PostSettings { get; set; }

        /// <summary>
        /// The post-processing operations to run.
        /// </summary>
        public IEnumerable<PostOperation> PostOperations { get; set; }

        /// <summary>
        /// The queries answered when the job completes.
        /// </summary>
        public IEnumerable<ArtemisQuery> Queries { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Messages
{
    /// <summary>
    /// The progress of a running operation.
    /// </summary>
    public class AimOperationProgressMessage : OperationMessage
    {
    }

    /// <summary>
    /// A line of the solver's transcript.
    /// </summary>
    public class TranscriptMessage : OperationMessage
    {
    }

    /// <summary>
    /// A monitored value of a running solve.
    /// </summary>
    public class MonitoredValueMessage : OperationMessage
    {
    }
}
