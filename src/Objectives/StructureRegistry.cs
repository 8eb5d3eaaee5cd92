using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using LaneClash.Match;
using LaneClash.Teams;

namespace LaneClash.Objectives
{
    internal static class StructureRegistry
    {
        // Todas las estructuras de la partida.
        internal static readonly List<LaneClashStructure> All = new List<LaneClashStructure>();

        internal static void Clear()
        {
            All.Clear();
            // Clears notice throttling along with the structures, so old masters are not kept.
            LastProtectedNotice.Clear();
        }

        internal static void Init()
        {
            // El dano a una estructura aun protegida se descarta antes de
            // aplicarse y se avisa al jugador que la golpea.
            On.RoR2.HealthComponent.TakeDamage += (orig, self, info) =>
            {
                // Damage passes through unchanged on clients, outside a match and for
                // non-structures.
                if (NetworkServer.active && LaneClashMatch.Active && self && self.body)
                {
                    var s = self.body.GetComponent<LaneClashStructure>();
                    if (s && !IsVulnerable(s))
                    {
                        NotifyProtected(info, s);
                        // Skipping orig drops the hit entirely: no damage and no on-hit effects.
                        return;
                    }
                }
                orig(self, info);
            };
        }

        internal static int TurretsAlive(LaneTeam t)
        {
            int n = 0;
            foreach (var s in All)
                if (s && s.Kind == StructureKind.Turret && s.Team == t && s.Alive) ++n;
            return n;
        }

        internal static int TurretsTotal(LaneTeam t)
        {
            int n = 0;
            // A turret whose object is already removed still counts toward the total.
            foreach (var s in All)
                if ((object)s != null && s.Kind == StructureKind.Turret && s.Team == t) ++n;
            return n;
        }

        /// <summary>
        /// Only the first nexus of a team counts; -1 when it is missing or dead.
        /// </summary>
        internal static float NexusFraction(LaneTeam t)
        {
            foreach (var s in All)
                if (s && s.Kind == StructureKind.Nexus && s.Team == t)
                    return s.Alive ? s.Health.combinedHealthFraction : -1f;
            return -1f;
        }

        internal static bool IsBaseTurret(LaneClashStructure s)
        {
            return s.Kind == StructureKind.Turret
                && s.DistFromBase <= LaneClash.Config.LaneClashConfig.BaseTurretRadius.Value;
        }

        // ¿Se le puede pegar a esta estructura?
        //   - las torretas de carril, siempre;
        //   - las de base, cuando cae alguna torreta de carril de su equipo
        //     (o no hay ninguna);
        //   - el nexo, cuando caen todas las de base; sin torretas de base,
        //     igual que una torreta de base.
        internal static bool IsVulnerable(LaneClashStructure s)
        {
            bool laneAny = false, laneDead = false, baseAny = false, baseAlive = false;
            foreach (var x in All)
            {
                // A dead turret whose object is already removed still counts, as fallen.
                if ((object)x == null || x.Kind != StructureKind.Turret || x.Team != s.Team) continue;
                // Base turrets don't count toward the lane check.
                if (IsBaseTurret(x)) { baseAny = true; baseAlive |= x && x.Alive; continue; }
                laneAny = true;
                laneDead |= !x || !x.Alive;
            }
            // One dead lane turret opens the base, even with other lanes still standing.
            bool headOpen = !laneAny || laneDead;

            if (s.Kind == StructureKind.Turret)
                return !IsBaseTurret(s) || headOpen;
            // For the nexus, no base turrets means it follows the lane rule.
            return baseAny ? !baseAlive : headOpen;
        }

        // Avisa solo al jugador que golpea, como mucho una vez cada pocos
        // segundos por jugador.
        static readonly Dictionary<CharacterMaster, float> LastProtectedNotice
            = new Dictionary<CharacterMaster, float>();

        static void NotifyProtected(DamageInfo info, LaneClashStructure s)
        {
            if (info == null || !info.attacker) return;
            var ab = info.attacker.GetComponent<CharacterBody>();
            var m = MatchStats.PlayerOwner(ab ? ab.master : null);
            if (!m) return;
            float at;
            // One notice per player every 4 s, counted from the time the player was last warned.
            if (LastProtectedNotice.TryGetValue(m, out at) && Time.time - at < 4f)
                return;
            LastProtectedNotice[m] = Time.time;
            Net.LaneNet.Announce(Net.AnnounceKind.Protected,
                TeamAssignment.GetTeam(m), "", "", 0u,
                MatchStats.IdOf(m), s.Kind == StructureKind.Nexus ? 1 : 0);
        }
    }
}
