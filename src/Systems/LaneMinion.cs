/*
 * Drives a lane minion or bot champion on the server by writing directly to its body's input bank
 * each physics tick, bypassing the game's AI. It follows a waypoint path, rescans for targets
 * every 0.3 seconds, stops to attack when a target is in reach, and otherwise walks, jumps and
 * unsticks itself. Champions hold skill 1 and pulse skills 2 and 4; they are teleported back
 * instead of dying. The static Alive list lets wave spawning cap live minions per team.
 */
using System.Collections.Generic;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Objectives;
using LaneClash.Teams;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace LaneClash.Systems
{
    /// <summary>IA de marcha del minion/bot.</summary>
    internal class LaneMinion : MonoBehaviour
    {
        internal static readonly List<LaneMinion> Alive = new List<LaneMinion>();
        /// <summary>
        /// Walks backwards so that RemoveAt on destroyed entries does not skip the next one.
        /// Champions are excluded, so the count covers only lane minions of that team.
        /// </summary>
        internal static int CountAlive(LaneTeam team)
        {
            int n = 0;
            for (int i = Alive.Count - 1; i >= 0; i--)
            {
                LaneMinion m = Alive[i];
                if (!m) { Alive.RemoveAt(i); continue; }
                if (m._team == team && m._type != MinionType.Champion) n++;
            }
            return n;
        }
    
        private const float ScanInterval = 0.3f;
        private const float WaypointReach = 4f;
        private const float MaxLife = 300f;
    
        private List<Vector3> _path;
        private int _index;
        private MinionType _type;
        private LaneTeam _team;
        private CharacterMaster _master;
        private HurtBox _target;
        private float _scan, _life;
        private Vector3 _lastPos;
        private float _stuck;
        private float _jumpCooldown;
        private bool _loggedStuck;
        private CharacterBody _lastBody;
        private float _progressTimer;
        private Vector3 _progressPos;
        private float _skillTimer;
        private const float MarchSpeed = 7f;
        private List<bool> _jumps;
        private float _ignoreTargetsUntil;
        internal void SetChampionRange(float r) => _championRange = r;
        private float _championRange = 22f;
        internal void Init(List<Vector3> path, MinionType type, LaneTeam team, int lane = -1)
        {
            _path = path;
            _jumps = lane >= 0 ? MapAnchors.LaneJumps(team, lane) : null;
            _type = type;
            _team = team;
        }
    
        private float AttackRange
        {
            get
            {
                switch (_type)
                {
                    case MinionType.Ranged: return 20f;
                    case MinionType.Cannon: return 24f;
                    case MinionType.Champion: return _championRange;
                    default: return 3.5f;
                }
            }
        }
        private bool IsChampion => _type == MinionType.Champion;
    
        private void Start()
        {
            // Index 0 is the spawn point, so a path with fewer than two points has nothing to walk
            // toward. Disabled instances never join Alive.
            if (!NetworkServer.active || _path == null || _path.Count < 2) { enabled = false; return; }
            _master = GetComponent<CharacterMaster>();
            BaseAI ai = GetComponent<BaseAI>();
            if (ai) { ai.SetBaseAIEnabled(false); ai.enabled = false; }
            _index = 1;
            Alive.Add(this);
        }
    
        private void OnDestroy() => Alive.Remove(this);
    
        private readonly List<HurtBox> _hits = new List<HurtBox>();
    
        private void FixedUpdate()
        {
            if (!_master) return;
            CharacterBody body = _master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            InputBankTest input = body.inputBank;
            if (!input) return;
            float dt = Time.fixedDeltaTime;
            Vector3 pos = body.footPosition;
            // A new body means the master respawned, so the walk restarts at waypoint 1 with fresh
            // timers and no target.
            if (body != _lastBody) { _lastBody = body; _index = 1; _life = 0f; _stuck = 0f; _progressTimer = 0f; _progressPos = pos; _target = null; _ignoreTargetsUntil = 0f; }
            _life += dt;
            if (pos.y < MapAnchors.KillY)
            {
                // Champions go back to the first waypoint and keep their master, while regular
                // minions are killed.
                if (IsChampion) TeleportUtil.Body(body, _path[0] + Vector3.up);
                else body.healthComponent.Suicide();
                return;
            }
            if (!IsChampion && _life > MaxLife) { body.healthComponent.Suicide(); return; }
    
            _scan -= dt;
            // Inside the ignore window set after getting stuck on a target, scans return no
            // target.
            if (_scan <= 0f) { _scan = ScanInterval; _target = _life < _ignoreTargetsUntil ? null : FindTarget(body); }
            if (_target && (!_target.healthComponent || !_target.healthComponent.alive)) _target = null;
    
            Vector3 destination = body.footPosition;
            bool attacking = false;
            Vector3 aimPoint;
            float distToTarget = 0f;
            if (_target)
            {
                aimPoint = _target.transform.position;
                // Reach adds both body radii to the type's range: a melee minion (3.5) with radius
                // 1 facing a body of radius 1.5 attacks within 6 horizontal units.
                float reach = AttackRange + body.radius + (_target.healthComponent.body ? _target.healthComponent.body.radius : 0f);
                distToTarget = Flat(aimPoint - pos).magnitude;
                attacking = distToTarget <= reach;
                destination = aimPoint;
            }
            else
            {
                while (_index < _path.Count - 1 && Flat(_path[_index] - pos).magnitude < WaypointReach) _index++;
                // The loop above skips every waypoint already within 4 horizontal units but never
                // passes the last one, which stays the destination once reached.
                destination = _path[_index];
                aimPoint = destination + Vector3.up;
            }
    
            Vector3 toGo = Flat(destination - pos);
            // Regular minions scale their input to march at about 7 units per second: a body with
            // moveSpeed 14 gets 0.5, and one slower than 7 is clamped to full input. Champions
            // always push full input.
            float speed = IsChampion ? 1f : Mathf.Clamp01(MarchSpeed / Mathf.Max(0.1f, body.moveSpeed));
            input.moveVector = (attacking || toGo.sqrMagnitude < 0.25f) ? Vector3.zero : toGo.normalized * speed;
            Vector3 lookDir = attacking ? (aimPoint - body.aimOrigin) : (toGo.sqrMagnitude > 0.01f ? toGo : body.transform.forward);
            input.aimDirection = lookDir.normalized;
    
            if (IsChampion)
            {
                _skillTimer += dt;
                input.skill1.PushState(attacking);
                // _skillTimer keeps counting even while not attacking. Skill 2 fires in a window
                // of about two ticks each time the timer passes a multiple of 4 seconds, and skill
                // 4 does the same at multiples of 9 seconds.
                input.skill2.PushState(attacking && (_skillTimer % 4f) < dt * 2f);
                input.skill4.PushState(attacking && (_skillTimer % 9f) < dt * 2f);
                input.skill3.PushState(false);
            }
            else
            {
                // Cannon minions use their second skill beyond 7 units and fall back to the
                // primary up close.
                bool cannon = attacking && _type == MinionType.Cannon && distToTarget > 7f;
                input.skill1.PushState(attacking && !cannon);
                input.skill2.PushState(cannon);
            }
    
            _jumpCooldown -= dt;
            bool wantJump = false;
            if (!attacking)
            {
                // Progreso real cada segundo.
                _progressTimer += dt;
                if (_progressTimer >= 1f)
                {
                    float moved = Flat(pos - _progressPos).magnitude;
                    // Stuck time grows by the sampled interval whenever less than 1 horizontal
                    // unit was covered in about a second; any real movement clears it.
                    _stuck = moved < 1f ? _stuck + _progressTimer : 0f;
                    _progressTimer = 0f; _progressPos = pos;
                }
                bool spawnGrace = _life < 6f;
                // The first 6 seconds of a body's life never count as stuck.
                if (spawnGrace) _stuck = 0f;
                // A jump is wanted in three cases: a lane jump flag is set for the current
                // waypoint, the waypoint is more than 1.2 above the feet, or the body has been
                // stuck for a second. The first two apply only near the waypoint and only without
                // a target.
                if (!_target && _jumps != null && _index < _jumps.Count && _jumps[_index] && toGo.magnitude < 5f) wantJump = true;
                if (!_target && destination.y - pos.y > 1.2f && toGo.magnitude < 5f) wantJump = true;
                if (_stuck >= 1f) wantJump = true;
                if (_target)
                {
                    // Four seconds stuck while chasing a target drops it and ignores targets for
                    // the next 5 seconds of life, so the minion resumes its path.
                    if (_stuck >= 4f)
                    {
                        _target = null;
                        _ignoreTargetsUntil = _life + 5f;
                        _stuck = 0f;
                    }
                }
                if (_stuck >= 3.5f && !_target)
                {
                    if (!_loggedStuck)
                    {
                        _loggedStuck = true;
                        LaneClashPlugin.Log.LogWarning($"[minion] {body.name} atascado en {pos}; se recoloca en su siguiente punto {_path[_index]}.");
                    }
                    // Without a target, 3.5 seconds stuck teleports the body to its current
                    // waypoint and moves on to the next one. The warning is logged only the first
                    // time for this component.
                    TeleportUtil.Body(body, _path[_index] + Vector3.up * 0.5f);
                    if (_index < _path.Count - 1) _index++;
                    _stuck = 0f; _progressPos = _path[_index];
                }
                if (!IsChampion && _stuck >= 20f) { body.healthComponent.Suicide(); return; }
            }
            else { _stuck = 0f; _progressTimer = 0f; _progressPos = pos; }
            // A jump press starts a 1.5 second cooldown; otherwise the button is released each
            // tick.
            if (wantJump && _jumpCooldown <= 0f) { input.jump.PushState(true); _jumpCooldown = 1.5f; }
            else input.jump.PushState(false);
            _lastPos = pos;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private HurtBox FindTarget(CharacterBody body)
        {
            _hits.Clear();
            // Searches from the body's core, within the configured aggro radius, for enemy-team
            // hurt boxes, keeping one per entity.
            var search = new SphereSearch
            {
                origin = body.corePosition,
                radius = LaneClashConfig.MinionAggroRange.Value,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore
            };
            search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(body.teamComponent.teamIndex))
                  .FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes(_hits);
    
            HurtBox bestMinion = null, bestEnemy = null, bestPlayer = null;
            float minionSqr = float.MaxValue, enemySqr = float.MaxValue, playerSqr = float.MaxValue;
            Vector3 origin = body.footPosition;
            foreach (HurtBox hb in _hits)
            {
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;
                CharacterBody cb = hb.healthComponent.body;
                if (!cb) continue;
                float d = (hb.transform.position - origin).sqrMagnitude;
                LaneClashStructure structure = cb.GetComponent<LaneClashStructure>();
                if (structure) { if (!StructureRegistry.IsVulnerable(structure)) continue; if (d < enemySqr) { enemySqr = d; bestEnemy = hb; } continue; }
                if (cb.isPlayerControlled || cb.master && cb.master.GetComponent<LaneBot>())
                {
                    if (d < playerSqr) { playerSqr = d; bestPlayer = hb; }
                    continue;
                }
                if (d < minionSqr) { minionSqr = d; bestMinion = hb; }
            }
            // Priority goes to the nearest other body, then the nearest vulnerable structure, then
            // the nearest player or bot. Each distance is measured in full 3D from the feet.
            return bestMinion ? bestMinion : (bestEnemy ? bestEnemy : bestPlayer);
        }
    }
}
