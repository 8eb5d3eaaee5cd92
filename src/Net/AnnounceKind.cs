/*
 * Byte-backed kinds of announcement, from Welcome to Protected; a default value reads as Welcome.
 */
namespace LaneClash.Net
{
    internal enum AnnounceKind : byte
    {
        Welcome = 0,
        MinionsSoon,
        MinionsSpawned,
        Kill,
        FirstBlood,
        MultiKill,
        Spree,
        Shutdown,
        Executed,
        Ace,
        TurretDestroyed,
        NexusDestroyed,
        BossSlain,
        Protected
    }
}
