/*
 * Immutable record of three integers and two floats with value-based equality.
 */
namespace DRADALIA.Plugins.Records {
        public sealed record ResistRoll(int Willpower, int Endurance, int Level, float SameAspect, float OtherAspect);
}
