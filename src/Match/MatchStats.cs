using System.Collections.Generic;
using LaneClash.Config;
using LaneClash.Net;
using LaneClash.Objectives;
using LaneClash.Systems;
using LaneClash.Teams;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace LaneClash.Match
{
    /// <summary>Estadísticas por campeón (K/D/A, oro, minions), rachas y anuncios de bajas. Solo puntúan
    /// los campeones (jugadores y bots); los minions de la oleada no cuentan, y una muerte sin campeón
    /// enemigo que la reclame se anuncia como ejecución.</summary>
    internal static class MatchStats
    {
        private static readonly Dictionary<CharacterMaster, PlayerStats> Stats = new Dictionary<CharacterMaster, PlayerStats>();

        // víctima master → (atacante master → reloj del último golpe que le dio)
        private static readonly Dictionary<CharacterMaster, Dictionary<CharacterMaster, float>> Damagers =
            new Dictionary<CharacterMaster, Dictionary<CharacterMaster, float>>();

        internal static int BlueKills, RedKills;
        private static bool _firstBloodDone;

        internal static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnDamage;
        }

        internal static void Reset()
        {
            Stats.Clear();
            Damagers.Clear();
            ChampionAggression.Clear();
            BlueKills = RedKills = 0;
            _firstBloodDone = false;
        }

        internal static PlayerStats Get(CharacterMaster m)
        {
            // Creates the counters the first time a master is seen, so callers never get null.
            if (!Stats.TryGetValue(m, out PlayerStats s)) Stats[m] = s = new PlayerStats();
            return s;
        }

        /// <summary>El campeón al que le cuenta un golpe de este master: el propio si es campeón, y si no,
        /// su amo cuando el amo lo es (torretas, drones y compañía). Lo que no tiene campeón detrás no
        /// puntúa.</summary>
        internal static CharacterMaster PlayerOwner(CharacterMaster m)
        {
            if (!m) return null;
            // A master that is a champion scores for itself; only non-champion masters are
            // credited to their owner.
            if (IsChampion(m)) return m;
            CharacterMaster owner = m.minionOwnership ? m.minionOwnership.ownerMaster : null;
            return IsChampion(owner) ? owner : null;
        }

        internal static bool IsChampion(CharacterMaster m)
            => m && (m.playerCharacterMasterController || LaneBots.IsBot(m));

        internal static string NameOf(CharacterMaster m)
        {
            LaneBot bot = m ? m.GetComponent<LaneBot>() : null;
            if (bot) return bot.DisplayName;
            NetworkUser user = m && m.playerCharacterMasterController ? m.playerCharacterMasterController.networkUser : null;
            return user ? user.userName : (m ? m.name : "");
        }

        // El netId del bot o del usuario de red; 0 si no hay ninguno.
        internal static uint IdOf(CharacterMaster m)
        {
            if (m && LaneBots.IsBot(m)) return m.netId.Value;
            NetworkUser user = m && m.playerCharacterMasterController ? m.playerCharacterMasterController.networkUser : null;
            return user ? user.netId.Value : 0u;
        }

        // La recompensa escala con la dificultad de la partida.
        internal static uint Scaled(int baseAmount)
        {
            if (baseAmount <= 0) return 0;
            // Without a running Run the base amount is paid unscaled; a negative scaled value is
            // clamped to 0.
            int s = Run.instance ? Run.instance.GetDifficultyScaledCost(baseAmount) : baseAmount;
            return (uint)Mathf.Max(0, s);
        }

        private static void OnDamage(DamageReport r)
        {
            if (!NetworkServer.active || !LaneClashMatch.Active || r == null) return;
            CharacterMaster v = r.victimMaster;
            // Only champions are tracked as victims; damage to minions feeds no assist or
            // aggression data.
            if (!v || !IsChampion(v)) return;
            CharacterMaster a = PlayerOwner(r.attackerMaster);
            if (!a || a == v) return;
            LaneTeam vt = LaneBots.TeamOf(v), at = LaneBots.TeamOf(a);
            // Same-team hits and victims with no team are ignored, so friendly fire never counts
            // as an assist.
            if (vt == LaneTeam.None || vt == at) return;

            // quién pegó a quién (para asesino y asistencias) y a qué equipo agrede cada campeón
            if (!Damagers.TryGetValue(v, out var d))
                Damagers[v] = d = new Dictionary<CharacterMaster, float>();
            d[a] = Time.time;
            CharacterBody ab = a.GetBody();
            if (ab) ChampionAggression[ab] = new KeyValuePair<float, LaneTeam>(Time.time, vt);
        }

        internal static void OnMinionKilled(DamageReport r)
        {
            CharacterMaster a = PlayerOwner(r.attackerMaster);
            if (a) Get(a).Minions++;
        }

        /// <summary>La baja la cuenta el campeón del equipo contrario que dio el último golpe; si no lo hay,
        /// el que pegó más recientemente dentro de la ventana de asistencia (puede estar muerto). Sin
        /// ninguno, la muerte se anuncia como ejecución.</summary>
        internal static void OnPlayerDeath(DamageReport r)
        {
            CharacterMaster v = r.victimMaster;
            if (!v) return;
            LaneTeam deadTeam = LaneBots.TeamOf(v);
            if (deadTeam == LaneTeam.None) return;
            LaneTeam killerTeam = TeamAssignment.Other(deadTeam);

            PlayerStats vs = Get(v);
            vs.Deaths++;
            int deadSpree = vs.Spree;
            vs.Spree = 0;
            vs.MultiCount = 0;

            float now = Time.time;
            float window = LaneClashConfig.AssistWindowSeconds.Value;
            Damagers.TryGetValue(v, out Dictionary<CharacterMaster, float> dmg);
            // The victim's hit record is cleared at death so hits from before it cannot give
            // assists for the next death.
            Damagers.Remove(v);

            // el último golpe decide el asesino si sigue siendo un campeón del otro equipo
            CharacterMaster killer = PlayerOwner(r.attackerMaster);
            // An attacker who is no longer on the opposing team loses the kill and the fallback
            // search below runs.
            if (killer && LaneBots.TeamOf(killer) != killerTeam) killer = null;

            if (!killer && dmg != null)
            {
                float best = -1f;
                foreach (var kv in dmg)
                {
                    if (!kv.Key || now - kv.Value > window || LaneBots.TeamOf(kv.Key) != killerTeam) continue;
                    // The latest in-window hit wins; with nobody left this falls through to the
                    // execution announcement.
                    if (kv.Value > best) { best = kv.Value; killer = kv.Key; }
                }
            }

            string victimName = NameOf(v), killerName;
            uint victimId = IdOf(v), killerId;

            if (!killer)
            {
                LaneNet.Announce(AnnounceKind.Executed, killerTeam, "", victimName, 0, victimId, 0);
                CheckAce(deadTeam);
                return;
            }

            PlayerStats ks = Get(killer);
            ks.Kills++;
            ks.Spree++;
            // Example: a window of 10 s, a kill at 100 s and another at 108 s give a MultiCount of
            // 2; a kill at 115 s after that restarts it at 1.
            ks.MultiCount = now - ks.LastKillTime <= LaneClashConfig.MultiKillWindowSeconds.Value
                ? ks.MultiCount + 1 : 1;
            ks.LastKillTime = now;

            if (killerTeam == LaneTeam.Blue) BlueKills++; else RedKills++;

            killerName = NameOf(killer);
            killerId = IdOf(killer);

            // asistencias (mismo equipo del asesino, en ventana)
            if (dmg != null)
                foreach (var kv in dmg)
                {
                    CharacterMaster a = kv.Key;
                    if (!a || a == killer || now - kv.Value > window || LaneBots.TeamOf(a) != killerTeam) continue;
                    Get(a).Assists++;
                    a.GiveMoney(Scaled(LaneClashConfig.AssistGold.Value));
                }

            int gold = LaneClashConfig.KillGold.Value;
            bool firstBlood = !_firstBloodDone;
            if (firstBlood) gold += LaneClashConfig.FirstBloodGold.Value;
            // A shutdown applies only to sprees of 3 or more, paying per spree point: a spree of 4
            // with 50 per point adds 200.
            if (deadSpree >= 3) gold += LaneClashConfig.ShutdownGoldPerSpree.Value * deadSpree;   // racha cortada
            killer.GiveMoney(Scaled(gold));

            if (firstBlood)
            {
                _firstBloodDone = true;
                LaneNet.Announce(AnnounceKind.FirstBlood, killerTeam, killerName, victimName, killerId, victimId, 0);
            }
            else
            {
                LaneNet.Announce(AnnounceKind.Kill, killerTeam, killerName, victimName, killerId, victimId, 0);
            }
            if (deadSpree >= 3)
                LaneNet.Announce(AnnounceKind.Shutdown, killerTeam, killerName, victimName, killerId, victimId, deadSpree);
            // The multi-kill announcement takes priority over the spree one, and is capped at 5.
            if (ks.MultiCount >= 2)
                LaneNet.Announce(AnnounceKind.MultiKill, killerTeam, killerName, victimName, killerId, victimId,
                    Mathf.Min(ks.MultiCount, 5));
            else if (ks.Spree >= 3)
                LaneNet.Announce(AnnounceKind.Spree, killerTeam, killerName, victimName, killerId, victimId, ks.Spree);

            CheckAce(deadTeam);
        }

        /// <summary>Todos los campeones: primero los jugadores humanos (masters con controlador) y después
        /// los bots.</summary>
        internal static List<CharacterMaster> Champions()
        {
            var list = new List<CharacterMaster>();
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                if (pcmc && pcmc.master) list.Add(pcmc.master);
            foreach (CharacterMaster b in LaneBots.Bots)
                if (b) list.Add(b);
            return list;
        }

        // Ace: el equipo que acaba de perder un campeón no tiene ya ninguno vivo. Un miembro vivo basta
        // para que no lo haya.
        private static void CheckAce(LaneTeam deadTeam)
        {
            // A team with no champions at all never triggers an ace.
            int members = 0;
            foreach (CharacterMaster p in Champions())
            {
                if (LaneBots.TeamOf(p) != deadTeam) continue;
                members++;
                CharacterBody body = p.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive) return;
            }
            if (members > 0)
                LaneNet.Announce(AnnounceKind.Ace, TeamAssignment.Other(deadTeam), "", "", 0, 0, 0);
        }

        internal static void BroadcastScore()
        {
            if (!NetworkServer.active) return;
            var m = new ScoreMessage
            {
                Elapsed = LaneClashMatch.ElapsedSeconds,
                Phase = (byte)LaneClashMatch.Phase,
                BlueKills = (ushort)Mathf.Clamp(BlueKills, 0, 65535),
                RedKills = (ushort)Mathf.Clamp(RedKills, 0, 65535),
                BlueTurrets = (byte)StructureRegistry.TurretsAlive(LaneTeam.Blue),
                BlueTurretsTotal = (byte)StructureRegistry.TurretsTotal(LaneTeam.Blue),
                RedTurrets = (byte)StructureRegistry.TurretsAlive(LaneTeam.Red),
                RedTurretsTotal = (byte)StructureRegistry.TurretsTotal(LaneTeam.Red),
                BlueNexus = StructureRegistry.NexusFraction(LaneTeam.Blue),
                RedNexus = StructureRegistry.NexusFraction(LaneTeam.Red),
                BlueBoss = LaneClashBossSpawner.Fraction(LaneTeam.Blue),
                RedBoss = LaneClashBossSpawner.Fraction(LaneTeam.Red),
                BlueBossName = LaneClashBossSpawner.DisplayName(LaneTeam.Blue),
                RedBossName = LaneClashBossSpawner.DisplayName(LaneTeam.Red),
                NextWaveIn = MinionWaveSpawner.NextWaveIn
            };
            foreach (CharacterMaster player in Champions())
            {
                LaneTeam team = LaneBots.TeamOf(player);
                if (team == LaneTeam.None) continue;
                PlayerStats s = Get(player);
                CharacterBody body = player.GetBody();
                m.Players.Add(new PlayerRow
                {
                    Id = IdOf(player),
                    Name = NameOf(player),
                    Survivor = body ? body.GetDisplayName() : "",
                    Team = (byte)team,
                    Kills = (ushort)Mathf.Clamp(s.Kills, 0, 65535),
                    Deaths = (ushort)Mathf.Clamp(s.Deaths, 0, 65535),
                    Assists = (ushort)Mathf.Clamp(s.Assists, 0, 65535),
                    Minions = (ushort)Mathf.Clamp(s.Minions, 0, 65535),
                    RespawnIn = RespawnSystem.RemainingFor(player)
                });
            }
            m.Send(NetworkDestination.Clients);
        }

        /// <summary>Cuándo pegó por última vez cada campeón y a qué equipo; se apunta en OnDamage.</summary>
        internal static readonly Dictionary<CharacterBody, KeyValuePair<float, LaneTeam>> ChampionAggression =
            new Dictionary<CharacterBody, KeyValuePair<float, LaneTeam>>();
    }
}
