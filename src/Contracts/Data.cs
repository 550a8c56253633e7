using System;
using System.Runtime.Serialization;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Fluid;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.SimulationSteps;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Contracts.Data
{
    /// <summary>
    /// Base of every data transfer object exchanged with the ARTEMIS services.
    /// </summary>
    [KnownType(typeof(AimSimulationOptions))]
    public abstract class ArtemisDto
    {
        /// <summary>
        /// The version of the data contracts written into exported files.
        /// </summary>
        public const string ApiVersion = "1";
    }
}

namespace Melmedex.Artemis.Contracts.Data.Enums
{
    /// <summary>
    /// The status carried by a status message. A failed completion is also read as an error or an abort.
    /// </summary>
    public enum MessageType
    {
        /// <summary>The operation is still running.</summary>
        Progress,
        /// <summary>The operation completed.</summary>
        Completed,
        /// <summary>The operation failed.</summary>
        Failed,
        /// <summary>The operation ended with an error.</summary>
        Error = Failed,
        /// <summary>The operation was aborted.</summary>
        Aborted = Failed
    }

    /// <summary>
    /// The state of an object in a simulation.
    /// </summary>
    public enum MessageStateType
    {
        /// <summary>The object is valid.</summary>
        Valid
    }

    /// <summary>
    /// The outcome of a service call.
    /// </summary>
    public enum ReturnCode
    {
        /// <summary>The call was accepted.</summary>
        Success,
        /// <summary>The call was refused.</summary>
        Failure
    }
}

namespace Melmedex.Artemis.Contracts.Data.Locations
{
    /// <summary>
    /// A location in the geometry of a simulation.
    /// </summary>
    public class Location
    {
    }
}

namespace Melmedex.Artemis.Contracts.Data.Objects
{
    /// <summary>
    /// Base of the objects of a simulation.
    /// </summary>
    [KnownType(typeof(PhysicsBoundaryDto))]
    [KnownType(typeof(PhysicsRegionDto))]
    [KnownType(typeof(AuxiliaryDefinitionDto))]
    [KnownType(typeof(ResultDefinitionDto))]
    public abstract class ArtemisObjectDto : ArtemisDto
    {
        /// <summary>
        /// The identifier of the object.
        /// </summary>
        public Guid ObjectId { get; set; }
    }
}

namespace Melmedex.Artemis.Contracts.Data.Settings
{
    /// <summary>
    /// Base of the settings of a simulation.
    /// </summary>
    [KnownType(typeof(AimGlobalFidelitySettingDto))]
    [KnownType(typeof(GravitySettings))]
    [KnownType(typeof(MultistepOptions))]
    public abstract class ArtemisSettingDto : ArtemisDto
    {
    }
}
