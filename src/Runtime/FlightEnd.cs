/*
 * Names three ways a flight ends: arrived, cancelled or interrupted.
 */
namespace OlympianArsenal.Runtime
{
    internal enum FlightEnd { Arrived, Cancelled, Interrupted }
}
