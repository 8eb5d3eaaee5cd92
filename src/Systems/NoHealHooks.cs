/*
 * Blocks healing and shield recharge for bodies carrying LaneClashBoss by hooking HealthComponent.
 */
using LaneClash.Objectives;
using RoR2;
using UnityEngine;

namespace LaneClash.Systems
{
    /// <summary>Bosses sin curacion.</summary>
    internal static class NoHealHooks
    {
        internal static void Init()
        {
            On.RoR2.HealthComponent.Heal += (orig, self, amount, procChainMask, nonRegen) =>
            {
                // Returns 0 healed without calling the original, so bosses receive no healing.
                if (IsBoss(self)) return 0f;
                return orig(self, amount, procChainMask, nonRegen);
            };
            On.RoR2.HealthComponent.RechargeShield += (orig, self, value) =>
            {
                // Skipping the original leaves a boss's shield unrecharged.
                if (IsBoss(self)) return;
                orig(self, value);
            };
        }
        private static bool IsBoss(HealthComponent hc)
        {
            return hc && hc.body && hc.body.GetComponent<LaneClashBoss>();
        }
    }
}
