/*
 * Checks the stage the lane mode builds when a run starts: vanilla content removed, structures and
 * decor placed from a saved map layout, players at their team spawn, and the intro sequence. Tests
 * open a lobby, sometimes save a layout or delete a file first, start the run and inspect the
 * scene objects.
 */
using System.IO;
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
    /// <summary>J4-J6: the stage the plugin sets up, where players appear, and the intro.</summary>
    public class StageTests
    {
        static StageTests() => Host.Boot();

        [Fact]
        public void StageIsClearedOfVanillaContentAndGetsStructuresBotsAndDecor()
        {
            Host.Lobby();
            // Host.Lobby deletes the village layout, so this layout, one nexus per team, one blue
            // turret and a rock, applies only to this run.
            new MapLayout
            {
                scene = "village",
                points =
                {
                    new MarkPoint { kind = "nexo_azul", pos = new Vector3(0, 0, 0) },
                    new MarkPoint { kind = "nexo_rojo", pos = new Vector3(96, 0, 0) },
                    new MarkPoint { kind = "torreta_azul", pos = new Vector3(40, 0, -16) },
                    new MarkPoint { kind = "deco_roca", pos = new Vector3(48, 0, 24), rot = 90f }
                }
            }.Save();
            Game.StartRun();

            // No teleporter, shops, barrels, enabled directors or living monsters remain.
            Assert.Empty(Object.FindObjectsOfType<TeleporterInteraction>());
            Assert.Empty(Object.FindObjectsOfType<PurchaseInteraction>());
            Assert.Empty(Object.FindObjectsOfType<BarrelInteraction>());
            Assert.All(Object.FindObjectsOfType<CombatDirector>(), d => Assert.False(d.enabled));
            Assert.All(Object.FindObjectsOfType<SceneDirector>(), d => Assert.False(d.enabled));
            Assert.DoesNotContain(TeamComponent.GetTeamMembers(TeamIndex.Monster), t => t.GetComponent<HealthComponent>().alive);

            LaneClashStructure blueNexus = Host.Structures(LaneTeam.Blue, StructureKind.Nexus).Single();
            LaneClashStructure redNexus = Host.Structures(LaneTeam.Red, StructureKind.Nexus).Single();
            Assert.Single(Host.Structures(LaneTeam.Blue, StructureKind.Turret));
            Assert.Equal(TeamIndex.Player, blueNexus.GetComponent<TeamComponent>().teamIndex);
            Assert.Equal(TeamIndex.Lunar, redNexus.GetComponent<TeamComponent>().teamIndex);
            // The layout point at height 0 yields a nexus 0.5 units higher.
            Assert.Equal(new Vector3(96, 0.5f, 0), redNexus.transform.position);
            // The glow lights are checked 0.1 s in: blue's light has more blue than red, red's the
            // reverse.
            Host.Wait(0.1f);
            Color blue = blueNexus.GetComponentsInChildren<Light>(true).Single(l => l.name == "LC_Glow").color;
            Color red = redNexus.GetComponentsInChildren<Light>(true).Single(l => l.name == "LC_Glow").color;
            Assert.True(blue.b > blue.r && red.r > red.b);
            // Three bots fill the teams around the local player.
            Assert.Equal(3, LaneBots.Bots.Count);
            GameObject rock = GameObject.Find("LC_deco_roca(Clone)");
            Assert.Equal(new Vector3(48, 0, 24), rock.transform.position);
        }

        [Fact]
        public void DirectorSpawnsAreBlockedInThisModeOnly()
        {
            Host.Run();
            GameObject chest = StandIn.Content.Interactable("Chest1", typeof(PurchaseInteraction));
            // In the lane mode a director spawn request returns null; in ClassicRun the stage
            // keeps four purchase interactables and the same request succeeds.
            Assert.Null(DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(chest, Vector3.zero)));

            Host.Run(mode: "ClassicRun");
            Assert.Equal(4, Object.FindObjectsOfType<PurchaseInteraction>().Length);
            Assert.NotNull(DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(chest, Vector3.zero)));
        }

        [Fact]
        public void PlayersAppearAtTheirTeamsSpawnFacingTheEnemyBase()
        {
            NetworkUser local = Host.Run(rivals: "Rival");
            NetworkUser rival = Game.User("Rival");
            CharacterBody blue = Host.Body(local), red = Host.Body(rival);
            Assert.Equal(LaneTeam.Red, TeamAssignment.GetTeam(rival));
            Assert.True(Vector3.Distance(blue.footPosition, MapAnchors.SpawnPos(LaneTeam.Blue)) < 1f);
            Assert.True(Vector3.Distance(red.footPosition, MapAnchors.SpawnPos(LaneTeam.Red)) < 1f);
            Vector3 toRed = MapAnchors.BasePos(LaneTeam.Red) - MapAnchors.BasePos(LaneTeam.Blue);
            toRed.y = 0;
            // A dot product above 0.9 means the blue player faces within about 25° of the
            // direction to the red base, flattened to the ground.
            Assert.True(Vector3.Dot(blue.transform.forward, toRed.normalized) > 0.9f);
            Assert.Equal(TeamIndex.Lunar, red.teamComponent.teamIndex);
        }

        [Fact]
        public void IntroWelcomesAnnouncesTheWaveHintsTheShopAndTakesTheMapPhoto()
        {
            Host.Lobby();
            string photo = MapPhoto.JsonPath("village");
            if (File.Exists(photo)) File.Delete(photo);
            // Batch mode is turned off for this run and back on in finally, as Host's boot set it
            // for all other tests.
            Application.isBatchMode = false;
            try
            {
                Game.StartRun();
                int mark = Host.Mark();
                // Welcome text by 2.5 s; by 7.5 s the wave countdown, the shop hint in chat and
                // the map photo file.
                Host.Wait(2.5f);
                Assert.Contains("¡Bienvenido a Storm Survivors!", Host.Screen());
                Host.Wait(5f);
                Assert.Contains("Los minions salen en 28 s", Host.Screen());
                Assert.Contains(Host.Since(mark), l => l.StartsWith("[Chat] Pulsa B para abrir la tienda"));
                Assert.True(File.Exists(photo));
            }
            finally { Application.isBatchMode = true; }
        }
    }
}
