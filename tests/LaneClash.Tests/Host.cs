using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Objectives;
using LaneClash.Teams;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaneClash.Tests
{
    /// <summary>
    /// One game per test process, booted as the host boots it: the stand-in loads the built plugin
    /// file through its chainloader. A config file saved by an earlier boot is left in place first,
    /// with weaker structures so that matches end sooner. Tests start lobbies and runs from it and
    /// let game time pass; the settings a test changes go back before the next lobby opens.
    /// </summary>
    internal static class Host
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "laneclash-tests-" + Guid.NewGuid().ToString("N"));
        internal static string ConfigFile => Path.Combine(Root, "BepInEx", "config", "syteto.StormSurvivors.cfg");
        internal static string Maps => MapLayout.FolderPath;
        internal static NetworkUser Local;
        private static readonly List<Action> Restore = new List<Action>();

        static Host()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "[Torretas]\nVidaMaxima = 600\n\n[Nexo]\nVidaMaxima = 900\n");
            Application.isBatchMode = true;
            Game.Boot(Root, typeof(LaneClashPlugin).Assembly.Location);
        }

        internal static void Boot() { }

        internal static void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            Restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>A fresh lobby of the lane mode (or another), with only the local player in it.</summary>
        internal static NetworkUser Lobby(string mode = "LaneClashRun", bool shaped = true)
        {
            foreach (Action a in Enumerable.Reverse(Restore)) a();
            Restore.Clear();
            foreach (NetworkUser u in NetworkUser.readOnlyInstancesList.ToList()) Game.Leave(u);
            if (File.Exists(MapLayout.PathFor("village"))) File.Delete(MapLayout.PathFor("village"));
            Local = Game.OpenLobby(mode, "Jugador", shaped);
            return Local;
        }

        /// <summary>A run from a new lobby; by default without bots, so a test meets only what it places.</summary>
        internal static NetworkUser Run(bool bots = false, string mode = "LaneClashRun", params string[] rivals)
        {
            Lobby(mode);
            if (!bots) Set(LaneClashConfig.FillWithBots, false);
            foreach (string r in rivals) Game.Join(r);
            Game.StartRun();
            return Local;
        }

        internal static CharacterBody Body(NetworkUser u) => u.master ? u.master.GetBody() : null;
        internal static CharacterBody Body(CharacterMaster m) => m ? m.GetBody() : null;

        internal static void Hit(CharacterBody victim, CharacterBody attacker, float damage) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker ? attacker.gameObject : null, damage = damage, damageType = DamageType.BypassArmor });

        internal static void Kill(CharacterBody victim, CharacterBody attacker) => Hit(victim, attacker, 1e6f);

        internal static IEnumerable<LaneClashStructure> Structures(LaneTeam team, StructureKind kind) =>
            StructureRegistry.All.Where(s => s && s.Team == team && s.Kind == kind);

        internal static string Screen() => StandIn.Screen.Dump();

        /// <summary>Log, chat and sound lines printed since a mark.</summary>
        internal static int Mark() => Output.Lines.Count;
        internal static List<string> Since(int mark) => Output.Lines.Skip(mark).ToList();

        internal static void Wait(float seconds) => Engine.Wait(seconds);
    }
}
