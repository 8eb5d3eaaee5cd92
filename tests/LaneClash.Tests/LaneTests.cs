/*
 * Checks minion waves, their march and targeting, and the bots by running a booted match through
 * game time. Each test opens a fresh run through Host, changes settings with Host.Set so they
 * revert at the next lobby, advances the clock with Host.Wait, and inspects live minions, bots and
 * screen text. Several tests shorten FirstWaveDelay and call MinionWaveSpawner.Reset to get a wave
 * within about a second.
 */
using System.Linq;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Systems;
using LaneClash.Teams;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace LaneClash.Tests
{
    /// <summary>J7-J9: minion waves, the lane march and its targets, and the bots.</summary>
    public class LaneTests
    {
        static LaneTests() => Host.Boot();

        /// <summary>
        /// Living lane minions of one team, minus bots, which also carry LaneMinion but have a team
        /// in LaneBots.TeamOf; kind matches a substring of the object name, and the empty default
        /// matches every minion.
        /// </summary>
        private static CharacterMaster[] Minions(LaneTeam team, string kind = "") => LaneMinion.Alive
            .Where(m => m && LaneBots.TeamOf(m.GetComponent<CharacterMaster>()) == LaneTeam.None
                        && m.GetComponent<CharacterMaster>().teamIndex == TeamAssignment.ToTeamIndex(team) && m.name.Contains(kind))
            .Select(m => m.GetComponent<CharacterMaster>()).ToArray();

        [Fact]
        public void FirstWaveAtThirtyFiveSecondsStaggeredPerLane()
        {
            Host.Run();
            // None at 34.8 s and one at 35.3 s: the wave starts between the two checks and spawns
            // its minions one by one.
            Host.Wait(34.8f);
            Assert.Empty(Minions(LaneTeam.Blue));
            Host.Wait(0.5f);
            Assert.Single(Minions(LaneTeam.Blue));
            Host.Wait(3f);
            Assert.Equal(2, Minions(LaneTeam.Blue, "Beetle").Length);
            Assert.Equal(2, Minions(LaneTeam.Red, "Lemurian").Length);
            Assert.Contains("¡Han salido los minions!", Host.Screen());
            // The first wave came near 35 s, so at 38.3 s the next one is 26 to 27 s away.
            Assert.InRange(MinionWaveSpawner.NextWaveIn, 26f, 27f);
        }

        [Fact]
        public void CannonJoinsEveryNthWaveAndStacksGrowWithTime()
        {
            Host.Run();
            Host.Set(LaneClashConfig.CannonEveryNWaves, 2);
            Host.Set(LaneClashConfig.MinionHpStacksPerMinute, 12f);
            Host.Wait(38f);
            Assert.Empty(Minions(LaneTeam.Blue, "Golem"));
            CharacterMaster first = Minions(LaneTeam.Blue).First();
            // A minion spawned near 35 s at 12 stacks per minute gets 35 / 60 × 12 = 7 stacks, and
            // at 10 % per BoostHp stack its health is 320 × 1.7.
            Assert.Equal(7, first.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp));
            Assert.Equal(320f * 1.7f, first.GetBody().maxHealth, 2);
            // At about 68 s the second wave, an even one under the every-2 rule, brings one golem.
            Host.Wait(30f);
            Assert.Single(Minions(LaneTeam.Red, "Golem"));
        }

        [Fact]
        public void FullTeamSkipsTheRestOfTheWave()
        {
            Host.Run();
            Host.Set(LaneClashConfig.MaxMinionsPerTeam, 3);
            Host.Wait(38f);
            Assert.Equal(3, Minions(LaneTeam.Blue).Length);
            Assert.Equal(3, Minions(LaneTeam.Red).Length);
        }

        [Fact]
        public void MinionMarchesDownTheLaneAndDiesBelowTheMap()
        {
            Host.Run();
            Host.Set(LaneClashConfig.FirstWaveDelay, 1f);
            // After Reset one minion exists 1.1 s later, so the wave timer restarts under the 1 s
            // delay set above.
            MinionWaveSpawner.Reset();
            Host.Wait(1.1f);
            CharacterBody body = Minions(LaneTeam.Blue).Single().GetBody();
            float before = Vector3.Distance(body.footPosition, MapAnchors.BasePos(LaneTeam.Red));
            Host.Wait(3f);
            Assert.True(Vector3.Distance(body.footPosition, MapAnchors.BasePos(LaneTeam.Red)) < before - 15f);

            // Far below the map the minion is removed within 0.1 s; Assert.False holds because a
            // destroyed Unity object compares false.
            TeleportUtil.Body(body, new Vector3(50, -500, 0));
            int mark = Host.Mark();
            Host.Wait(0.1f);
            Assert.False(body);
            Assert.Contains(Host.Since(mark), l => l.Contains("[minion muerto]"));
        }

        [Fact]
        public void MinionFightsEnemyMinionsBeforeChampions()
        {
            // One melee and no ranged minion per wave leaves each side a single minion.
            Host.Run(rivals: "Rival");
            Host.Set(LaneClashConfig.FirstWaveDelay, 1f);
            Host.Set(LaneClashConfig.RangedPerWave, 0);
            Host.Set(LaneClashConfig.MeleePerWave, 1);
            MinionWaveSpawner.Reset();
            Host.Wait(1.5f);
            CharacterBody blue = Minions(LaneTeam.Blue).Single().GetBody(), red = Minions(LaneTeam.Red).Single().GetBody();
            CharacterBody rival = Host.Body(Game.User("Rival"));
            TeleportUtil.Body(blue, new Vector3(56, 0, 32));
            TeleportUtil.Body(red, new Vector3(50, 0, -60));
            TeleportUtil.Body(rival, new Vector3(58, 0, 32));
            Host.Wait(1.5f);
            Assert.True(rival.healthComponent.health < rival.maxHealth);

            // Once an enemy minion is as close as the rival, the blue minion turns to it: red
            // loses health while the rival's holds.
            TeleportUtil.Body(red, new Vector3(54, 0, 32));
            Host.Wait(0.5f);
            float rivalHealth = rival.healthComponent.health, redHealth = red.healthComponent.health;
            Host.Wait(2f);
            Assert.True(red.healthComponent.health < redHealth);
            Assert.True(rival.healthComponent.health >= rivalHealth);
        }

        [Fact]
        public void BotsFillTheTeamsMarchAndGetShopItems()
        {
            // With only the local player in the lobby, bots fill the sides: one beside the player
            // on blue and two on red.
            Host.Lobby();
            Host.Set(LaneClashConfig.BotItemEverySeconds, 5f);
            Game.StartRun();
            LaneBot[] bots = LaneBots.Bots.Select(m => m.GetComponent<LaneBot>()).ToArray();
            Assert.Single(bots, b => b.Team == LaneTeam.Blue);
            Assert.Equal(2, bots.Count(b => b.Team == LaneTeam.Red));
            Assert.All(bots, b => Assert.EndsWith("-bot", b.DisplayName));
            Assert.Equal(3, bots.Select(b => b.DisplayName).Distinct().Count());

            CharacterBody body = LaneBots.Bots[0].GetBody();
            LaneTeam enemy = TeamAssignment.Other(LaneBots.TeamOf(LaneBots.Bots[0]));
            float before = Vector3.Distance(body.footPosition, MapAnchors.BasePos(enemy));
            Host.Wait(5.5f);
            Assert.True(Vector3.Distance(body.footPosition, MapAnchors.BasePos(enemy)) < before - 15f);
            // One 5 s purchase tick has passed by 5.5 s, so each bot owns exactly one item from
            // the first shop page.
            foreach (CharacterMaster bot in LaneBots.Bots)
                Assert.Equal(1, Shop.Page(0).Sum(e => bot.inventory.GetItemCountPermanent(e.Def)));
        }

        [Fact]
        public void BotThatGaveUpAChaseTakesTargetsAgainAfterItsRespawn()
        {
            Host.Lobby();
            // A team size of 1 gives a single bot, and the 999 s delay keeps minions out of this
            // test.
            Host.Set(LaneClashConfig.BotTeamSize, 1);
            Host.Set(LaneClashConfig.FirstWaveDelay, 999f);
            Game.StartRun();
            CharacterMaster bot = LaneBots.Bots.Single();
            bot.GetComponent<LaneMinion>().SetChampionRange(4f);
            CharacterBody body = bot.GetBody(), player = Host.Body(Host.Local);
            // Out of the turrets' reach, a bot that cannot move chases the player in vain and gives up.
            body.baseMoveSpeed = 0f;
            body.RecalculateStats();
            TeleportUtil.Body(body, new Vector3(56, 0, 32));
            TeleportUtil.Body(player, new Vector3(56, 0, 42));
            Host.Wait(11.5f);
            Host.Kill(body, player);
            // Waits out the respawn timer plus 0.2 s so the bot has a new body.
            Host.Wait(RespawnSystem.RemainingFor(bot) + 0.2f);
            TeleportUtil.Body(bot.GetBody(), new Vector3(56, 0, 32));
            // Now 3 units away, inside the 4-unit range, the player is attacked within 1.5 s, so
            // the chase given up earlier did not persist past the respawn.
            TeleportUtil.Body(player, new Vector3(56, 0, 35));
            Host.Wait(1.5f);
            Assert.True(player.healthComponent.health < player.maxHealth);
        }
    }
}
