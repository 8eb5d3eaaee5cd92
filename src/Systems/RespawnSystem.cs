/*
 * Schedules respawns for dead players and bots with a wait that grows with match time. A global
 * death handler queues each eligible master once. Tick respawns masters whose time has come at
 * their team's spawn point, and RemainingFor exposes the countdown.
 */
using System.Collections.Generic;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Teams;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LaneClash.Systems
{
    /// <summary>Respawn que depende del minuto.</summary>
    internal static class RespawnSystem
    {
        private class Pending { public CharacterMaster Master; public float RespawnAt; }
        private static readonly List<Pending> Queue = new List<Pending>();
    
        internal static void Init()
        {
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }
    
        internal static void Reset() => Queue.Clear();
    
        internal static float ComputeRespawnSeconds()
        {
            float minutes = LaneClashMatch.ElapsedSeconds / 60f;
            // Base plus a per-minute increase, then capped: a base of 5 with 2 per minute at 10
            // minutes gives 25, reduced to the maximum if that is lower.
            float s = LaneClashConfig.RespawnBaseSeconds.Value + LaneClashConfig.RespawnPerMinuteSeconds.Value * minutes;
            return Mathf.Min(s, LaneClashConfig.RespawnMaxSeconds.Value);
        }
    
        internal static float RemainingFor(CharacterMaster m)
        {
            // Masters not waiting on a respawn report 0.
            foreach (Pending p in Queue) if (p.Master == m) return Mathf.Max(0f, p.RespawnAt - Time.time);
            return 0f;
        }
    
        private static void OnDeath(DamageReport report)
        {
            if (!NetworkServer.active || !LaneClashMatch.Active) return;
            CharacterMaster victim = report.victimMaster;
            // Only player-controlled masters and LaneBots qualify; monsters and minions are
            // ignored.
            if (!victim || (!victim.playerCharacterMasterController && !LaneBots.IsBot(victim))) return;
            // A master already queued keeps its first respawn time.
            foreach (Pending p in Queue) if (p.Master == victim) return;
            float wait = ComputeRespawnSeconds();
            Queue.Add(new Pending { Master = victim, RespawnAt = Time.time + wait });
            LaneClashPlugin.Log.LogInfo($"[respawn] {MatchStats.NameOf(victim)} reaparece en {wait:0}s");
        }
    
        internal static void Tick()
        {
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                Pending p = Queue[i];
                // Destroyed masters are dropped from the queue.
                if (!p.Master) { Queue.RemoveAt(i); continue; }
                if (Time.time < p.RespawnAt) continue;
                Queue.RemoveAt(i);
                LaneTeam team = LaneBots.TeamOf(p.Master);
                Vector3 spawn = MapAnchors.SpawnPos(team);
                // The flag is cleared before Respawn so the master can return in the middle of a
                // stage.
                p.Master.preventRespawnUntilNextStageServer = false;
                p.Master.Respawn(spawn, Quaternion.identity, false);
            }
        }
    }
}
