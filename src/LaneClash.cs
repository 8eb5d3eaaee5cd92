/*
 * A BepInEx plugin that gives LaneClash config to the settings module, starts each subsystem in a
 * fixed order on Awake, and ticks five UI helpers every frame from Update. It also holds a thin
 * teleport wrapper and a throttled pass that hides ally card panels during LaneClash runs.
 */
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
using LaneClash.Systems;
using LaneClash.Objectives;
using LaneClash.Match;
using LaneClash.Net;
using LaneClash.UI;
using LaneClash.Config;
using LaneClash.Teams;

namespace LaneClash
{
    /// <summary>
    /// These are hard dependencies, so BepInEx will not load this plugin unless all four R2API
    /// modules are present.
    /// </summary>
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class LaneClashPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "syteto.StormSurvivors";
        public const string PluginName = "StormSurvivors";
        public const string PluginVersion = "0.7.0";
        internal static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            // Log is assigned before any Init call, so code reached from those calls can already
            // write to it.
            Log = Logger;
            // LaneClashConfig.Init receives Config before any other subsystem starts.
            LaneClashConfig.Init(Config);
            StructureFactory.Init();
            Decor.Init();
            MinionWaveSpawner.Init();
            GameModeRegistration.Init();
            LaneNet.Init();
            LaneClashMatch.Init();
            MatchStats.Init();
            StructureRegistry.Init();
            TeamAssignment.Init();
            TeamSwapRequests.Init();
            RespawnSystem.Init();
            NoHealHooks.Init();
            Log.LogInfo($"StormSurvivors {PluginVersion} cargado.");
        }

        void Update()
        {
            LaneClashHud.Tick();
            ShopUi.Tick();
            TurretWarning.Tick();
            AllyCardFilter.Tick();
            LobbyTeamUi.Tick();
        }
    }

    internal static class TeleportUtil
    {
        /// <summary>
        /// Hands the move straight to the game's TeleportHelper with the given foot position.
        /// </summary>
        internal static void Body(CharacterBody body, Vector3 footPosition)
        {
            TeleportHelper.TeleportBody(body, footPosition);
        }
    }
}

namespace LaneClash.UI
{
    internal static class AllyCardFilter
    {
        private static float _timer;
        internal static void Tick()
        {
            if (!LaneClash.Match.LaneClashMatch.IsLaneClashRun) return;
            // Unscaled time keeps the half-second countdown running even when game time is paused
            // or slowed.
            _timer -= Time.unscaledDeltaTime;
            // _timer starts at 0, so the first tick in a run hides the panels at once.
            if (_timer > 0f) return;
            _timer = 0.5f;
            // FindObjectsOfType returns only active objects, so panels hidden on an earlier pass
            // are skipped.
            foreach (AllyCardManager mgr in UnityEngine.Object.FindObjectsOfType<AllyCardManager>())
                if (mgr && mgr.gameObject.activeSelf) mgr.gameObject.SetActive(false);
        }
    }
}
