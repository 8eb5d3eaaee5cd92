/*
 * Fills the Blue and Red teams up to a configured size with server-side bots built from survivor
 * monster masters loaded through Addressables. SpawnAll loads the prefab list once. SpawnBot then
 * instantiates a master, switches off its built-in AI, and attaches a LaneBot record plus a
 * LaneMinion in Champion mode that does the walking and fighting. Tick later hands each tracked
 * bot a shop item on a timer. Reset destroys every bot and frees the names; Bots and UsedNames are
 * the state these calls share.
 */
using System;
using System.Collections.Generic;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Teams;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace LaneClash.Systems
{
    /// <summary>Bots de relleno.</summary>
    internal static class LaneBots
    {
        /// <summary>
        /// Set before the first load attempt, so Load runs its Addressables loop at most once even
        /// if every key fails.
        /// </summary>
        private static bool _loaded;
    
        /// <summary>
        /// Picks a random name not yet in UsedNames. Once all 16 are taken, it appends a number
        /// from 2 to 98 to any name, for example Nova37, without checking that against UsedNames.
        /// The chosen name is recorded before -bot is appended.
        /// </summary>
        private static string NextName()
        {
            var free = new List<string>();
            foreach (string n in Names) if (!UsedNames.Contains(n)) free.Add(n);
            string pick = free.Count > 0 ? free[UnityEngine.Random.Range(0, free.Count)] : Names[UnityEngine.Random.Range(0, Names.Length)] + UnityEngine.Random.Range(2, 99);
            UsedNames.Add(pick);
            return pick + "-bot";
        }
    
        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            foreach (BotDef def in Defs)
            {
                // A key that throws or yields no prefab is skipped, so Prefabs can hold fewer
                // entries than Defs. Each entry pairs the prefab with its champion attack range.
                try { GameObject p = Addressables.LoadAssetAsync<GameObject>(def.Key).WaitForCompletion(); if (p) Prefabs.Add(new KeyValuePair<GameObject, float>(p, def.Range)); }
                catch (Exception ex) { LaneClashPlugin.Log.LogWarning("[bots] no se pudo cargar " + def.Key + ": " + ex.Message); }
            }
            LaneClashPlugin.Log.LogInfo($"[bots] {Prefabs.Count} tipos de bot disponibles.");
        }
    
        internal static bool IsBot(CharacterMaster m) => m && m.GetComponent<LaneBot>();
        /// <summary>
        /// Bots carry their team on LaneBot; any other master, such as a player's, is looked up
        /// through TeamAssignment.
        /// </summary>
        internal static LaneTeam TeamOf(CharacterMaster m) { LaneBot b = m ? m.GetComponent<LaneBot>() : null; return b ? b.Team : TeamAssignment.GetTeam(m); }
    
        internal static void Reset()
        {
            // Already destroyed masters are skipped, and both lists are cleared either way, so the
            // next SpawnAll starts naming afresh.
            foreach (CharacterMaster m in Bots) if (m) NetworkServer.Destroy(m.gameObject);
            Bots.Clear(); UsedNames.Clear();
        }
    
        /// <summary>Rellena cada equipo con bots hasta el tamano minimo.</summary>
        internal static void SpawnAll()
        {
            if (!NetworkServer.active || !LaneClashConfig.FillWithBots.Value) return;
            Load();
            if (Prefabs.Count == 0) return;
            int target = Mathf.Max(0, LaneClashConfig.BotTeamSize.Value);
            foreach (LaneTeam team in new[] { LaneTeam.Blue, LaneTeam.Red })
            {
                int have = TeamAssignment.Count(team);
                // Bots take lanes round-robin by slot index: with one member already, a target of
                // 4 and 3 lanes, slots 1, 2 and 3 go to lanes 1, 2 and 0. Max(1, ...) keeps the
                // modulo defined when there are no lanes.
                for (int i = have; i < target; i++) SpawnBot(team, i % Mathf.Max(1, MapAnchors.LaneCount));
            }
        }
    
        private static void SpawnBot(LaneTeam team, int lane)
        {
            KeyValuePair<GameObject, float> entry = Prefabs[UnityEngine.Random.Range(0, Prefabs.Count)];
            Vector3 spawn = MapAnchors.SpawnPos(team) + new Vector3(UnityEngine.Random.Range(-3f, 3f), 1f, UnityEngine.Random.Range(-3f, 3f));
            GameObject masterObject = UnityEngine.Object.Instantiate(entry.Key, spawn, Quaternion.identity);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.teamIndex = TeamAssignment.ToTeamIndex(team);
            // The master has to outlive its body so RespawnSystem can queue it and call Respawn on
            // the same object.
            master.destroyOnBodyDeath = false;
            foreach (BaseAI ai in masterObject.GetComponents<BaseAI>()) ai.enabled = false;
    
            LaneBot info = masterObject.AddComponent<LaneBot>();
            info.Team = team; info.Lane = lane;
            // For example, a prefab named CommandoMonsterMaster is recorded as Commando.
            info.Survivor = entry.Key.name.Replace("MonsterMaster", "");
            info.DisplayName = NextName();
            info.NextItemAt = Time.time + LaneClashConfig.BotItemEverySeconds.Value;
    
            var minion = masterObject.AddComponent<LaneMinion>();
            // Champion type makes LaneMinion teleport rather than kill the bot when it falls out
            // of the map, skip the lifetime limit, and use the range from Defs.
            minion.Init(MapAnchors.LanePath(team, lane), MinionType.Champion, team, lane);
            minion.SetChampionRange(entry.Value);
    
            NetworkServer.Spawn(masterObject);
            master.SpawnBody(spawn, Quaternion.identity);
            Bots.Add(master);
            LaneClashPlugin.Log.LogInfo($"[bots] {info.DisplayName} ({info.Survivor}) al equipo {team}, carril {lane}.");
        }
    
        /// <summary>Da a cada bot un item de la tienda cada cierto tiempo.</summary>
        internal static void Tick()
        {
            if (!NetworkServer.active) return;
            float interval = LaneClashConfig.BotItemEverySeconds.Value;
            if (interval <= 0f) return;
            foreach (CharacterMaster m in Bots)
            {
                if (!m || !m.inventory) continue;
                LaneBot info = m.GetComponent<LaneBot>();
                if (!info || Time.time < info.NextItemAt) continue;
                info.NextItemAt = Time.time + interval;
                info.ItemsGiven++;
                // Every fourth item comes from shop page 1 instead of page 0: counts 1, 2 and 3
                // use page 0, and count 4 uses page 1.
                int tier = info.ItemsGiven % 4 == 0 ? 1 : 0;
                var pool = Shop.Page(tier);
                // The timer has already advanced, so an empty page skips this grant until the next
                // interval.
                if (pool.Count == 0) continue;
                Shop.Entry pick = pool[UnityEngine.Random.Range(0, pool.Count)];
                m.inventory.GiveItemPermanent(pick.Def, 1);
            }
        }

        private struct BotDef { public string Key; public float Range; }
        private static readonly BotDef[] Defs = new[]
        {
            new BotDef { Key = "RoR2/Base/Commando/CommandoMonsterMaster.prefab", Range = 24f },
            new BotDef { Key = "RoR2/Base/Huntress/HuntressMonsterMaster.prefab", Range = 28f },
            new BotDef { Key = "RoR2/Base/Bandit2/Bandit2MonsterMaster.prefab", Range = 22f },
            new BotDef { Key = "RoR2/Base/Mage/MageMonsterMaster.prefab", Range = 22f },
            new BotDef { Key = "RoR2/Base/Merc/MercMonsterMaster.prefab", Range = 4f },
            new BotDef { Key = "RoR2/Base/Loader/LoaderMonsterMaster.prefab", Range = 4f },
            new BotDef { Key = "RoR2/Base/Croco/CrocoMonsterMaster.prefab", Range = 5f },
            new BotDef { Key = "RoR2/Base/Captain/CaptainMonsterMaster.prefab", Range = 20f }
        };
        private static readonly string[] Names = { "Nova", "Kai", "Rex", "Luna", "Zed", "Iris", "Milo", "Vex", "Tara", "Ash", "Juno", "Orion", "Sol", "Nyx", "Bruno", "Lia" };
        private static readonly List<string> UsedNames = new List<string>();
    
        private static readonly List<KeyValuePair<GameObject, float>> Prefabs = new List<KeyValuePair<GameObject, float>>();
        internal static readonly List<CharacterMaster> Bots = new List<CharacterMaster>();
    }
}
