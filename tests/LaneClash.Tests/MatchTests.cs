/*
 * Plays kills, gold, the end of the match and respawns in live runs and checks the stats, money,
 * screen text and timers that result. Most tests join five named rivals so each team has three
 * players, then hit or kill bodies directly and read MatchStats and the players' money. Pure
 * rules, the boss tier and the respawn time, are also called with chosen inputs.
 */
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
    /// <summary>J12-J14: kills and rewards, the nexus, the boss and the victory, and respawns.</summary>
    public class MatchTests
    {
        static MatchTests() => Host.Boot();

        /// <summary>Blue: the local player, Amigo, Tercero; red: Rival, Otro, Cuarto.</summary>
        private static NetworkUser[] SixPlayers()
        {
            NetworkUser local = Host.Run(rivals: new[] { "Rival", "Amigo", "Otro", "Tercero", "Cuarto" });
            return new[] { local, Game.User("Amigo"), Game.User("Tercero"), Game.User("Rival"), Game.User("Otro"), Game.User("Cuarto") };
        }

        private static PlayerStats Stats(NetworkUser u) => MatchStats.Get(u.master);

        [Fact]
        public void KillGivesFirstBloodGoldAndAnAssist()
        {
            NetworkUser[] p = SixPlayers();
            Assert.Equal(LaneTeam.Red, TeamAssignment.GetTeam(p[3]));
            // Amigo's 10 damage before the kill makes him the assist; the killer then gets 25 plus
            // 15 and the assist 10.
            Host.Hit(Host.Body(p[3]), Host.Body(p[1]), 10f);
            Host.Kill(Host.Body(p[3]), Host.Body(p[0]));
            Assert.Equal(1, Stats(p[0]).Kills);
            Assert.Equal(1, Stats(p[3]).Deaths);
            Assert.Equal(1, Stats(p[1]).Assists);
            Assert.Equal(1, MatchStats.BlueKills);
            Assert.Equal(25u + 15u, p[0].master.money);
            Assert.Equal(10u, p[1].master.money);
            Assert.Contains("¡Primera sangre!", Host.Screen());
            Assert.Contains("Jugador ha matado a Rival", Host.Screen());
        }

        [Fact]
        public void KillsCloseTogetherAreAMultiKillAndSpacedOnesASpree()
        {
            NetworkUser[] p = SixPlayers();
            Host.Kill(Host.Body(p[3]), Host.Body(p[0]));
            Host.Kill(Host.Body(p[4]), Host.Body(p[0]));
            Assert.Contains("¡Doble baja!", Host.Screen());
            // Two kills back to back make a double kill; after 11 s the third only extends the
            // spree, so MultiCount stays at 1.
            Host.Wait(11f);
            Host.Kill(Host.Body(p[5]), Host.Body(p[0]));
            Assert.Contains("¡Jugador lleva una racha de 3!", Host.Screen());
            Assert.Equal(1, Stats(p[0]).MultiCount);
        }

        [Fact]
        public void EndingASpreePaysAShutdown()
        {
            NetworkUser[] p = SixPlayers();
            // Rival kills the three blue players 11 s apart, a spree of 3 with no multi-kill, and
            // 40 more seconds pass before Amigo's kill.
            foreach (int blue in new[] { 0, 1, 2 }) { Host.Kill(Host.Body(p[blue]), Host.Body(p[3])); Host.Wait(11f); }
            Host.Wait(40f);
            uint before = p[1].master.money;
            Host.Kill(Host.Body(p[3]), Host.Body(p[1]));
            // The shutdown pays Scaled(25 + 6 × 3) = Scaled(43), 6 for each kill of Rival's spree
            // of 3 on top of 25.
            Assert.Equal(MatchStats.Scaled(25 + 6 * 3), p[1].master.money - before);
            Assert.Contains("Amigo acaba con la racha de 3 de Rival", Host.Screen());
        }

        [Fact]
        public void KillingABotIsAChampionKill()
        {
            NetworkUser local = Host.Run(bots: true);
            CharacterMaster bot = LaneBots.Bots.First(b => LaneBots.TeamOf(b) == LaneTeam.Red);
            // A bot counts as a champion: the kill goes to Kills and not to Minions.
            Host.Kill(bot.GetBody(), Host.Body(local));
            Assert.Equal(1, Stats(local).Kills);
            Assert.Equal(0, Stats(local).Minions);
            Assert.Equal(1, MatchStats.Get(bot).Deaths);
            Assert.Contains($"Jugador ha matado a {bot.GetComponent<LaneBot>().DisplayName}", Host.Screen());
        }

        [Fact]
        public void DeathWithoutAnEnemyChampionIsAnExecutionAndAWipedTeamAnAce()
        {
            NetworkUser[] p = SixPlayers();
            // A suicide has no enemy champion as killer, so it is an execution and gives nobody a
            // kill; with Rival already dead, two more kills leave red with no one standing.
            Host.Body(p[3]).healthComponent.Suicide();
            Assert.Contains("Rival ha sido ejecutado", Host.Screen());
            Assert.Equal(0, Stats(p[0]).Kills);
            Host.Kill(Host.Body(p[4]), Host.Body(p[0]));
            Host.Kill(Host.Body(p[5]), Host.Body(p[0]));
            Assert.Contains("¡Ace!", Host.Screen());
            Assert.Contains("El equipo azul no deja a nadie en pie", Host.Screen());
        }

        [Fact]
        public void PassiveGoldEveryTenSecondsGrowsWithDifficulty()
        {
            NetworkUser local = Host.Run();
            // A cap of 0 keeps minions out, so money changes only by the passive tick.
            Host.Set(LaneClashConfig.MaxMinionsPerTeam, 0);
            Host.Wait(10.1f);
            Assert.Equal(10u, local.master.money);
            // After 610 s the difficulty has risen, so one tick pays GetDifficultyScaledCost(10),
            // more than the base 10.
            Host.Wait(600f);
            uint before = local.master.money;
            Host.Wait(10f);
            Assert.Equal((uint)Run.instance.GetDifficultyScaledCost(10), local.master.money - before);
            Assert.True(local.master.money - before > 10u);
        }

        [Fact]
        public void NexusFallSummonsTheBossAndItsDeathEndsTheMatch()
        {
            NetworkUser local = Host.Run(rivals: "Rival");
            CharacterBody player = Host.Body(local);
            foreach (LaneClashStructure t in Host.Structures(LaneTeam.Red, StructureKind.Turret).ToList())
                Host.Kill(t.GetComponent<CharacterBody>(), player);
            // Two red turrets at 20 gold each.
            Assert.Equal(2 * 20u, local.master.money);
            Assert.Contains("¡El equipo azul destruye una torreta!", Host.Screen());
            Host.Kill(Host.Structures(LaneTeam.Red, StructureKind.Nexus).Single().GetComponent<CharacterBody>(), player);

            // Destroying the red nexus moves the match to the final phase and spawns one boss on
            // the red boss point.
            Assert.Equal(MatchPhase.Final, LaneClashMatch.Phase);
            CharacterBody boss = Object.FindObjectsOfType<LaneClashBoss>().Single().GetComponent<CharacterBody>();
            Assert.Equal(TeamIndex.Lunar, boss.teamComponent.teamIndex);
            Assert.Equal(MapAnchors.BossPos(LaneTeam.Red), boss.footPosition);
            Assert.Contains(boss.master.name, new[] { "ImpBossMaster(Clone)", "BeetleQueenMaster(Clone)" });
            Assert.Contains($"Aparece el jefe final: {boss.GetDisplayName()} (nivel 1)", Host.Screen());

            // Pushed 100 units away and hit, the boss refuses healing, as Heal returns 0, and
            // stands on its point again 0.1 s later.
            Host.Wait(0.1f);
            TeleportUtil.Body(boss, boss.footPosition + new Vector3(100, 0, 0));
            Host.Hit(boss, player, 50f);
            Assert.Equal(0f, boss.healthComponent.Heal(50f, default));
            Host.Wait(0.1f);
            Assert.Equal(MapAnchors.BossPos(LaneTeam.Red), boss.footPosition);

            // A game over requested through another ending leaves the run in place while the boss
            // lives.
            Run.instance.BeginGameOver(RoR2Content.GameEndings.MainEnding);
            Assert.True(Run.instance);
            CharacterBody rival = Host.Body(Game.User("Rival"));
            // Killing the boss also kills the red champions, and the run ends between 4.9 and 5.1
            // s later.
            Host.Kill(boss, player);
            Assert.False(rival.healthComponent.alive);
            Assert.Contains("¡Victoria del equipo azul!", Host.Screen());
            Host.Wait(4.9f);
            Assert.True(Run.instance);
            Host.Wait(0.2f);
            Assert.False(Run.instance);
        }

        /// <summary>
        /// With three destroyed and none lost, tier 3 comes at 100 s and at 1800 s alike; one lost
        /// at 1300 s gives 2, and two destroyed at 1100 s give 1.
        /// </summary>
        [Theory]
        [InlineData(100f, 0, 3, 3)]
        [InlineData(1800f, 0, 3, 3)]
        [InlineData(1300f, 1, 3, 2)]
        [InlineData(1100f, 0, 2, 1)]
        public void BossTierComesFromDominationThenMatchLength(float seconds, int lost, int destroyed, int tier)
            => Assert.Equal(tier, BossPool.ChooseTier(seconds, lost, destroyed));

        [Fact]
        public void BossFromAnUnknownMasterIsReportedAndNotSpawned()
        {
            Host.Run();
            // Blank entries around the name are part of the pool string; the unknown master yields
            // null and a log line.
            Host.Set(LaneClashConfig.BossPoolTier1, " ,NoExisteMaster, ");
            int mark = Host.Mark();
            Assert.Null(LaneClashBossSpawner.Spawn(LaneTeam.Red, 1));
            Assert.Contains(Host.Since(mark), l => l.Contains("Master de boss 'NoExisteMaster' no existe"));
        }

        [Fact]
        public void DeadPlayersComeBackAtTheirBaseAfterTheRespawnTime()
        {
            NetworkUser local = Host.Run();
            // Dying away from spawn shows that the respawn moves the player back to the blue
            // spawn.
            TeleportUtil.Body(Host.Body(local), new Vector3(60, 0, 30));
            Host.Body(local).healthComponent.Suicide();
            // The timer starts at 8 s, and the body is alive again at 8.1 s.
            Assert.Equal(8f, RespawnSystem.RemainingFor(local.master), 1);
            Host.Wait(0.5f);
            Assert.Contains("reaparece en 8 s", Host.Screen());
            Host.Wait(7.6f);
            Assert.True(Host.Body(local).healthComponent.alive);
            Assert.True(Vector3.Distance(Host.Body(local).footPosition, MapAnchors.SpawnPos(LaneTeam.Blue)) < 1f);
        }

        [Fact]
        public void RespawnTimeGrowsEachMinuteUpToItsCap()
        {
            Host.Run();
            Host.Wait(120f);
            // Two minutes add 2.5 s each to the 8 s base, 13 s, until the 10 s cap is set.
            Assert.Equal(8f + 2.5f * 2f, RespawnSystem.ComputeRespawnSeconds(), 1);
            Host.Set(LaneClashConfig.RespawnMaxSeconds, 10f);
            Assert.Equal(10f, RespawnSystem.ComputeRespawnSeconds());
        }
    }
}
