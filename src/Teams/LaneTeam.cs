/*
 * Lane sides, where zero means None, so a default value means no team.
 */
using RoR2;

namespace LaneClash.Teams
{
    internal enum LaneTeam
    {
        None = 0,
        Blue = 1,
        Red = 2
    }
}
