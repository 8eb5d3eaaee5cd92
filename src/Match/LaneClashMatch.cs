/*
 * Runs the lane match on the server and tracks its phase. State is reset on run start, on run
 * destroy and at each stage begin. A fixed-step loop places players, ticks minions, bots and
 * respawns, pays passive gold and rebroadcasts the score. Hooks suppress vanilla game over, scene
 * population and director spawns in this mode, and they send respawns to the team's base. Deaths
 * drive the phases: a turret pays the taking team, a nexus spawns a boss for the losing team, and
 * that boss's death ends the match.
 */
using System;
using System.Collections.Generic;
using LaneClash.Config;
using LaneClash.Net;
using LaneClash.Objectives;
using LaneClash.Systems;
using LaneClash.Teams;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LaneClash.Match
{
    internal static class LaneClashMatch
    {
        /// <summary>
        /// Moves from Inactive to Lane on stage begin and to Final when a nexus falls. It becomes
        /// Ended when a boss dies, and run start or destroy puts it back to Inactive.
        /// </summary>
        internal static MatchPhase Phase = MatchPhase.Inactive;
        /// <summary>
        /// Per-team turret counters; OnNexusDestroyed passes both values for the destroying team to
        /// BossPool.ChooseTier.
        /// </summary>
        private static readonly Dictionary<LaneTeam, int> TurretsLost = new Dictionary<LaneTeam, int>();
        private static readonly Dictionary<LaneTeam, int> TurretsDestroyedBy = new Dictionary<LaneTeam, int>();
        /// <summary>
        /// Teams whose nexus has fallen, exposed to other systems through IsNexusDown.
        /// </summary>
        private static readonly HashSet<LaneTeam> NexusDown = new HashSet<LaneTeam>();
        /// <summary>
        /// Masters already handled by InitialPlacement, so each player is considered at most once
        /// per stage.
        /// </summary>
        private static readonly HashSet<CharacterMaster> Placed = new HashSet<CharacterMaster>();

        private const float ScoreInterval = 0.5f;
        private const float VictoryBannerSeconds = 5f;

        internal static bool IsLaneClashRun => Run.instance && Run.instance.name.Contains(GameModeRegistration.ModeName);
        internal static bool Active => Phase == MatchPhase.Lane || Phase == MatchPhase.Final;
        internal static bool CanChangeTeams => Phase == MatchPhase.Inactive;
        /// <summary>
        /// Seconds since the current stage began, measured on the run stopwatch and zeroed by the
        /// snapshot taken in OnServerStageBegin.
        /// </summary>
        internal static float ElapsedSeconds => Run.instance ? Run.instance.GetRunStopwatch() - _startStopwatch : 0f;
        internal static bool IsNexusDown(LaneTeam t) => NexusDown.Contains(t);
        private static float _startStopwatch;
        private static int _introStep;
        private static float _scoreTimer;
        /// <summary>
        /// Starts at 10, so the first passive payout comes ten seconds into the match; ResetStats
        /// restores the same value.
        /// </summary>
        private static float _goldTimer = 10f;
        /// <summary>
        /// Holds a value only while the original RespawnCharacter runs; GetPlayerSpawnTransform
        /// reads it to redirect the spawn point.
        /// </summary>
        private static Vector3? _spawnOverride;
        /// <summary>
        /// One reusable object whose transform is returned as the spawn transform, created on first
        /// use.
        /// </summary>
        private static GameObject _spawnAnchor;
        private static Quaternion _spawnFacing = Quaternion.identity;
        /// <summary>
        /// Time.time at which the real game over fires after a victory; -1 means none is pending.
        /// </summary>
        private static float _gameOverAt = -1f;

        internal static void Init()
        {
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Stage.onServerStageBegin += OnServerStageBegin;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            RoR2Application.onFixedUpdate += FixedTick;

            // Hasta la victoria el run sigue vivo.
            On.RoR2.Run.BeginGameOver += (orig, self, ending) =>
            {
                // While a lane run has not reached Ended, vanilla game over requests are dropped.
                // FixedTick calls BeginGameOver itself after Ended, and that call passes through.
                if (IsLaneClashRun && Phase != MatchPhase.Ended) return;
                orig(self, ending);
            };

            // Desactivamos el populado entero: ni cofres ni monstruos aleatorios.
            On.RoR2.SceneDirector.PopulateScene += (orig, self) =>
            {
                if (IsLaneClashRun)
                {
                    LaneClashPlugin.Log.LogInfo("[mapa] SceneDirector.PopulateScene omitido (sin cofres ni monstruos).");
                    return;
                }
                orig(self);
            };

            // Barrera dura: ningún spawn del director durante el modo.
            On.RoR2.DirectorCore.TrySpawnObject += (orig, self, request) =>
                IsLaneClashRun ? null : orig(self, request);

            // Respawnea en la base de su equipo y encarada a la base rival.
            On.RoR2.Stage.RespawnCharacter += (orig, self, master) =>
            {
                // Only on the server, in a lane run, for masters that belong to a lane team; every
                // other respawn uses the game's own spawn point.
                if (NetworkServer.active && IsLaneClashRun && master)
                {
                    var team = LaneBots.TeamOf(master);
                    if (team != LaneTeam.None)
                    {
                        MapAnchors.EnsureScanned();
                        _spawnOverride = MapAnchors.SpawnPos(team);
                        // Facing is the horizontal direction to the enemy base, with y zeroed so
                        // the character stays level. A vector with squared length at most 0.01,
                        // meaning a distance of 0.1 units or less, falls back to identity.
                        Vector3 toMid = MapAnchors.BasePos(TeamAssignment.Other(team)) - _spawnOverride.Value;
                        toMid.y = 0f;
                        _spawnFacing = toMid.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toMid) : Quaternion.identity;
                    }
                }
                // The finally clears the override, so spawn lookups made outside this respawn get
                // the normal transform again.
                try { orig(self, master); }
                finally { _spawnOverride = null; }
            };

            On.RoR2.Stage.GetPlayerSpawnTransform += (orig, self) =>
            {
                // With no override pending, the game's own spawn point is used.
                if (!_spawnOverride.HasValue) return orig(self);
                if (!_spawnAnchor) _spawnAnchor = new GameObject("LC_SpawnAnchor");
                // The anchor is lifted half a unit above the stored spawn position.
                _spawnAnchor.transform.SetPositionAndRotation(_spawnOverride.Value + Vector3.up * 0.5f, _spawnFacing);
                return _spawnAnchor.transform;
            };
        }

        private static void OnRunStart(Run run)
        {
            Phase = MatchPhase.Inactive;
            ResetStats();
        }

        private static void OnRunDestroy(Run run)
        {
            Phase = MatchPhase.Inactive;
            ResetStats();
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // Setup runs only on the server for this mode. The stopwatch snapshot taken here is
            // the zero point for ElapsedSeconds, which the intro, initial placement and boss tier
            // choice all measure from.
            if (!NetworkServer.active || !IsLaneClashRun) return;
            ResetStats();
            Phase = MatchPhase.Lane;
            _startStopwatch = Run.instance.GetRunStopwatch();
            DisableVanillaContent();
            MapAnchors.Rescan();
            StructureFactory.SpawnAll();
            Decor.SpawnAll();
            MinionWaveSpawner.Reset();
            LaneBots.Reset();
            LaneBots.SpawnAll();
            RespawnSystem.Reset();
        }

        /// <summary>Recarga el mapa sin reiniciar la partida.</summary>
        internal static void ReloadLayout()
        {
            // Destroys every registered structure and every master carrying LaneMinion, including
            // bots, which carry the same component. It then rebuilds from a fresh anchor scan and
            // leaves Phase, stats and timers as they are.
            foreach (var s in StructureRegistry.All)
                if (s) NetworkServer.Destroy(s.gameObject);
            StructureRegistry.Clear();
            // A copy of the instance list is iterated so the loop does not walk the live list
            // while destroying entries from it.
            foreach (CharacterMaster master in new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList))
            {
                if (!master || !master.GetComponent<LaneMinion>()) continue;
                CharacterBody body = master.GetBody();
                if (body) NetworkServer.Destroy(body.gameObject);
                NetworkServer.Destroy(master.gameObject);
            }
            MapAnchors.Rescan();
            StructureFactory.SpawnAll();
            Decor.SpawnAll();
            MinionWaveSpawner.Reset();
            // Players are not rebuilt, only moved back to their team's spawn; players without a
            // team stay where they are.
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                if (!pc || !pc.master) continue;
                CharacterBody body = pc.master.GetBody();
                LaneTeam t = TeamAssignment.GetTeam(pc.master);
                if (body && t != LaneTeam.None) TeleportUtil.Body(body, MapAnchors.SpawnPos(t));
            }
            Say($"Mapa recargado: {StructureRegistry.TurretsTotal(LaneTeam.Blue)} torretas azules, " +
                $"{StructureRegistry.TurretsTotal(LaneTeam.Red)} rojas, {MapAnchors.LaneCount} carril(es).");
        }

        private static void FixedTick()
        {
            // All match logic runs on the server; clients only receive its chat and network
            // messages.
            if (!NetworkServer.active) return;

            // After Ended, only the delayed game over remains. It fires once when Time.time
            // reaches _gameOverAt, and resetting the field to -1 keeps it from repeating.
            if (Phase == MatchPhase.Ended)
            {
                if (_gameOverAt > 0f && Time.time >= _gameOverAt && Run.instance)
                {
                    _gameOverAt = -1f;
                    Run.instance.BeginGameOver(RoR2.RoR2Content.GameEndings.MainEnding);
                }
                return;
            }

            if (!Active) return;

            float dt = Time.fixedDeltaTime;
            InitialPlacement();
            MinionWaveSpawner.Tick(dt);
            LaneBots.Tick();
            RespawnSystem.Tick();
            Intro();

            // The countdown is set back to 10 rather than having 10 added, so any overshoot past
            // zero is dropped.
            _goldTimer -= dt;
            if (_goldTimer <= 0f)
            {
                _goldTimer = 10f;
                PassiveGold();
            }

            // Because _scoreTimer starts at 0 after ResetStats, the score, fall check and
            // stray-monster purge first run on the first active tick. After that they run every
            // 0.5 seconds.
            _scoreTimer -= dt;
            if (_scoreTimer <= 0f)
            {
                _scoreTimer = ScoreInterval;
                MatchStats.BroadcastScore();
                FallSafety();
                PurgeStrayMonsters();
            }
        }

        /// <summary>Quien cae por debajo del límite del mapa vuelve a su base.</summary>
        private static void FallSafety()
        {
            // Negative infinity means no kill height is known, so the check is skipped.
            float kill = MapAnchors.KillY;
            if (float.IsNegativeInfinity(kill)) return;
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                if (!pc || !pc.master)
                {
                    continue;
                }
                var body = pc.master.GetBody();
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }
                // Only living bodies whose feet are below the kill height are sent back, and only
                // if the player has a lane team.
                if (body.footPosition.y >= kill)
                {
                    continue;
                }
                LaneTeam t = TeamAssignment.GetTeam(pc.master);
                if (t == LaneTeam.None)
                {
                    continue;
                }
                LaneClashPlugin.Log.LogInfo($"[mapa] {MatchStats.NameOf(pc.master)} cayo al vacio en {body.footPosition}; vuelve a su base.");
                TeleportUtil.Body(body, MapAnchors.SpawnPos(t));
            }
        }

        /// <summary>Durante los primeros segundos lleva a cada jugador a la base de su equipo.</summary>
        private static void InitialPlacement()
        {
            // Placement is attempted only during the first 15 seconds of the stage; a body that
            // appears later keeps the game's spawn.
            if (ElapsedSeconds > 15f) return;
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                if (!pc || !pc.master || Placed.Contains(pc.master)) continue;
                CharacterBody body = pc.master.GetBody();
                if (!body) continue;
                LaneTeam team = TeamAssignment.GetTeam(pc.master);
                if (team == LaneTeam.None) continue;
                // The master is recorded before the distance check, so a player already within 20
                // units of the spawn is marked and never moved.
                Placed.Add(pc.master);
                Vector3 spawn = MapAnchors.SpawnPos(team);
                if (Vector3.Distance(body.transform.position, spawn) > 20f)
                    TeleportUtil.Body(body, spawn);
            }
        }

        private static void Intro()
        {
            // _introStep makes each message fire once: the welcome at 2 seconds, then the minion
            // countdown and shop hint at 7 seconds.
            if (_introStep == 0 && ElapsedSeconds >= 2f)
            {
                _introStep = 1;
                LaneNet.Announce(AnnounceKind.Welcome, LaneTeam.None);
            }
            else if (_introStep == 1 && ElapsedSeconds >= 7f)
            {
                _introStep = 2;
                // Rounded up: a wave 22.3 seconds away is announced as 23. A wave that is already
                // due gives 0 or less and skips the countdown.
                int secs = Mathf.CeilToInt(MinionWaveSpawner.NextWaveIn);
                if (secs > 0) LaneNet.Announce(AnnounceKind.MinionsSoon, LaneTeam.None, count: secs);
                Say("Pulsa B para abrir la tienda (en tu base o estando muerto). " +
                    "Teclas 1-9 y 0 compran.");
                // La foto del mapa se hace tras la colocación inicial de los jugadores.
                if (!Application.isBatchMode)
                    MapPhoto.CaptureIfMissing();
            }
        }

        private static void DisableVanillaContent()
        {
            // Directors are only disabled, while teleporters are destroyed over the network and
            // purchasable or barrel objects go through DestroyAny.
            foreach (var cd in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) cd.enabled = false;
            foreach (var sd in UnityEngine.Object.FindObjectsOfType<SceneDirector>()) sd.enabled = false;
            foreach (var tp in UnityEngine.Object.FindObjectsOfType<TeleporterInteraction>())
                NetworkServer.Destroy(tp.gameObject);
            int removedInteractables = 0;
            foreach (var pi in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
            {
                DestroyAny(pi.gameObject);
                removedInteractables++;
            }
            foreach (var bi in UnityEngine.Object.FindObjectsOfType<BarrelInteraction>())
            {
                DestroyAny(bi.gameObject);
                removedInteractables++;
            }
            if (removedInteractables > 0)
                LaneClashPlugin.Log.LogInfo($"[mapa] {removedInteractables} interactuables de la escena eliminados.");
            // Monsters already alive when the stage begins are killed here too.
            PurgeStrayMonsters();
        }

        private static void DestroyAny(GameObject go)
        {
            if (!go) return;
            // Networked objects go through NetworkServer so clients drop them as well; objects
            // without a NetworkIdentity are destroyed locally.
            if (go.GetComponent<NetworkIdentity>()) NetworkServer.Destroy(go);
            else UnityEngine.Object.Destroy(go);
        }

        /// <summary>Ningún monstruo ajeno a los equipos puede vivir en el mapa: lo matamos.</summary>
        private static void PurgeStrayMonsters()
        {
            foreach (TeamIndex ti in new[] { TeamIndex.Monster, TeamIndex.Void })
            {
                // A team index configured for either lane side is skipped, so lane units placed on
                // Monster or Void are never purged.
                if (ti == LaneClashConfig.BlueTeamIndex.Value || ti == LaneClashConfig.RedTeamIndex.Value) continue;
                // The member list is copied so killing members does not disturb the loop.
                foreach (TeamComponent tc in new List<TeamComponent>(TeamComponent.GetTeamMembers(ti)))
                {
                    HealthComponent hc = tc ? tc.GetComponent<HealthComponent>() : null;
                    if (hc && hc.alive) hc.Suicide();
                }
            }
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            // Deaths count only in Lane or Final; anything dying after Ended or outside a started
            // match is ignored.
            if (!NetworkServer.active || !Active || report == null) return;
            CharacterBody victim = report.victimBody;
            if (!victim) return;

            // Minion deaths return early so they never count as player deaths or structure kills.
            // Bots march with the same LaneMinion but are champions, so their deaths go on.
            if (victim.master && victim.master.GetComponent<LaneMinion>() && !LaneBots.IsBot(victim.master))
            {
                string atk = report.attackerBody ? report.attackerBody.name : "nadie (caida o entorno)";
                LaneClashPlugin.Log.LogInfo($"[minion muerto] {victim.name} equipo={victim.teamComponent.teamIndex} pos={victim.transform.position} " +
                    $"t={ElapsedSeconds:0.0}s atacante={atk} dano={report.damageDealt:0}");
                MatchStats.OnMinionKilled(report);
                return;
            }

            // Structures are checked before bosses and players. A turret pays out, and any other
            // structure kind is treated as a nexus.
            var structure = victim.GetComponent<LaneClashStructure>();
            if (structure)
            {
                if (structure.Kind == StructureKind.Turret) OnTurretDestroyed(structure.Team, report);
                else OnNexusDestroyed(structure.Team, report);
                return;
            }

            var boss = victim.GetComponent<LaneClashBoss>();
            if (boss)
            {
                OnBossDestroyed(boss.Owner, report);
                return;
            }

            // Any other death counts only when MatchStats recognises the victim as a champion.
            if (MatchStats.IsChampion(report.victimMaster)) MatchStats.OnPlayerDeath(report);
        }

        // Torre propia → +oro al oponente; torre enemiga → +oro a los propios.
        private static void OnTurretDestroyed(LaneTeam owner, DamageReport report)
        {
            // Example: when a Blue turret falls, TurretsLost[Blue] and TurretsDestroyedBy[Red]
            // each rise by 1, and every Red player receives the scaled TurretGold.
            LaneTeam takers = TeamAssignment.Other(owner);
            Inc(TurretsLost, owner);
            Inc(TurretsDestroyedBy, takers);
            CharacterMaster killer = MatchStats.PlayerOwner(report.attackerMaster);
            // killer may be null, and the announcement then carries an empty name.
            LaneNet.Announce(AnnounceKind.TurretDestroyed, takers, killer ? MatchStats.NameOf(killer) : "", "",
                MatchStats.IdOf(killer));

            uint gold = MatchStats.Scaled(LaneClashConfig.TurretGold.Value);
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                if (!pc || !pc.master) continue;
                if (TeamAssignment.GetTeam(pc.master) == takers) pc.master.GiveMoney(gold);
            }
        }

        // La caída del nexo invoca al jefe final del equipo que lo pierde.
        private static void OnNexusDestroyed(LaneTeam losing, DamageReport report)
        {
            // If this team's nexus was already recorded, the method returns, so a repeated death
            // report cannot spawn a second boss.
            if (!NexusDown.Add(losing)) return;
            LaneTeam destroyers = TeamAssignment.Other(losing);
            // The tier depends on elapsed time plus the destroying team's own counters: turrets it
            // lost and turrets it destroyed, each 0 if never counted.
            int tier = BossPool.ChooseTier(ElapsedSeconds, TurretsLost.TryGetValue(destroyers, out int lost) ? lost : 0,
                TurretsDestroyedBy.TryGetValue(destroyers, out int destroyed) ? destroyed : 0);
            Phase = MatchPhase.Final;
            // The spawner may return null, and the announcement then carries an empty boss name.
            CharacterBody boss = LaneClashBossSpawner.Spawn(losing, tier);
            CharacterMaster killer = MatchStats.PlayerOwner(report.attackerMaster);
            LaneNet.Announce(AnnounceKind.NexusDestroyed, destroyers, killer ? MatchStats.NameOf(killer) : "",
                boss ? boss.GetDisplayName() : "", MatchStats.IdOf(killer), 0, tier);
        }

        private static void OnBossDestroyed(LaneTeam bossOwner, DamageReport report)
        {
            LaneTeam winners = TeamAssignment.Other(bossOwner);
            CharacterMaster killer = MatchStats.PlayerOwner(report.attackerMaster);
            // Ended takes effect at once, so later deaths are no longer processed and the
            // BeginGameOver hook lets the game over through.
            Phase = MatchPhase.Ended;
            MatchStats.BroadcastScore();
            LaneNet.Announce(AnnounceKind.BossSlain, winners, killer ? MatchStats.NameOf(killer) : "", "",
                MatchStats.IdOf(killer));
            // Los jugadores vivos del equipo derrotado mueren a la vez.
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                if (!pc || !pc.master) continue;
                if (TeamAssignment.GetTeam(pc.master) == bossOwner)
                {
                    CharacterBody body = pc.master.GetBody();
                    if (body && body.healthComponent && body.healthComponent.alive)
                        body.healthComponent.Suicide();
                }
            }
            // FixedTick fires the real game over five seconds later; a boss killed at Time.time
            // 300 ends the run at 305.
            _gameOverAt = Time.time + VictoryBannerSeconds;
        }

        internal static void Say(string text)
        {
            if (!NetworkServer.active) return;
            // The chat message is broadcast to every client; on a client this method does nothing.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "{0}", paramTokens = new[] { text } });
        }

        private static void PassiveGold()
        {
            // A value of 0 or less turns passive gold off. Otherwise every player with a master
            // gets the scaled amount, whether or not they have a lane team.
            int amount = LaneClashConfig.PassiveGoldPer10s.Value;
            if (amount <= 0) return;
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
                if (pc && pc.master) pc.master.GiveMoney(MatchStats.Scaled(amount));
        }

        /// <summary>
        /// Runs on run start, run destroy and each stage begin. The timer values match the fields'
        /// starting values, so a new match ticks exactly like the first one.
        /// </summary>
        private static void ResetStats()
        {
            TurretsLost.Clear();
            TurretsDestroyedBy.Clear();
            NexusDown.Clear();
            Placed.Clear();
            StructureRegistry.Clear();
            LaneClashBossSpawner.Reset();
            MatchStats.Reset();
            _introStep = 0;
            _scoreTimer = 0f;
            _goldTimer = 10f;
            _gameOverAt = -1f;
        }

        private static void Inc(Dictionary<LaneTeam, int> d, LaneTeam t)
        {
            // A missing key counts as 0, so the first increment stores 1.
            d[t] = (d.TryGetValue(t, out int v) ? v : 0) + 1;
        }
    }
}
