// Stand-in for the game's characters: masters and their bodies, health, teams, hurtboxes, input,
// inventory and items, damage and death events, and the small helpers the plugin calls. Plain
// rules: a body walks along InputBankTest.moveVector at its move speed, and a held primary or
// secondary skill hits the nearest enemy hurtbox in reach in front of it once a second for the
// body's damage; a body regenerates through Heal; a dead body with a master is removed (and the
// master too when destroyOnBodyDeath), a dead body without one stays as a wreck.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        private int _bits;
        public bool HasTeam(TeamIndex t) => t >= 0 && (_bits & (1 << (int)t)) != 0;
        /// <summary>Every team but this one.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex t)
        {
            var m = new TeamMask();
            for (int i = 0; i < (int)TeamIndex.Count; i++) if (i != (int)t) m._bits |= 1 << i;
            return m;
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> Members = new Dictionary<TeamIndex, List<TeamComponent>>();
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        private bool _listed;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { List(false); _teamIndex = value; if (awoken && !destroyed) List(true); }
        }

        private void List(bool add)
        {
            if (!Members.TryGetValue(_teamIndex, out List<TeamComponent> list)) Members[_teamIndex] = list = new List<TeamComponent>();
            if (add && !_listed) list.Add(this);
            if (!add && _listed) list.Remove(this);
            _listed = add;
        }

        private void Awake() => List(true);
        private void OnDestroy() => List(false);

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex t) =>
            (Members.TryGetValue(t, out List<TeamComponent> list) ? list : new List<TeamComponent>()).AsReadOnly();
    }

    public class InputBankTest : MonoBehaviour
    {
        public class ButtonState
        {
            public bool down;
            public void PushState(bool newState) => down = newState;
        }

        public Vector3 moveVector, aimDirection = Vector3.forward;
        public readonly ButtonState skill1 = new ButtonState(), skill2 = new ButtonState(),
            skill3 = new ButtonState(), skill4 = new ButtonState(), jump = new ButtonState();
    }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, Mechanical = 2, ImmuneToExecutes = 4 }

        /// <summary>How far a held skill reaches (the stand-in's one weapon).</summary>
        private const float SkillReach = 30f;
        private static readonly List<CharacterBody> Instances = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList => Instances.AsReadOnly();

        public string baseNameToken = "";
        public float baseMaxHealth = 100f, levelMaxHealth, baseRegen = 1f, levelRegen, baseMoveSpeed = 7f,
            baseDamage = 12f, levelDamage, baseArmor, radius = 1f;
        public BodyFlags bodyFlags;
        public GameObject masterObject;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        private float _attackCooldown;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 aimOrigin => transform.position + Vector3.up * 1.5f;

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public void RecalculateStats()
        {
            Inventory inv = master ? master.inventory : null;
            int hp = inv ? inv.GetItemCountPermanent(RoR2Content.Items.BoostHp) : 0;
            int dmg = inv ? inv.GetItemCountPermanent(RoR2Content.Items.BoostDamage) : 0;
            // Only the two boost items scale the stats, and levelMaxHealth, levelRegen and
            // levelDamage are never read. In the game, these fields add to the base stats for each
            // level past the first.
            maxHealth = baseMaxHealth * (1f + 0.1f * hp);
            damage = baseDamage * (1f + 0.1f * dmg);
            regen = baseRegen;
            moveSpeed = baseMoveSpeed;
            armor = baseArmor;
            HealthComponent hc = healthComponent;
            if (hc) hc.health = Mathf.Min(hc.health, maxHealth);
        }

        private void Awake()
        {
            Instances.Add(this);
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        private void OnDestroy() => Instances.Remove(this);

        private void FixedUpdate()
        {
            HealthComponent hc = healthComponent;
            InputBankTest input = inputBank;
            if (!hc || !hc.alive || !input) return;
            float dt = Time.fixedDeltaTime;
            Vector3 move = input.moveVector;
            move.y = 0f;
            if (move.sqrMagnitude > 1e-4f)
            {
                transform.position += move * moveSpeed * dt;
                transform.rotation = Quaternion.LookRotation(move);
            }
            _attackCooldown -= dt;
            if ((input.skill1.down || input.skill2.down) && _attackCooldown <= 0f) Attack(input.aimDirection);
            if (hc.health < hc.fullHealth) hc.Heal(regen * dt, default, false);
            if (hc.shield < hc.fullShield) hc.RechargeShield(hc.fullShield * 0.1f * dt);
        }

        /// <summary>Hits the nearest enemy hurtbox within reach that lies in front of the aim.</summary>
        private void Attack(Vector3 aim)
        {
            var found = new List<HurtBox>();
            new SphereSearch { origin = corePosition, radius = SkillReach }.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(teamComponent.teamIndex))
                .FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes(found);
            HurtBox target = found
                .Where(h => h.healthComponent.alive && h.healthComponent != healthComponent
                            && Vector3.Dot(h.transform.position - corePosition, aim) >= 0f)
                .OrderBy(h => (h.transform.position - corePosition).sqrMagnitude).FirstOrDefault();
            if (!target) return;
            _attackCooldown = 1f;
            target.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = gameObject, inflictor = gameObject, damage = damage, position = target.transform.position,
                procCoefficient = 1f
            });
        }

        /// <summary>After the death events: the master decides what happens to it and its body.</summary>
        internal void OnDeath()
        {
            CharacterMaster m = master;
            if (!m) return;
            Destroy(gameObject);
            if (m.destroyOnBodyDeath) Destroy(m.gameObject);
        }
    }

    public struct ProcChainMask { }

    public enum DamageType { Generic = 0, BypassArmor = 2 }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit;
        public Vector3 position, force;
        public DamageType damageType;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly GameObject attacker;
        public readonly float damageDealt;

        public DamageReport(DamageInfo info, HealthComponent victim, float damageDealt)
        {
            damageInfo = info;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            victimMaster = victimBody ? victimBody.master : null;
            attacker = info.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void Damage(DamageReport r) => onServerDamageDealt?.Invoke(r);
        internal static void Death(DamageReport r) => onCharacterDeathGlobal?.Invoke(r);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, fullShield;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;
        public float combinedHealthFraction => (health + shield) / Mathf.Max(1e-4f, fullHealth + fullShield);

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.CallTakeDamage(this, damageInfo, TakeDamageImpl);

        private static void TakeDamageImpl(HealthComponent self, DamageInfo info)
        {
            if (!self.alive) return;
            // Negative armor counts as zero in this stub. In the game, negative armor raises the
            // damage taken.
            float armor = self.body ? Mathf.Max(0f, self.body.armor) : 0f;
            // info.crit is never read in this stub. In the game, a critical hit multiplies the
            // damage by the attacker's crit multiplier.
            float dealt = info.damageType == DamageType.BypassArmor ? info.damage : info.damage * 100f / (100f + armor);
            // All the damage comes off health, and shield is never spent. In the game, shield
            // absorbs damage before health does.
            self.health -= dealt;
            var report = new DamageReport(info, self, dealt);
            GlobalEventManager.Damage(report);
            if (self.health <= 0f) self.Die(report);
        }

        private void Die(DamageReport report)
        {
            health = 0f;
            shield = 0f;
            GlobalEventManager.Death(report);
            body?.OnDeath();
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) =>
            On.RoR2.HealthComponent.CallHeal(this, amount, procChainMask, nonRegen, HealImpl);

        private static float HealImpl(HealthComponent self, float amount, ProcChainMask mask, bool nonRegen)
        {
            if (!self.alive || amount <= 0f) return 0f;
            float added = Mathf.Min(amount, self.fullHealth - self.health);
            self.health += added;
            return added;
        }

        public void RechargeShield(float value) => On.RoR2.HealthComponent.CallRechargeShield(this, value, RechargeShieldImpl);

        private static void RechargeShieldImpl(HealthComponent self, float value) =>
            self.shield = Mathf.Min(self.fullShield, self.shield + value);

        /// <summary>Kills outright, past every damage rule.</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic)
        {
            if (!alive) return;
            float dealt = health + shield;
            Die(new DamageReport(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = dealt, damageType = damageType }, this, dealt));
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        internal static readonly List<HurtBox> Active = new List<HurtBox>();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye, isSniperTarget;
        public DamageModifier damageModifier;
        public short indexInGroup;

        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent
            ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;

        private void Awake() => Active.Add(this);
        private void OnDestroy() => Active.Remove(this);
    }

    /// <summary>Finds hurtboxes whose enabled collider reaches into a sphere.</summary>
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private List<HurtBox> _candidates = new List<HurtBox>();

        public SphereSearch RefreshCandidates()
        {
            // mask and queryTriggerInteraction are never read in this stub. Candidates are all
            // live hurtboxes, picked by the distance to each transform plus a capsule collider's
            // radius. In the game, the search gathers colliders on the mask's layers with a
            // physics overlap sphere.
            _candidates = HurtBox.Active.Where(h =>
            {
                if (!h || !h.gameObject.activeInHierarchy || !h.healthComponent) return false;
                Collider c = h.GetComponent<Collider>();
                if (!c || !c.enabled) return false;
                float slack = c is CapsuleCollider cap ? cap.radius : 0f;
                return Vector3.Distance(origin, h.transform.position) <= radius + slack;
            }).ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            _candidates.RemoveAll(h => !teamMask.HasTeam(h.teamIndex));
            return this;
        }

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            _candidates = _candidates.GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
            return this;
        }

        public void GetHurtBoxes(List<HurtBox> dest) => dest.AddRange(_candidates);
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable] public struct RendererInfo { public Renderer renderer; }
        [Serializable] public struct LightInfo { public Light light; }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public LightInfo[] baseLightInfos = new LightInfo[0];
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> Instances = new List<CharacterMaster>();
        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList => Instances.AsReadOnly();
        public static event Action<CharacterMaster> onStartGlobal;

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public uint money;
        public bool destroyOnBodyDeath = true, preventRespawnUntilNextStageServer;
        private CharacterBody _body;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        private void Awake() => Instances.Add(this);
        private void Start() => onStartGlobal?.Invoke(this);
        private void OnDestroy() => Instances.Remove(this);

        public CharacterBody GetBody() => _body ? _body : null;
        public void GiveMoney(uint amount) => money += amount;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            CharacterBody body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            body.teamComponent.teamIndex = teamIndex;
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return _body = body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (preventRespawnUntilNextStageServer) return null;
            if (_body) Destroy(_body.gameObject);
            return SpawnBody(footPosition, rotation);
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> _counts = new Dictionary<ItemIndex, int>();

        public int GetItemCountPermanent(ItemDef def) => def && _counts.TryGetValue(def.itemIndex, out int n) ? n : 0;

        public void GiveItemPermanent(ItemDef def, int count = 1)
        {
            if (!def || count <= 0) return;
            _counts[def.itemIndex] = GetItemCountPermanent(def) + count;
            GetComponent<CharacterMaster>()?.GetBody()?.RecalculateStats();
        }
    }

    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }

    public class ItemDef : Object
    {
        public string nameToken;
        public ItemTier tier;
        public Sprite pickupIconSprite;
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> Defs = new List<ItemDef>();

        internal static void SetItemDefs(IEnumerable<ItemDef> defs)
        {
            Defs.Clear();
            foreach (ItemDef d in defs) { d.itemIndex = (ItemIndex)Defs.Count; Defs.Add(d); }
        }

        public static ItemIndex FindItemIndex(string name) => Defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < Defs.Count ? Defs[(int)i] : null;
    }

    public class GameEndingDef : Object
    {
        public string cachedName => name;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp, BoostDamage;
        }

        public static class GameEndings
        {
            public static GameEndingDef MainEnding;
        }
    }

    public static class MasterCatalog
    {
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        internal static void Add(GameObject prefab) { if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab); }
        public static GameObject FindMasterPrefab(string name) => Prefabs.FirstOrDefault(p => p.name == name);
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        internal static void Add(GameObject prefab) { if (!Prefabs.Contains(prefab)) Prefabs.Add(prefab); }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) => body.transform.position = targetFootPosition;
    }

    public class EffectData
    {
        public Vector3 origin, start;
    }

    public static class EffectManager
    {
        /// <summary>Effects are not drawn; each one spawned is counted.</summary>
        public static int spawnedCount { get; private set; }
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { if (effectPrefab) spawnedCount++; }
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position }, transmit);
    }

    public static class Util
    {
        /// <summary>Sounds are not played; each one is printed.</summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            Output.Print("sonido", soundString);
            // Every call returns 1 in this stub. In the game, the call returns the sound engine's
            // playing id for the event.
            return 1;
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public void SetBaseAIEnabled(bool newBaseAIEnabled) => enabled = newBaseAIEnabled;
    }

    public class AISkillDriver : MonoBehaviour { }
}
