// Stand-in for the game's AnimalAI: the AI of wildlife that flees rather than fights.
public class AnimalAI : BaseAI
{
}
