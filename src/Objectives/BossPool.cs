using System;
using System.Linq;
using RoR2;
using LaneClash.Config;

namespace LaneClash.Objectives
{
    /// <summary>
    /// Picks the tier of a team's boss and the master for it from the config lists.
    /// </summary>
    internal static class BossPool
    {
        const float LongMatchMinutes = 20;
        const int DominationTurrets = 3;   // torretas enemigas destruidas (sin perder ninguna) para el tier 3

        // Tier 3 si el equipo no ha perdido torretas y ha destruido al menos
        // DominationTurrets; tier 2 en partidas largas; si no, tier 1.
        internal static int ChooseTier(float elapsedSeconds, int destroyerTurretsLost, int destroyerTurretsDestroyed)
        {
            // Domination wins over match length: with 0 losses and 3 kills, tier 3 comes even at
            // minute 30.
            if (destroyerTurretsLost == 0 && destroyerTurretsDestroyed >= DominationTurrets)
                return 3;
            // 20 minutes = 1200 s.
            if (elapsedSeconds >= LongMatchMinutes * 60f)
                return 2;
            return 1;
        }

        internal static string PickMasterName(int tier)
        {
            string cfg = tier == 3 ? LaneClashConfig.BossPoolTier3.Value
                       : tier == 2 ? LaneClashConfig.BossPoolTier2.Value
                                   : LaneClashConfig.BossPoolTier1.Value;
            // Comma-separated list; whitespace and empty entries are dropped, so "A, ,B" gives {A,
            // B}.
            string[] pool = cfg.Split(',')
                               .Select(s => s.Trim())
                               .Where(s => s.Length > 0)
                               .ToArray();
            // An empty list falls back to a fixed master; names that don't exist fail later in
            // Spawn.
            if (pool.Length == 0) return "ImpBossMaster";
            // Uses Unity's shared Random; the int Range excludes its upper bound, so every index
            // is valid.
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }
    }
}
