/*
 * Byte-backed match phases; a default value reads as Inactive.
 */
namespace LaneClash.Match
{
    internal enum MatchPhase : byte
    {
        Inactive = 0,
        Lane,
        Final,
        Ended
    }
}
