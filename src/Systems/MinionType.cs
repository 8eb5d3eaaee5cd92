/*
 * Four minion types numbered from zero, so Melee is the default.
 */
namespace LaneClash.Systems
{
    internal enum MinionType
    {
        Melee = 0,
        Ranged = 1,
        Cannon = 2,
        Champion = 3
    }
}
