/*
 * Spawns one boss for a team at that team's boss anchor and keeps track of its body so other code
 * can read its health and name. Spawn gets a master name from BossPool for the given tier,
 * instantiates that master, assigns the team, network-spawns it, adds BoostHp stacks taken from
 * the configured health multiplier, spawns the body, and attaches a LaneClashBoss leash tied to
 * the spawn point. Fraction and DisplayName only read the stored bodies, and Reset empties them
 * between matches.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Systems;
using LaneClash.Teams;

namespace LaneClash.Objectives
{
    internal static class LaneClashBossSpawner
    {
        /// <summary>
        /// Holds one body per team. A later Spawn for the same team replaces the stored reference
        /// but does not destroy the earlier boss.
        /// </summary>
        static readonly Dictionary<LaneTeam, CharacterBody> Bosses = new Dictionary<LaneTeam, CharacterBody>();

        internal static void Reset() { Bosses.Clear(); }

        // 0..1 , o -1 si el equipo aun no tiene boss vivo
        internal static float Fraction(LaneTeam t)
        {
            // Returns -1 when the team has no entry, or when its body has been destroyed or is
            // dead.
            if (Bosses.TryGetValue(t, out var b) && b && b.healthComponent && b.healthComponent.alive)
                return b.healthComponent.combinedHealthFraction;
            return -1f;
        }

        internal static string DisplayName(LaneTeam t)
        {
            if (Bosses.TryGetValue(t, out var b) && b) return b.GetDisplayName();
            return "";
        }

        internal static CharacterBody Spawn(LaneTeam owner, int tier)
        {
            string masterName = BossPool.PickMasterName(tier);
            var masterPrefab = MasterCatalog.FindMasterPrefab(masterName);
            // An unknown name logs an error and returns null. Nothing is spawned and Bosses is
            // left unchanged.
            if (!masterPrefab)
            {
                LaneClashPlugin.Log.LogError($"Master de boss '{masterName}' no existe. Revisa el config.");
                return null;
            }

            Vector3 pos = MapAnchors.BossPos(owner);

            var bossGO = Object.Instantiate(masterPrefab, pos, Quaternion.identity);
            var master = bossGO.GetComponent<CharacterMaster>();

            // The team is set before NetworkServer.Spawn, so the master is spawned already on the
            // owner's side.
            master.teamIndex = TeamAssignment.ToTeamIndex(owner);

            float mult = LaneClashConfig.BossHealthMultiplier.Value;
            // Each 0.1 of multiplier above 1 adds one stack, rounded. For example, 1.5 gives 5
            // stacks, 1.24 gives 2, and any value of 1 or less gives 0.
            int bonusStacks = Mathf.Max(0, Mathf.RoundToInt((mult - 1f) * 10f));

            NetworkServer.Spawn(bossGO);

            // The stacks go into the master's inventory before SpawnBody, so the body is created
            // with them already there.
            if (bonusStacks > 0 && master.inventory)
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, bonusStacks);

            var body = master.SpawnBody(pos, Quaternion.identity);
            // If the body fails to spawn, the master stays spawned, but no leash is added and
            // Bosses is not updated.
            if (!body) return null;

            var leash = body.gameObject.AddComponent<LaneClashBoss>();
            leash.Owner = owner;
            // The leash anchor is the spawn position itself, so the boss is pulled back to where
            // it first appeared.
            leash.Anchor = pos;
            leash.Radius = LaneClashConfig.BossLeashRadius.Value;

            Bosses[owner] = body;
            LaneClashPlugin.Log.LogInfo($"[boss] {masterName} (tier {tier}) del equipo {owner} en {pos}");
            return body;
        }
    }
}
