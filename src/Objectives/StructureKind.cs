/*
 * Structure kinds; an unset value defaults to Nexus, which is zero.
 */
namespace LaneClash.Objectives
{
    internal enum StructureKind
    {
        Nexus = 0,
        Turret = 1
    }
}
