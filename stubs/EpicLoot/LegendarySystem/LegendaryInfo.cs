// Stand-in for EpicLoot's LegendaryInfo: one entry of the legendary and mythic tables.
namespace EpicLoot.LegendarySystem
{
    public class LegendaryInfo
    {
        public string ID;
        public string Name;
        public string Description;

        public LegendaryInfo(string id, string name, string description)
        {
            ID = id;
            Name = name;
            Description = description;
        }
    }
}
