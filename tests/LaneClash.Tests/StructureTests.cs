/*
 * Drives full matches through the Host helper and checks how red turrets pick and damage targets
 * and when red structures can be hurt. Shots captures every hit a turret deals by listening to the
 * server damage event while a supplied action runs, and BlueMinionNear spawns a single Player-team
 * melee minion at a chosen point. Each test starts its own run, places bodies relative to a turret
 * and lets game time pass before asserting on victims, damage ratios, on-screen text or the
 * vulnerability flags in StructureRegistry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Objectives;
using LaneClash.Systems;
using LaneClash.Teams;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace LaneClash.Tests
{
    /// <summary>J10-J11: turrets choosing whom to shoot and how hard, and the protection of the base.</summary>
    public class StructureTests
    {
        /// <summary>
        /// Runs once before any test in the class touches Host.
        /// </summary>
        static StructureTests() => Host.Boot();

        /// <summary>
        /// Picks the red turret with the smallest x position; First throws if red has no turrets.
        /// </summary>
        private static LaneClashStructure NearestRedTurret() =>
            Host.Structures(LaneTeam.Red, StructureKind.Turret).OrderBy(s => s.transform.position.x).First();

        /// <summary>The damage each shot of this turret deals, as the game reports it.</summary>
        private static List<(HealthComponent victim, float damage)> Shots(LaneClashStructure turret, Action during)
        {
            var shots = new List<(HealthComponent, float)>();
            // Keeps only hits whose attacker is this turret's object, so damage from other turrets
            // or champions is ignored.
            Action<DamageReport> record = r => { if (r.attacker == turret.gameObject) shots.Add((r.victim, r.damageDealt)); };
            GlobalEventManager.onServerDamageDealt += record;
            try { during(); }
            finally { GlobalEventManager.onServerDamageDealt -= record; }
            return shots;
        }

        private static CharacterBody BlueMinionNear(Vector3 p)
        {
            // With a 0.1 s first wave, one melee and no ranged minions, the 0.2 s wait below
            // leaves the first wave spawned.
            Host.Set(LaneClashConfig.FirstWaveDelay, 0.1f);
            Host.Set(LaneClashConfig.RangedPerWave, 0);
            Host.Set(LaneClashConfig.MeleePerWave, 1);
            MinionWaveSpawner.Reset();
            Host.Wait(0.2f);
            // First throws if no Player-team minion is alive at this point.
            CharacterBody minion = LaneMinion.Alive.Select(m => m.GetComponent<CharacterMaster>())
                .First(m => m.teamIndex == TeamIndex.Player).GetBody();
            TeleportUtil.Body(minion, p);
            return minion;
        }

        [Fact]
        public void TurretShootsTheNearestMinionBeforeAChampionWithEffects()
        {
            CharacterBody player = Host.Body(Host.Run());
            LaneClashStructure turret = NearestRedTurret();
            // The minion stands 25 units away and the player only 10, so the assertion checks that
            // the turret prefers the minion over the closer champion.
            CharacterBody minion = BlueMinionNear(turret.transform.position + new Vector3(0, 0, -25));
            TeleportUtil.Body(player, turret.transform.position + new Vector3(0, 0, 10));
            int effects = EffectManager.spawnedCount;
            // One second of game time must yield exactly one shot; Single throws on zero or
            // several.
            var shots = Shots(turret, () => Host.Wait(1f));
            Assert.Equal(minion.healthComponent, shots.Single().victim);
            Assert.Equal(24f * 2.5f, shots.Single().damage, 0);
            Assert.True(EffectManager.spawnedCount >= effects + 2);
        }

        [Fact]
        public void ChampionAttackingTheTurretsTeamIsShotFirst()
        {
            // The player hits the rival below, which is what should draw this turret's fire.
            CharacterBody player = Host.Body(Host.Run(rivals: "Rival"));
            CharacterBody rival = Host.Body(Game.User("Rival"));
            LaneClashStructure turret = NearestRedTurret();
            // The minion is placed at 5 units, closer than either champion at 20 and 22, yet the
            // player must be the victim.
            BlueMinionNear(turret.transform.position + new Vector3(0, 0, 5));
            TeleportUtil.Body(player, turret.transform.position + new Vector3(0, 0, 20));
            TeleportUtil.Body(rival, turret.transform.position + new Vector3(0, 0, 22));
            Host.Hit(rival, player, 1f);
            var shots = Shots(turret, () => Host.Wait(1f));
            Assert.Equal(player.healthComponent, shots.Single().victim);
        }

        [Fact]
        public void TurretKeepsItsHeroAndRampsUpToDouble()
        {
            CharacterBody player = Host.Body(Host.Run());
            LaneClashStructure turret = NearestRedTurret();
            // Out of the other red turret's reach, so one turret alone shoots.
            TeleportUtil.Body(player, turret.transform.position + new Vector3(-16, 0, 30));
            // Pushing the first wave out keeps minions from spawning, so the player is the only
            // target.
            Host.Set(LaneClashConfig.FirstWaveDelay, 999f);
            MinionWaveSpawner.Reset();
            var shots = Shots(turret, () => Host.Wait(7.5f));
            float[] ramp = { 1f, 1.25f, 1.5f, 1.75f, 2f, 2f };
            Assert.Equal(ramp.Length, shots.Count);
            // Each shot is compared to the first: the second at 1.25 times its damage, the fifth
            // and sixth both at 2, each within 0.03.
            for (int i = 0; i < ramp.Length; i++) Assert.Equal(ramp[i], shots[i].damage / shots[0].damage, 0.03);

            // A minion now appears 5 units from the turret, and every shot in the next 1.4 s must
            // still hit the player.
            shots = Shots(turret, () => { BlueMinionNear(turret.transform.position + new Vector3(0, 0, -5)); Host.Wait(1.4f); });
            Assert.All(shots, s => Assert.Equal(player.healthComponent, s.victim));
        }

        [Fact]
        public void NexusIgnoresHitsUntilItsBaseTurretsFallAndTellsTheHitterEveryFourSeconds()
        {
            CharacterBody player = Host.Body(Host.Run());
            CharacterBody nexus = Host.Structures(LaneTeam.Red, StructureKind.Nexus).Single().GetComponent<CharacterBody>();
            Host.Hit(nexus, player, 100f);
            Assert.Equal(900f, nexus.healthComponent.health);
            Assert.Contains("El nexo esta protegido", Host.Screen());
            // A hit at 3.9 s falls inside four seconds of the first notice, and the assertion 0.2
            // s later expects no notice on screen.
            Host.Wait(3.9f);
            Host.Hit(nexus, player, 100f);
            Host.Wait(0.2f);
            Assert.DoesNotContain("protegido", Host.Screen());
            // At 4.1 s since the first notice, a new hit must show the notice again.
            Host.Hit(nexus, player, 100f);
            Assert.Contains("El nexo esta protegido", Host.Screen());

            // Iterates a copied list, so each kill cannot change the sequence mid-loop.
            foreach (LaneClashStructure t in Host.Structures(LaneTeam.Red, StructureKind.Turret).ToList())
                Host.Kill(t.GetComponent<CharacterBody>(), player);
            Host.Hit(nexus, player, 100f);
            Assert.Equal(800f, nexus.healthComponent.health);
        }

        [Fact]
        public void LaneTurretsOpenTheBaseAndBaseTurretsOpenTheNexus()
        {
            CharacterBody player = Host.Body(Host.Run());
            LaneClashStructure nexus = Host.Structures(LaneTeam.Red, StructureKind.Nexus).Single();
            LaneClashStructure[] turrets = Host.Structures(LaneTeam.Red, StructureKind.Turret).OrderBy(t => t.DistFromBase).ToArray();
            // Only the turret nearer the nexus guards it; the other one stands on the lane.
            Host.Set(LaneClashConfig.BaseTurretRadius, (turrets[0].DistFromBase + turrets[1].DistFromBase) / 2f);
            Assert.True(StructureRegistry.IsVulnerable(turrets[1]));
            Assert.False(StructureRegistry.IsVulnerable(turrets[0]));
            Assert.False(StructureRegistry.IsVulnerable(nexus));
            Host.Kill(turrets[1].GetComponent<CharacterBody>(), player);
            Assert.True(StructureRegistry.IsVulnerable(turrets[0]));
            Assert.False(StructureRegistry.IsVulnerable(nexus));
            Host.Kill(turrets[0].GetComponent<CharacterBody>(), player);
            Assert.True(StructureRegistry.IsVulnerable(nexus));

            // Without base turrets the nexus follows the lane rule.
            Host.Run();
            // A radius of 1 leaves no turret inside it, so the nexus has no base turrets.
            Host.Set(LaneClashConfig.BaseTurretRadius, 1f);
            nexus = Host.Structures(LaneTeam.Red, StructureKind.Nexus).Single();
            Assert.False(StructureRegistry.IsVulnerable(nexus));
            LaneClashStructure fallen = Host.Structures(LaneTeam.Red, StructureKind.Turret).First();
            Host.Kill(fallen.GetComponent<CharacterBody>(), Host.Body(Host.Local));
            Assert.True(StructureRegistry.IsVulnerable(nexus));
            // The game removes a dead body's object a while later: the turret still counts as fallen.
            UnityEngine.Object.Destroy(fallen.gameObject);
            // The wait lets Unity finish the deferred Destroy before the checks.
            Host.Wait(0.1f);
            Assert.True(StructureRegistry.IsVulnerable(nexus));
            // The total still counts the destroyed turret, so the registry keeps fallen turrets
            // after their objects are gone.
            Assert.Equal(2, StructureRegistry.TurretsTotal(LaneTeam.Red));
        }
    }
}
