using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Enums;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Contracts.Data.Objects;
using Melmedex.Artemis.Contracts.Data.Queries;
using Melmedex.Artemis.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Contracts.Data.Queries
{
    /// <summary>
    /// Base of the queries a job can carry.
    /// </summary>
    public abstract class ArtemisQuery
    {
    }

    /// <summary>
    /// Base of the filters of an object query.
    /// </summary>
    public abstract class ObjectQueryFilter
    {
    }

    /// <summary>
    /// The filters of an object query.
    /// </summary>
    public static class ObjectFilters
    {
        /// <summary>
        /// Keeps the objects with the given ids.
        /// </summary>
        public class IdObjectQueryFilter : ObjectQueryFilter
        {
            /// <summary>
            /// The ids of the objects to keep.
            /// </summary>
            public IEnumerable<Guid> AllowedIds { get; set; }
        }

        /// <summary>
        /// Keeps the objects of the given type names.
        /// </summary>
        public class TypeObjectQueryFilter : ObjectQueryFilter
        {
            /// <summary>
            /// The type names of the objects to keep.
            /// </summary>
            public IEnumerable<string> AllowedTypes { get; set; }
        }

        /// <summary>
        /// Keeps the objects in the given states.
        /// </summary>
        public class StateObjectQueryFilter : ObjectQueryFilter
        {
            /// <summary>
            /// The states of the objects to keep.
            /// </summary>
            public IEnumerable<MessageStateType> AllowedStates { get; set; }
        }

        /// <summary>
        /// Keeps the objects set after a time.
        /// </summary>
        public class TimestampObjectQueryFilter : ObjectQueryFilter
        {
            /// <summary>
            /// The time after which the objects to keep were set.
            /// </summary>
            public DateTime AfterTimestamp { get; set; }
        }
    }

    /// <summary>
    /// Asks for the states of the objects of a simulation.
    /// </summary>
    public class ObjectQuery : ArtemisQuery
    {
        /// <summary>
        /// The filters every object answered passes.
        /// </summary>
        public IEnumerable<ObjectQueryFilter> Filters { get; set; }

        /// <summary>
        /// Whether the answers carry the objects themselves.
        /// </summary>
        public bool IncludeRebuiltDtos { get; set; }
    }

    /// <summary>
    /// Base of the filters of a setting query.
    /// </summary>
    public abstract class SettingQueryFilter
    {
    }

    /// <summary>
    /// The filters of a setting query.
    /// </summary>
    public static class SettingFilters
    {
        /// <summary>
        /// Keeps the settings of the given type names.
        /// </summary>
        public class TypeSettingQueryFilter : SettingQueryFilter
        {
            /// <summary>
            /// The type names of the settings to keep.
            /// </summary>
            public IEnumerable<string> AllowedTypes { get; set; }
        }
    }

    /// <summary>
    /// Asks for the settings of a simulation.
    /// </summary>
    public class SettingQuery : ArtemisQuery
    {
        /// <summary>
        /// The filters every setting answered passes.
        /// </summary>
        public IEnumerable<SettingQueryFilter> Filters { get; set; }

        /// <summary>
        /// Whether the answers carry the settings themselves.
        /// </summary>
        public bool IncludeRebuiltDtos { get; set; }
    }
}

namespace Melmedex.Artemis.Contracts.Data.Queries.Data
{
    /// <summary>
    /// Base of the answers to queries.
    /// </summary>
    public abstract class QueryData
    {
    }

    /// <summary>
    /// The state of an object.
    /// </summary>
    public class ObjectStateQueryData : QueryData
    {
        /// <summary>
        /// The id of the object.
        /// </summary>
        public Guid ObjectId { get; set; }

        /// <summary>
        /// The object, when asked for.
        /// </summary>
        public ArtemisObjectDto ObjectDto { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Queries
{
    /// <summary>
    /// Asks for the state of a simulation.
    /// </summary>
    public class SimulationQuery : ArtemisQuery
    {
    }

    /// <summary>
    /// Asks for the contacts between bodies.
    /// </summary>
    public class ContactQuery : ArtemisQuery
    {
        /// <summary>
        /// Where to search, or everywhere when null.
        /// </summary>
        public Location SearchLocation { get; set; }
    }

    /// <summary>
    /// Asks for the interfaces between regions.
    /// </summary>
    public class RegionInterfaceQuery : ArtemisQuery
    {
        /// <summary>
        /// The tolerance of the search.
        /// </summary>
        public ValueAndUnit Tolerance { get; set; }

        /// <summary>
        /// Where to search, or everywhere when null.
        /// </summary>
        public Location SearchLocation { get; set; }
    }

    /// <summary>
    /// Asks for the statistics of the mesh.
    /// </summary>
    public class MeshQuery : ArtemisQuery
    {
    }

    /// <summary>
    /// Asks for the statistics of the geometry.
    /// </summary>
    public class GeometryQuery : ArtemisQuery
    {
    }

    /// <summary>
    /// Asks for the results variables available for an object.
    /// </summary>
    public class AvailableResultsQuery : ArtemisQuery
    {
        /// <summary>
        /// The object asked about.
        /// </summary>
        public Guid ObjectId { get; set; }
    }

    /// <summary>
    /// Asks for the rapid-results variables available in a physics region.
    /// </summary>
    public class AvailableRapidResultsQuery : ArtemisQuery
    {
        /// <summary>
        /// The physics region asked about.
        /// </summary>
        public Guid PhysicsRegion { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data
{
    /// <summary>
    /// The state of a simulation.
    /// </summary>
    public class SimulationStateQueryData : QueryData
    {
        /// <summary>
        /// The options of the simulation.
        /// </summary>
        public AimSimulationOptions SimulationOptions { get; set; }
    }

    /// <summary>
    /// A setting of a simulation.
    /// </summary>
    public class SimulationSettingQueryData : QueryData
    {
        /// <summary>
        /// The type name of the setting.
        /// </summary>
        public string SettingsType { get; set; }

        /// <summary>
        /// The setting, when asked for.
        /// </summary>
        public ArtemisSettingDto SettingsDto { get; set; }
    }

    /// <summary>
    /// The contacts between bodies.
    /// </summary>
    public class ContactPairQueryData : QueryData
    {
    }

    /// <summary>
    /// The interfaces between regions.
    /// </summary>
    public class RegionInterfacePairQueryData : QueryData
    {
    }

    /// <summary>
    /// The statistics of a mesh.
    /// </summary>
    public class MeshStatisticsQueryData : QueryData
    {
    }

    /// <summary>
    /// The statistics of a geometry.
    /// </summary>
    public class GeometryStatisticsQueryData : QueryData
    {
        /// <summary>
        /// The URI of the geometry's source file.
        /// </summary>
        public string GeometrySourceUri { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results
{
    /// <summary>
    /// The results variables available for an object.
    /// </summary>
    public class ResultsVariablesData : QueryData
    {
    }

    /// <summary>
    /// The state of a result.
    /// </summary>
    public class ResultStateQueryData : ObjectStateQueryData
    {
        /// <summary>
        /// The summary of the result.
        /// </summary>
        public object Summary { get; set; }
    }

    /// <summary>
    /// The rapid-results variables available in a physics region.
    /// </summary>
    public class RapidResultSummaryData
    {
    }
}
