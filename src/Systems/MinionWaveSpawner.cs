/*
 * Prepares minion masters at load time and releases staggered minion waves during a match. Init
 * clones one base master per minion type, strips its AI skill drivers and disables its BaseAI so
 * that LaneMinion alone steers it, then registers the clone as content. Each Tick advances a match
 * clock and a wave countdown. When the countdown runs out, EnqueueWave adds timed entries for
 * every lane of each team. Due entries are spawned by SpawnOne unless that team's nexus is down or
 * its cap is reached. Reset starts the countdown at the first-wave delay.
 */
using System;
using System.Collections.Generic;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Net;
using LaneClash.Teams;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace LaneClash.Systems
{
    /// <summary>Minions de carril: una copia propia del master por tipo, clonada de un master base.</summary>
    internal static class MinionWaveSpawner
    {
        /// <summary>
        /// A type whose asset fails to load gets no entry in MinionPrefabs, and SpawnOne then
        /// declines to spawn it.
        /// </summary>
        private static readonly KeyValuePair<MinionType, string>[] SourceMasters =
        {
            new KeyValuePair<MinionType, string>(MinionType.Melee,  "RoR2/Base/Beetle/BeetleMaster.prefab"),
            new KeyValuePair<MinionType, string>(MinionType.Ranged, "RoR2/Base/Lemurian/LemurianMaster.prefab"),
            new KeyValuePair<MinionType, string>(MinionType.Cannon, "RoR2/Base/Golem/GolemMaster.prefab")
        };
        private static readonly Dictionary<MinionType, GameObject> MinionPrefabs = new Dictionary<MinionType, GameObject>();
    
        private struct Queued { public float Time; public LaneTeam Team; public int Lane; public MinionType Type; }
        private static readonly List<Queued> Queue = new List<Queued>();
        private static float _timer, _clock;
        private static int _wave;
        private static bool _firstWaveDone;
    
        /// <summary>
        /// Reports 0 outside an active match and never goes negative.
        /// </summary>
        internal static float NextWaveIn => LaneClashMatch.Active ? Mathf.Max(0f, _timer) : 0f;
        internal static int WaveNumber => _wave;
    
        internal static void Init()
        {
            foreach (KeyValuePair<MinionType, string> src in SourceMasters)
            {
                try
                {
                    GameObject original = Addressables.LoadAssetAsync<GameObject>(src.Value).WaitForCompletion();
                    if (!original) { LaneClashPlugin.Log.LogError("No se encontro el master '" + src.Value + "' para los minions."); continue; }
                    GameObject copy = PrefabAPI.InstantiateClone(original, "LC_" + original.name.Replace("Master", "") + "MinionMaster");
                    foreach (AISkillDriver d in copy.GetComponents<AISkillDriver>()) UnityEngine.Object.DestroyImmediate(d);
                    foreach (BaseAI ai in copy.GetComponents<BaseAI>()) ai.enabled = false;
                    ContentAddition.AddMaster(copy);
                    MinionPrefabs[src.Key] = copy;
                    LaneClashPlugin.Log.LogInfo($"[minion] {copy.name} listo ({src.Key}).");
                }
                catch (Exception ex) { LaneClashPlugin.Log.LogWarning($"[minion] no se pudo preparar '{src.Value}' ({src.Key}): {ex.Message}"); }
            }
        }
    
        internal static void Reset()
        {
            _timer = LaneClashConfig.FirstWaveDelay.Value; _clock = 0f; _wave = 0; _firstWaveDone = false;
            // Clearing Alive also resets the per-team counts that the minion cap reads.
            Queue.Clear(); LaneMinion.Alive.Clear();
        }
    
        internal static void Tick(float dt)
        {
            _clock += dt; _timer -= dt;
            // The countdown restarts at the full wave interval instead of carrying over the
            // overshoot.
            if (_timer <= 0f) { _timer = LaneClashConfig.WaveIntervalSeconds.Value; EnqueueWave(); }
            int spawned = 0;
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                // Walking backwards allows removal in place; entries not yet due stay queued.
                if (Queue[i].Time > _clock) continue;
                Queued q = Queue[i]; Queue.RemoveAt(i);
                // A due entry blocked by a downed nexus or by the per-team cap is dropped, not
                // retried.
                if (LaneClashMatch.IsNexusDown(q.Team) || LaneMinion.CountAlive(q.Team) >= LaneClashConfig.MaxMinionsPerTeam.Value) continue;
                if (SpawnOne(q.Team, q.Lane, q.Type)) spawned++;
            }
            // The minions-spawned announcement goes out once, after the first tick that actually
            // spawns something.
            if (!_firstWaveDone && spawned > 0) { _firstWaveDone = true; LaneNet.Announce(AnnounceKind.MinionsSpawned, LaneTeam.None, "", "", 0u, 0u, 0); }
        }
    
        private static void EnqueueWave()
        {
            _wave++;
            int melee = Mathf.Max(0, LaneClashConfig.MeleePerWave.Value), ranged = Mathf.Max(0, LaneClashConfig.RangedPerWave.Value);
            int every = LaneClashConfig.CannonEveryNWaves.Value;
            // Cannons join every Nth wave only if the cannon master loaded; a setting of 0 or less
            // disables them.
            bool cannon = every > 0 && _wave % every == 0 && MinionPrefabs.ContainsKey(MinionType.Cannon);
            // Entries within a lane are spaced at least 0.1 seconds apart.
            float gap = Mathf.Max(0.1f, LaneClashConfig.MinionSpawnGapSeconds.Value);
            int total = 0;
            foreach (LaneTeam team in new[] { LaneTeam.Blue, LaneTeam.Red })
            {
                if (LaneClashMatch.IsNexusDown(team)) continue;
                for (int lane = 0; lane < MapAnchors.LaneCount; lane++)
                {
                    if (MapAnchors.LanePath(team, lane).Count < 2) continue;
                    List<MinionType> kinds = new List<MinionType>();
                    for (int i = 0; i < melee; i++) kinds.Add(MinionType.Melee);
                    if (cannon) kinds.Add(MinionType.Cannon);
                    // Each lane gets melee first, then the cannon, then ranged. With 3 melee, 3
                    // ranged, a cannon wave and a gap of 1, the melee are due at clock+0 to +2,
                    // the cannon at +3, and the ranged at +4 to +6.
                    for (int i = 0; i < ranged; i++) kinds.Add(MinionType.Ranged);
                    for (int i = 0; i < kinds.Count; i++)
                        Queue.Add(new Queued { Time = _clock + i * gap, Team = team, Lane = lane, Type = kinds[i] });
                    total += kinds.Count;
                }
            }
            LaneClashPlugin.Log.LogInfo($"[minion] oleada {_wave}: {total} en cola{(cannon ? " (con cañon)" : "")}; vivos azul {LaneMinion.CountAlive(LaneTeam.Blue)}, rojo {LaneMinion.CountAlive(LaneTeam.Red)}.");
        }
    
        private static bool SpawnOne(LaneTeam team, int lane, MinionType type)
        {
            if (!MinionPrefabs.TryGetValue(type, out GameObject prefab) || !prefab) return false;
            List<Vector3> path = MapAnchors.LanePath(team, lane);
            if (path.Count < 2) return false;
            // Spawns within 1.5 units of the lane start, slightly raised.
            Vector3 spawnPos = path[0] + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0.6f, UnityEngine.Random.Range(-1.5f, 1.5f));
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            master.teamIndex = TeamAssignment.ToTeamIndex(team);
            go.AddComponent<LaneMinion>().Init(path, type, team, lane);
            NetworkServer.Spawn(go);
            float minutes = LaneClashMatch.ElapsedSeconds / 60f;
            // Stat stacks grow with match time: at 7.5 minutes and 2 HP stacks per minute, the
            // minion gets 15 BoostHp. RoundToInt rounds halves to even, so 2.5 gives 2.
            int hp = Mathf.RoundToInt(minutes * LaneClashConfig.MinionHpStacksPerMinute.Value);
            int dmg = Mathf.RoundToInt(minutes * LaneClashConfig.MinionDamageStacksPerMinute.Value);
            if (master.inventory)
            {
                if (hp > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, hp);
                if (dmg > 0) master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, dmg);
            }
            // Items are granted before the body is created.
            master.SpawnBody(spawnPos, Quaternion.identity);
            return true;
        }
    }
}
