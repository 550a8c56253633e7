using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Data.Messages.StatusMessages;
using Melmedex.Artemis.Contracts.Data.Queries;
using Melmedex.Artemis.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results;

namespace Melmedex.Artemis.Simulation.Client
{
    /// <summary>
    /// A helper class to cache and update the current state of the simulation
    /// </summary>
    internal class AimSimulationStateCache
    {
        /// <summary>
        /// The current object state
        /// </summary>
        public Dictionary<Guid, ObjectStateQueryData> ObjectStates { get; } = new Dictionary<Guid, ObjectStateQueryData>();

        /// <summary>
        /// The current simulation state
        /// </summary>
        public SimulationStateQueryData SimulationState { get; private set; }

        /// <summary>
        /// The current setting state
        /// </summary>
        public Dictionary<string, ICollection<SimulationSettingQueryData>> SettingState { get; } = new Dictionary<string, ICollection<SimulationSettingQueryData>>();

        /// <summary>
        /// The current contact pair state
        /// </summary>
        public ContactPairQueryData ContactPairs { get; private set; }

        /// <summary>
        /// The current region/interface pair state
        /// </summary>
        public RegionInterfacePairQueryData RegionInterfacePairs { get; private set; }

        /// <summary>
        /// The current mesh statistics
        /// </summary>
        public MeshStatisticsQueryData MeshStatistics { get; private set; }

        /// <summary>
        /// The current results variables
        /// </summary>
        public ResultsVariablesData ResultsVariableData { get; private set; }

        /// <summary>
        /// The current geometry statistics
        /// </summary>
        public GeometryStatisticsQueryData GeometryStatistics { get; private set; }

        /// <summary>
        /// Update the current state.
        /// </summary>
        internal void UpdateFromQuery(QueryStatusMessage queryMessage, AimSimulation simulation)
        {
            // Entries are applied in message order, so for single-valued states the last matching
            // entry in a message wins.
            foreach (QueryData result in queryMessage.QueriedData)
            {
                // A null entry is skipped so the remaining results in the same message are still
                // applied.
                if (result == null)
                {
                    // something went wrong on the server side
                    continue;
                }

                // Order of the cases matters only if one type derives from another; the first
                // matching pattern wins and later cases are skipped.
                switch (result)
                {
                    case ObjectStateQueryData objectStateQuery:
                        // Keyed by ObjectId, so a later report for the same object overwrites the
                        // earlier one while other objects keep their last known state.
                        ObjectStates[objectStateQuery.ObjectId] = objectStateQuery;
                        break;

                    // Single-valued states keep only the most recent report; a query without that
                    // type leaves the previous value untouched.
                    case SimulationStateQueryData simulationStateQuery:
                        SimulationState = simulationStateQuery;
                        break;

                    case MeshStatisticsQueryData meshStatisticsData:
                        MeshStatistics = meshStatisticsData;
                        break;

                    case GeometryStatisticsQueryData geometryStatisticsData:
                        GeometryStatistics = geometryStatisticsData;
                        break;

                    case ContactPairQueryData contactPairResult:
                        ContactPairs = contactPairResult;
                        break;

                    case RegionInterfacePairQueryData regionInterfacePairResult:
                        RegionInterfacePairs = regionInterfacePairResult;
                        break;

                    case SimulationSettingQueryData setting:
                        // Settings are grouped by their SettingsType; the first setting of a type
                        // creates that type's list, so only types that have appeared get a key.
                        if (!SettingState.TryGetValue(setting.SettingsType, out ICollection<SimulationSettingQueryData> settingsList))
                        {
                            settingsList = new List<SimulationSettingQueryData>();
                            SettingState[setting.SettingsType] = settingsList;
                        }

                        // Settings are appended, never replaced, so a setting reported again in a
                        // later query sits in the list beside its earlier copy.
                        settingsList.Add(setting);
                        break;

                    case ResultsVariablesData variablesData:
                        ResultsVariableData = variablesData;
                        break;
                }
            }
        }
    }
}
