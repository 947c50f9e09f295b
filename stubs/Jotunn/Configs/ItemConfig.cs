// Stand-in for Jotunn's ItemConfig: an item's name, description and the recipe it is crafted by.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        private readonly List<RequirementConfig> m_requirements = new List<RequirementConfig>();

        /// <summary>The item's name token (goes into SharedData.m_name).</summary>
        public string Name { get; set; }

        /// <summary>The item's description token (goes into SharedData.m_description).</summary>
        public string Description { get; set; }

        /// <summary>Prefab name of the station the recipe needs (see CraftingStations).</summary>
        public string CraftingStation { get; set; } = string.Empty;

        public int MinStationLevel { get; set; } = 1;

        /// <summary>The recipe's material rows.</summary>
        public RequirementConfig[] Requirements => m_requirements.ToArray();

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig != null) m_requirements.Add(requirementConfig);
        }
    }
}
