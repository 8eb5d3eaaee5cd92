/*
 * Checks the plugin as loaded at boot: the config file it writes, its game mode in the catalog,
 * and the start scene it forces on lane runs only.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using LaneClash.Config;
using RoR2;
using RoR2.ConVar;
using StandIn;
using UnityEngine.SceneManagement;
using Xunit;

namespace LaneClash.Tests
{
    /// <summary>J1-J3: the plugin as the host loads it, its game mode, and the start scene it forces.</summary>
    public class StartTests
    {
        static StartTests() => Host.Boot();

        [Fact]
        public void PluginLoadsWritesEveryConfigSectionAndKeepsASavedValue()
        {
            // The file holds every section and the default start scene, and the 600 turret health
            // Host wrote before boot survives loading.
            string cfg = File.ReadAllText(Host.ConfigFile);
            foreach (string section in new[] { "Mapa", "Equipos", "Respawn", "Nexo", "Boss", "Torretas", "Minions", "Bots", "Tienda", "Recompensas" })
                Assert.Contains($"[{section}]", cfg);
            Assert.Contains("EscenaInicial = village", cfg);
            Assert.Equal(600f, LaneClashConfig.TurretMaxHealth.Value);
            Assert.Contains("[Info   :StormSurvivors] StormSurvivors 0.7.0 cargado.", Output.Lines);
        }

        [Fact]
        public void GameModeIsInTheCatalogPickableWithItsName()
        {
            GameModeIndex index = GameModeCatalog.FindGameModeIndex("LaneClashRun");
            Run run = GameModeCatalog.GetGameModePrefabComponent(index);
            Assert.True(run.userPickable);
            Assert.Equal("Storm Survivors", Language.GetString(run.nameToken));
        }

        /// <summary>
        /// Reads the private static scene-override console variable through reflection.
        /// </summary>
        private static string Override() =>
            ((StringConVar)typeof(Run).GetField("cvRunSceneOverride", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).GetString();

        [Fact]
        public void LaneRunStartsOnTheConfiguredSceneAndTheOverrideIsRestored()
        {
            Host.Run();
            Assert.Equal("village", SceneManager.GetActiveScene().name);
            // After the lane run starts, the override is empty again.
            Assert.Equal("", Override());
        }

        [Fact]
        public void UnknownSceneAndOtherModesKeepTheGamesChoice()
        {
            Host.Lobby();
            Host.Set(LaneClashConfig.StartScene, "ninguna");
            int mark = Host.Mark();
            // An unknown configured scene is logged and the run starts on golemplains; ClassicRun
            // also starts there and prints no map lines.
            Game.StartRun();
            Assert.Equal("golemplains", SceneManager.GetActiveScene().name);
            Assert.Contains(Host.Since(mark), l => l.Contains("La escena 'ninguna' no existe"));

            mark = Host.Mark();
            Host.Run(mode: "ClassicRun");
            Assert.Equal("golemplains", SceneManager.GetActiveScene().name);
            Assert.DoesNotContain(Host.Since(mark), l => l.Contains("[mapa]"));
        }
    }
}
