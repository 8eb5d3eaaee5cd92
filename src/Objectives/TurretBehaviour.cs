/*
 * Runs server-side turret fire. Each physics step it counts down a cooldown, picks an enemy
 * hurtbox in range and applies damage directly through its HealthComponent, then spawns tracer and
 * impact effects. PickTarget prefers a champion recently recorded in MatchStats.ChampionAggression
 * against this structure's team. Failing that, it keeps the previous target if that target is
 * still found, then takes the nearest non-champion, then the nearest champion. Damage grows with
 * elapsed match minutes and with a per-shot ramp while the same champion stays targeted, and
 * non-champions take a fixed multiplier. The effect prefabs are static and stay null until
 * LoadEffects runs.
 */
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Systems;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace LaneClash.Objectives
{
    /// <summary>
    /// Visible turrets. A hero that recently attacked this team's side is shot first.
    /// After that the turret keeps its current target while it lives, then takes the
    /// nearest minion, then the nearest champion. Structures and bosses are never
    /// targeted. Damage climbs while the same hero stays targeted.
    /// </summary>
    internal class TurretBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Effect muzzle height: the measured turret model top, or the configured
        /// turret height when none was measured, plus half a meter.
        /// </summary>
        private static float MuzzleHeight => (StructureVisuals.TurretTop > 1f
            ? StructureVisuals.TurretTop
            : LaneClashConfig.TurretHeight.Value) + 0.5f;

        /// <summary>
        /// Seconds a recorded aggression entry stays valid: at time t, an entry stamped at t-2.5
        /// still counts, but one stamped at t-2.6 does not.
        /// </summary>
        private const float AggroMemory = 2.5f;
        /// <summary>
        /// Each repeat shot on the same champion adds 0.25 to the multiplier, capped at 2, so the
        /// shots go 1, 1.25, 1.5, 1.75, 2, 2 and so on.
        /// </summary>
        private const float RampPerShot = 0.25f;
        private const float RampMax = 2f;
        /// <summary>Minions take this many times a hero's damage.</summary>
        private const float MinionDamageMultiplier = 2.5f;

        /// <summary>
        /// Shared by every turret and set by LoadEffects. Either may stay null when loading fails,
        /// and then that effect is simply skipped.
        /// </summary>
        private static GameObject _tracer;
        private static GameObject _impact;
        /// <summary>
        /// Counts down in FixedUpdate. It starts at 0, so the first valid target is shot on the
        /// first step.
        /// </summary>
        private float _cooldown;
        private float _ramp = 1f;
        private CharacterBody _body;
        private LaneClashStructure _structure;
        /// <summary>
        /// The previous shot's target, used both for the ramp and to hold the current victim in
        /// PickTarget.
        /// </summary>
        private HurtBox _lastTarget;
        /// <summary>
        /// A reused buffer for search results, cleared on each pick so no new list is allocated per
        /// shot.
        /// </summary>
        private readonly System.Collections.Generic.List<HurtBox> _hurtBoxes = new();

        internal static void LoadEffects()
        {
            // Falls back to the Engi tracer only when the first key yields null, which includes
            // the case where TryLoad caught an exception.
            _tracer = TryLoad("RoR2/Base/Golem/TracerGolem.prefab") ?? TryLoad("RoR2/Base/Engi/TracerEngiTurret.prefab");
            _impact = TryLoad("RoR2/Base/Engi/ImpactEngiTurret.prefab");
        }

        private static GameObject TryLoad(string key)
        {
            try
            {
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
                if (!prefab) LaneClashPlugin.Log.LogWarning("Efecto no encontrado: " + key);
                return prefab;
            }
            catch (System.Exception e)
            {
                LaneClashPlugin.Log.LogWarning("No se pudo cargar " + key + ": " + e.Message);
                return null;
            }
        }

        private void Start()
        {
            // Damage is applied only on the server. On clients the component disables itself, so
            // FixedUpdate never runs there.
            if (!NetworkServer.active) { enabled = false; return; }
            _body = GetComponent<CharacterBody>();
            _structure = GetComponent<LaneClashStructure>();
        }

        private void FixedUpdate()
        {
            if (!_body || !_structure || !_structure.Alive || !LaneClashMatch.Active) return;
            _cooldown -= Time.fixedDeltaTime;
            if (_cooldown > 0f) return;

            HurtBox target = PickTarget();
            // With no target, the ramp and the remembered target reset. The cooldown stays at or
            // below zero, so the next step searches again at once.
            if (target == null) { _lastTarget = null; _ramp = 1f; return; }

            _cooldown = LaneClashConfig.TurretFireInterval.Value;
            bool targetIsHero = IsChampion(target.healthComponent.body);
            // Ramp only applies to heroes: counting minions would turn the pressure off
            // by itself, which is the exact opposite of what a tower should do.
            if (target == _lastTarget && targetIsHero) _ramp = Mathf.Min(_ramp + RampPerShot, RampMax);
            else _ramp = 1f;
            _lastTarget = target;

            // Example: with TurretDamage 100, 0.1 per minute and 5 minutes elapsed, a champion hit
            // at ramp 1.5 takes 100 × 1.5 × 1.5 = 225. A minion always has ramp 1, so it takes 100
            // × 1.5 × 2.5 = 375.
            float minutes = LaneClashMatch.ElapsedSeconds / 60f;
            float damage = LaneClashConfig.TurretDamage.Value * (1f + LaneClashConfig.TurretDamagePerMinute.Value * minutes) * _ramp;
            // Minions take heavier hits than heroes.
            if (!IsChampion(target.healthComponent.body)) damage *= MinionDamageMultiplier;

            Vector3 muzzle = transform.position + Vector3.up * MuzzleHeight;
            Vector3 impact = target.transform.position;
            DamageInfo info = new()
            {
                attacker = gameObject,
                inflictor = gameObject,
                damage = damage,
                crit = false,
                procCoefficient = 0f,
                position = impact,
                force = Vector3.zero,
                damageType = DamageType.Generic
            };
            target.healthComponent.TakeDamage(info);
            // The tracer runs from a point MuzzleHeight above the turret's origin to the target's
            // position.
            if (_tracer) EffectManager.SpawnEffect(_tracer, new EffectData { origin = impact, start = muzzle }, true);
            if (_impact) EffectManager.SimpleEffect(_impact, impact, Quaternion.identity, true);
        }

        private static bool IsChampion(CharacterBody b)
        {
            // A champion is a player-controlled body or one whose master carries a LaneBot. Every
            // other body is treated as a minion.
            return b && (b.isPlayerControlled || (b.master && b.master.GetComponent<LaneBot>()));
        }

        private HurtBox PickTarget()
        {
            _hurtBoxes.Clear();
            SphereSearch search = new()
            {
                origin = transform.position,
                radius = LaneClashConfig.TurretRange.Value,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore
            };
            // Candidates come from the precise-entity layer within TurretRange. They are limited
            // to teams hostile to this body and deduplicated so each entity yields one hurtbox.
            search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(_body.teamComponent.teamIndex))
                .FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes(_hurtBoxes);

            HurtBox hero = null, minion = null, anyChampion = null;
            float bestMinion = float.MaxValue, bestChampion = float.MaxValue;
            bool keepAlive = false;
            foreach (HurtBox hurtBox in _hurtBoxes)
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                CharacterBody body = hurtBox.healthComponent.body;
                // Structures and bosses are dropped before any ranking, so they are never shot.
                if (!body || body.GetComponent<LaneClashStructure>() || body.GetComponent<LaneClashBoss>()) continue;
                // This is set only when the previous target shows up in this search, which means
                // it is alive and still in range.
                if (hurtBox == _lastTarget) keepAlive = true;
                float distance = (hurtBox.transform.position - transform.position).sqrMagnitude;
                if (IsChampion(body))
                {
                    // Any recently aggressive champion qualifies, and the last one met in the loop
                    // wins, not the nearest.
                    if (MatchStats.ChampionAggression.TryGetValue(body, out System.Collections.Generic.KeyValuePair<float, Teams.LaneTeam> seen)
                        && Time.time - seen.Key <= AggroMemory && seen.Value == _structure.Team)
                        hero = hurtBox;
                    if (distance < bestChampion) { bestChampion = distance; anyChampion = hurtBox; }
                }
                else if (distance < bestMinion)
                {
                    bestMinion = distance;
                    minion = hurtBox;
                }
            }
            if (hero) return hero;
            // Keep the same victim while it is alive.
            if (keepAlive) return _lastTarget;
            // The nearest non-champion comes first, and a champion is shot only when no minion is
            // in range.
            return minion ? minion : anyChampion;
        }
    }
}
