/*
 * Six throw phases; InHand is value zero, so defaults are InHand.
 */
namespace OlympianArsenal.Runtime
{
    public enum ThrowPhase { InHand, Flying, Stuck, Returning, Falling, Lying }
}
