// Stand-in for Jotunn's RequirementConfig: one material row of a recipe, by item prefab name.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; } = string.Empty;
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}
