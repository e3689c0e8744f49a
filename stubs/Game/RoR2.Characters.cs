// Stand-in for the game's characters: bodies and masters, stats, health, damage and death, boss
// squads and their rewards, buffs, karma and Mithrix's vanilla super armor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static class GlobalEventManager
    {
        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathServer;
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
        public CharacterBody attackerBody;
        public float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            victimMaster = victimBody ? victimBody.master : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public interface IInteractable
    {
        void OnInteractionBegin(Interactor activator);
    }

    /// <summary>A player's hands: uses whatever it is pointed at.</summary>
    public class Interactor : MonoBehaviour
    {
        public void AttemptInteraction(GameObject interactableObject) =>
            interactableObject.GetComponent<IInteractable>()?.OnInteractionBegin(this);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static IReadOnlyList<PlayerCharacterMasterController> instances => instancesList;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private void Awake() => instancesList.Add(this);
        private void OnDestroy() => instancesList.Remove(this);
    }

    public class Inventory : MonoBehaviour
    {
        public readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public int GetItemCountPermanent(ItemDef itemDef) => itemDef && itemStacks.TryGetValue(itemDef.itemIndex, out var n) ? n : 0;

        public void GiveItemPermanent(ItemDef itemDef, int count = 1)
        {
            itemStacks[itemDef.itemIndex] = GetItemCountPermanent(itemDef) + count;
            OnInventoryChanged();
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            currentEquipmentIndex = newEquipmentIndex;
            OnInventoryChanged();
        }

        private void OnInventoryChanged() => GetComponent<CharacterMaster>()?.GetBody()?.RecalculateStats();
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isBoss;
        public Action<CharacterBody> onBodyStart;
        private CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => body ? body : null;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            body.RecalculateStats();
            return body;
        }

        public void DestroyBody()
        {
            if (body) Destroy(body.gameObject);
            body = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrueKill() => TrueKill(null, null);

        /// <summary>Kills the body outright, past its health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrueKill(GameObject killerOverride, GameObject inflictorOverride)
        {
            var b = GetBody();
            if (b) b.healthComponent.Die(new DamageInfo { attacker = killerOverride, damage = b.healthComponent.health });
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, ImmuneToExecutes = 1 << 0, ImmuneToVoidDeath = 1 << 1 }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instancesList;
        public static Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f;
        public float baseDamage = 10f;
        public bool isChampion;
        public BodyFlags bodyFlags;
        public float radius = 1f;
        private readonly List<(BuffDef buff, float end)> timedBuffs = new List<(BuffDef, float)>();

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public CharacterMaster master { get; internal set; }
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Inventory inventory => master ? master.inventory : null;
        public Vector3 corePosition => transform.position + Vector3.up;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();

        public IEnumerable<BuffDef> activeBuffs =>
            timedBuffs.Select(b => b.buff).Concat(new[] { EquipmentCatalog.GetEquipmentDef(inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None)?.passiveBuffDef }).Where(b => b).Distinct();

        private void Awake() => instancesList.Add(this);
        private void OnDestroy() => instancesList.Remove(this);

        private void Start()
        {
            onBodyStartGlobal?.Invoke(this);
            if (master) master.onBodyStart?.Invoke(this);
        }

        private void FixedUpdate() => timedBuffs.RemoveAll(b => b.end <= Time.time);

        /// <summary>Base stats plus 10% a BoostHp / BoostDamage stack; added max health is healed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            var inv = inventory;
            var oldMax = maxHealth;
            // The game's stat recalculation also counts level, buffs and many other items; this
            // stub counts only BoostHp and BoostDamage stacks.
            maxHealth = baseMaxHealth * (1f + 0.1f * (inv ? inv.GetItemCountPermanent(RoR2Content.Items.BoostHp) : 0));
            damage = baseDamage * (1f + 0.1f * (inv ? inv.GetItemCountPermanent(RoR2Content.Items.BoostDamage) : 0));
            var hc = healthComponent;
            if (hc && hc.alive) hc.health += Mathf.Max(0f, maxHealth - oldMax);
        }

        public bool HasBuff(BuffDef buffDef) => buffDef && activeBuffs.Contains(buffDef);
        public void AddTimedBuff(BuffDef buffDef, float duration) => timedBuffs.Add((buffDef, Time.time + duration));
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        private bool dead;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => !dead;
        public float fullHealth => body.maxHealth;
        /// <summary>
        /// In the game this adds the body's shield to its full health; this stub has no shield, so
        /// the two are always equal.
        /// </summary>
        public float fullCombinedHealth => fullHealth;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (alive) TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            // Armor, shields, barrier and critical hits, which the game applies to incoming
            // damage, are skipped here: the raw damage is taken, capped at current health.
            var dealt = Mathf.Min(health, damageInfo.damage);
            health -= dealt;
            var report = new DamageReport(damageInfo, this, dealt);
            GlobalEventManager.onServerDamageDealt?.Invoke(report);
            GetComponent<SetStateOnHurt>()?.OnTakeDamageServer(report);
            if (health <= 0f) Die(report.damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Suicide(GameObject killerOverride = null)
        {
            if (alive) Die(new DamageInfo { attacker = killerOverride, damage = health });
        }

        /// <summary>The death event first, then the body leaves its boss squad and is removed.</summary>
        internal void Die(DamageInfo damageInfo)
        {
            if (dead) return;
            var report = new DamageReport(damageInfo, this, health);
            dead = true;
            health = 0f;
            GlobalEventManager.onCharacterDeathServer?.Invoke(report);
            var master = report.victimMaster;
            BossGroup.FindBossGroup(report.victimBody)?.combatSquad.OnMemberDeath(master);
            Destroy(gameObject);
            if (master && !master.GetComponent<PlayerCharacterMasterController>()) Destroy(master.gameObject);
        }
    }

    /// <summary>Puts the body's state machine into its hurt state when a player hits it.</summary>
    public class SetStateOnHurt : MonoBehaviour
    {
        public Type hurtState;

        internal void OnTakeDamageServer(DamageReport report)
        {
            var machine = GetComponent<EntityStateMachine>();
            if (report.attackerBody && report.attackerBody.isPlayerControlled && machine.state?.GetType() == machine.mainStateType)
                machine.SetState((EntityStates.EntityState)Activator.CreateInstance(hurtState));
        }
    }

    public class CombatSquad : MonoBehaviour
    {
        private readonly List<CharacterMaster> members = new List<CharacterMaster>();
        private bool defeatedServer;
        public Action onDefeatedServer;

        /// <summary>Members whose body is alive.</summary>
        public int memberCount => members.Count(m => m && m.GetBody());
        public IReadOnlyList<CharacterMaster> readOnlyMembersList => members;

        public void AddMember(CharacterMaster memberMaster)
        {
            if (!members.Contains(memberMaster)) members.Add(memberMaster);
        }

        internal void OnMemberDeath(CharacterMaster memberMaster)
        {
            members.Remove(memberMaster);
            members.RemoveAll(m => !m);
            if (members.Count > 0 || defeatedServer) return;
            defeatedServer = true;
            onDefeatedServer?.Invoke();
        }
    }

    public class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;
        public int bonusRewardCount;
        public ItemTier dropTier = ItemTier.Tier2;
        [SerializeField] private bool scaleRewardsByPlayerCount = true;
        [SerializeField] private Transform dropPosition;

        private void Awake()
        {
            if (!combatSquad) combatSquad = GetComponent<CombatSquad>();
            if (!dropPosition) dropPosition = transform;
            combatSquad.onDefeatedServer += DropRewards;
        }

        internal static BossGroup FindBossGroup(CharacterBody body) =>
            FindObjectsOfType<BossGroup>().FirstOrDefault(g => g.combatSquad && body.master && g.combatSquad.readOnlyMembersList.Contains(body.master));

        /// <summary>(players or 1) × (1 + bonus rewards) items of the drop tier, spread around the drop position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DropRewards()
        {
            var run = Run.instance;
            var count = (scaleRewardsByPlayerCount ? run.participatingPlayerCount : 1) * (1 + bonusRewardCount);
            var list = run.DropList(dropTier);
            for (var i = 0; i < count && list.Count > 0; i++)
            {
                var dir = Quaternion.AngleAxis(360f * i / count, Vector3.up) * Vector3.forward;
                PickupDropletController.CreatePickupDroplet(new UniquePickup(list[run.stageRng.RangeInt(0, list.Count)]), dropPosition.position + Vector3.up * 3f, Vector3.up * 20f + dir * 10f, false, false);
            }
        }
    }

    public class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance { get; private set; }
        public int karma;
        public bool karmaEnabled = true;
        private void Awake() => instance = this;
        public bool IsKarmaEnabled() => karmaEnabled;
        public int GetEffectiveKarma() => karma;
    }

    /// <summary>Mithrix's own super armor: each hit taken while karma allows arms it for two seconds.</summary>
    public class BrotherSuperArmorController : MonoBehaviour
    {
        [SerializeField] internal BuffDef buffToApply;
        [SerializeField] internal int requiredKarma = 1;
        [SerializeField] internal GameObject applicationEffectPrefab;
        [SerializeField] internal CharacterBody body;

        private void Awake() => GlobalEventManager.onServerDamageDealt += OnDamageDealtServer;
        private void OnDestroy() => GlobalEventManager.onServerDamageDealt -= OnDamageDealtServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDamageDealtServer(DamageReport damageReport)
        {
            var karma = KarmaManager.instance;
            if (damageReport.victimBody != body || !karma || karma.GetEffectiveKarma() < requiredKarma || body.HasBuff(buffToApply)) return;
            body.AddTimedBuff(buffToApply, 2f);
            EffectManager.SpawnEffect(applicationEffectPrefab, new EffectData { origin = body.corePosition, rootObject = body.gameObject }, true);
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public GameObject rootObject;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        /// <summary>
        /// Only writes a console line in this stub, where the game spawns the effect prefab; the
        /// transmit argument is ignored.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) =>
            Console.WriteLine("[Effect] " + effectPrefab.name + " at " + effectData.origin + (effectData.rootObject ? " on " + effectData.rootObject.name : ""));
    }
}
