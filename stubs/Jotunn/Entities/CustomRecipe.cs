// Stand-in for Jotunn's CustomRecipe: a game Recipe that Jotunn registers into ObjectDB.
namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; set; }

        internal CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }
    }
}
