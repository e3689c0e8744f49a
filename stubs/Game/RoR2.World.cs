// Stand-in for the game's world: spawn cards and directors, the run and the stage, the
// teleporter event, interactables and shops, the Shrine of Halcyon, pickups and chat.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    /// <summary>
    /// Runs a small offline run in which Run.Begin builds the per-tier drop lists that
    /// ShopTerminalBehavior draws from, and Stage.Begin and SceneDirector.PopulateScene raise the
    /// global stage and scene events. TeleporterInteraction has its boss director buy boss cards
    /// from monster credit, then finishes once it is charged and its boss squad is cleared, and at
    /// that point it picks the next scene. Every spawn passes through DirectorCore.TrySpawnObject
    /// and a card's DoSpawn, and every random choice in this file draws from Run.instance.stageRng,
    /// so the order of calls shapes the results.
    /// </summary>
    public enum CostTypeIndex { None, Money, LunarCoin, WhiteItem, GreenItem, RedItem, BossItem }
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public struct LayerIndex
    {
        public LayerMask mask;
        public static readonly LayerIndex world = new LayerIndex { mask = new LayerMask { value = LayerMask.GetMask("World") } };
    }

    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public bool success;
            public GameObject spawnedInstance;
        }

        public GameObject prefab;
        public int directorCreditCost;

        public virtual SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            var go = Instantiate(prefab, position, rotation);
            return new SpawnResult { success = true, spawnedInstance = go };
        }
    }

    public class InteractableSpawnCard : SpawnCard { }

    /// <summary>Spawns a master of its prefab with a body at the spot.</summary>
    public class CharacterSpawnCard : SpawnCard
    {
        public override SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            var result = base.DoSpawn(position, rotation, directorSpawnRequest);
            var master = result.spawnedInstance.GetComponent<CharacterMaster>();
            if (directorSpawnRequest?.teamIndexOverride != null) master.teamIndex = directorSpawnRequest.teamIndexOverride.Value;
            master.SpawnBody(position, rotation);
            return result;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public SpawnCard GetSpawnCard() => spawnCard;
        /// <summary>
        /// Only a missing spawn card makes a card unavailable here, while the game also checks the
        /// card's unlockable requirements.
        /// </summary>
        public bool IsAvailable() => spawnCard;
        public int cost => spawnCard.directorCreditCost;
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, Random }
        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3 position;
        public float minDistance;
        public float maxDistance;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        private void Awake() => instance = this;

        /// <summary>Places the card by its rule on the flat ground and spawns it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            // Placement here comes from the rule alone and lands on flat ground at
            // Physics.groundHeight, with Random meaning a 200-unit square around the origin. The
            // game instead chooses among the stage's node graph nodes, where a spawn can find no
            // place and fail.
            var rule = directorSpawnRequest.placementRule;
            var rng = directorSpawnRequest.rng;
            var center = rule.spawnOnTarget ? rule.spawnOnTarget.position : rule.position;
            var position = center;
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate)
            {
                var dir = Quaternion.AngleAxis(rng.RangeFloat(0f, 360f), Vector3.up) * Vector3.forward;
                position = center + dir * rng.RangeFloat(rule.minDistance, Mathf.Max(rule.minDistance, rule.maxDistance));
                position.y = Physics.groundHeight;
            }
            else if (rule.placementMode == DirectorPlacementRule.PlacementMode.Random)
                position = new Vector3(rng.RangeFloat(-100f, 100f), Physics.groundHeight, rng.RangeFloat(-100f, 100f));
            var result = directorSpawnRequest.spawnCard.DoSpawn(position, Quaternion.identity, directorSpawnRequest);
            directorSpawnRequest.onSpawnedServer?.Invoke(result);
            return result.spawnedInstance;
        }
    }

    public class CombatDirector : MonoBehaviour
    {
        public float monsterCredit;
        public CombatSquad combatSquad;
        public UnityEvent<GameObject> onSpawnedServer = new UnityEvent<GameObject>();
        [SerializeField] internal WeightedSelection<DirectorCard> monsterCardsSelection;
        private DirectorCard currentMonsterCard;

        private WeightedSelection<DirectorCard> GetFinalMonsterCardSelection() => monsterCardsSelection;

        /// <summary>Picks the boss card with the stage rng; a non-champion pick is a Horde of Many.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNextSpawnAsBoss() => currentMonsterCard = GetFinalMonsterCardSelection().Evaluate(Run.instance.stageRng.nextNormalizedFloat);

        public void OverrideCurrentMonsterCard(DirectorCard overrideMonsterCard) => currentMonsterCard = overrideMonsterCard;

        /// <summary>The teleporter's wave: the boss card, spawned while the credit lasts.</summary>
        internal void SpawnBossWave()
        {
            SetNextSpawnAsBoss();
            while (currentMonsterCard != null && monsterCredit >= currentMonsterCard.cost && Spawn(currentMonsterCard, null, true))
                monsterCredit -= currentMonsterCard.cost;
        }

        /// <summary>One monster of the card near the director, into its squad, raising onSpawnedServer.</summary>
        internal GameObject Spawn(DirectorCard card, EquipmentDef eliteEquipment, bool boss)
        {
            var request = new DirectorSpawnRequest(card.spawnCard, new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                spawnOnTarget = transform,
                minDistance = 10f,
                maxDistance = 40f,
            }, Run.instance.stageRng) { teamIndexOverride = TeamIndex.Monster };
            var go = DirectorCore.instance.TrySpawnObject(request);
            if (!go) return null;
            var master = go.GetComponent<CharacterMaster>();
            master.isBoss = boss;
            if (eliteEquipment) master.inventory.SetEquipmentIndex(eliteEquipment.equipmentIndex);
            if (combatSquad) combatSquad.AddMember(master);
            onSpawnedServer.Invoke(go);
            return go;
        }
    }

    /// <summary>Spawns the Shrine of Descent before the scene is populated.</summary>
    public class DLC4SacrificeZoneSpawner : MonoBehaviour
    {
        public InteractableSpawnCard spawnCard;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnPrePopulateSceneServer(SceneDirector sceneDirector) =>
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(spawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, Run.instance.stageRng));
    }

    public class SceneDirector : MonoBehaviour
    {
        public static Action<SceneDirector> onPostPopulateSceneServer;

        /// <summary>Pre-population, the scene's interactables and map characters, then the event.</summary>
        internal void PopulateScene(SceneDef scene)
        {
            foreach (var spawner in FindObjectsOfType<DLC4SacrificeZoneSpawner>()) spawner.OnPrePopulateSceneServer(this);
            GameContent.PopulateScene(scene.cachedName);
            onPostPopulateSceneServer?.Invoke(this);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static Action<Stage> onStageStartGlobal;
        public static Action<Stage> onServerStageBegin;
        public SceneDef sceneDef;

        internal void Begin()
        {
            instance = this;
            onStageStartGlobal?.Invoke(this);
            onServerStageBegin?.Invoke(this);
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static Action<Run> onRunStartGlobal;
        public ulong seed;
        public Xoroshiro128Plus stageRng;
        public int stageClearCount;
        public SceneDef nextStageScene;
        public List<PickupIndex> availableTier1DropList, availableTier2DropList, availableTier3DropList, availableBossDropList;

        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;

        internal void Begin()
        {
            instance = this;
            List<PickupIndex> Tier(ItemTier t) => GameContent.items.Where(d => d.tier == t).Select(d => PickupCatalog.FindPickupIndex(d.itemIndex)).ToList();
            availableTier1DropList = Tier(ItemTier.Tier1);
            availableTier2DropList = Tier(ItemTier.Tier2);
            availableTier3DropList = Tier(ItemTier.Tier3);
            availableBossDropList = Tier(ItemTier.Boss);
            onRunStartGlobal?.Invoke(this);
        }

        internal List<PickupIndex> DropList(ItemTier tier) => tier switch
        {
            ItemTier.Tier1 => availableTier1DropList,
            ItemTier.Tier2 => availableTier2DropList,
            ItemTier.Tier3 => availableTier3DropList,
            _ => availableBossDropList,
        };

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class TeleporterInteraction : MonoBehaviour, IInteractable
    {
        public enum ActivationState { Idle, Charging, Charged, Finished }

        public static TeleporterInteraction instance { get; private set; }
        public static Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public BossGroup bossGroup;
        public CombatDirector bossDirector;
        public float chargeDuration = 30f;
        public float bossCredit = 600f;
        public bool shouldAttemptToSpawnShopPortal;
        public ActivationState activationState;
        private float chargeTime;
        private int shrineBonusStacks;
        private bool monstersCleared;

        public bool isIdle => activationState == ActivationState.Idle;
        public bool isCharged => activationState >= ActivationState.Charged;

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            shouldAttemptToSpawnShopPortal = Run.instance.stageRng.nextNormalizedFloat < 0.375f;
            bossGroup.combatSquad.onDefeatedServer += () => monstersCleared = true;
        }

        /// <summary>A Shrine of the Mountain: one more bonus reward and one more boss.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddShrineStack()
        {
            shrineBonusStacks++;
            bossGroup.bonusRewardCount++;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            if (!isIdle) return;
            activationState = ActivationState.Charging;
            onTeleporterBeginChargingGlobal?.Invoke(this);
            bossDirector.monsterCredit = bossCredit * (1 + shrineBonusStacks);
            bossDirector.SpawnBossWave();
        }

        private void FixedUpdate()
        {
            if (activationState == ActivationState.Charging && (chargeTime += Time.fixedDeltaTime) >= chargeDuration)
            {
                activationState = ActivationState.Charged;
                onTeleporterChargedGlobal?.Invoke(this);
            }
            if (activationState != ActivationState.Charged || !monstersCleared) return;
            activationState = ActivationState.Finished;
            if (shouldAttemptToSpawnShopPortal) new GameObject("PortalShop").transform.position = transform.position + new Vector3(8f, 0f, 0f);
            var run = Run.instance;
            run.nextStageScene = Stage.instance.sceneDef.NextStagePool(run.stageClearCount + 1 >= 5)?.Pick(run.stageRng);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public CostTypeIndex costType;
        public int cost;
        public bool available = true;

        public int Networkcost { get => cost; set => cost = value; }

        /// <summary>
        /// Awake does nothing here, so the cost stays as set, while in the game Awake scales a
        /// money cost by the run's difficulty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        public void SetAvailable(bool newAvailable) => available = newAvailable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
    }

    /// <summary>A printer's offer: an item of its tier from the run's drop list.</summary>
    public class ShopTerminalBehavior : MonoBehaviour
    {
        public ItemTier itemTier;
        private PickupIndex pickupIndex = PickupIndex.none;

        private void Start() => GenerateNewPickupServer();
        public PickupIndex CurrentPickupIndex() => pickupIndex;
        public void SetPickupIndex(PickupIndex newPickupIndex) => pickupIndex = newPickupIndex;

        public void GenerateNewPickupServer()
        {
            var list = Run.instance.DropList(itemTier);
            pickupIndex = list[Run.instance.stageRng.RangeInt(0, list.Count)];
        }
    }

    /// <summary>Used by a player, its directors spawn Halcyonites: the activation one a Gilded one.</summary>
    public class HalcyoniteShrineInteractable : MonoBehaviour, IInteractable
    {
        [SerializeField] internal CombatDirector combatDirector;
        [SerializeField] internal CombatDirector activationDirector;
        public DirectorCard monsterCard;
        private bool activated;

        /// <summary>The shrine's directors stand ready: they spawn nothing until a player uses it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        public void OnInteractionBegin(Interactor activator)
        {
            if (activated) return;
            activated = true;
            combatDirector.Spawn(monsterCard, null, false);
            activationDirector.Spawn(monsterCard, DLC2Content.Equipment.EliteAurelioniteEquipment, false);
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public enum PickupArtifactFlag { NONE, COMMAND }

        public struct CreatePickupInfo
        {
            public PickupIndex pickupIndex;
            public Vector3 position;
            public Quaternion rotation;
            public PickupArtifactFlag artifactFlag;
        }

        public PickupIndex pickupIndex;
        public bool isCommandCube;

        /// <summary>Leaves a pickup object on the ground: a command cube when the artifact flag is COMMAND.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo)
        {
            var command = createPickupInfo.artifactFlag == PickupArtifactFlag.COMMAND;
            var prefab = (GameObject)GameContent.Assets[command ? "RoR2/Base/Command/CommandCube.prefab" : "RoR2/Base/Common/GenericPickup.prefab"];
            var pickup = Instantiate(prefab, createPickupInfo.position, createPickupInfo.rotation).GetComponent<GenericPickupController>();
            pickup.pickupIndex = createPickupInfo.pickupIndex;
            return pickup;
        }
    }

    public static class PickupDropletController
    {
        /// <summary>The droplet lands at once on the ground below, a short way along its horizontal velocity.</summary>
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            pickupInfo.position = position + new Vector3(velocity.x, 0f, velocity.z) * 0.25f;
            if (Physics.Raycast(pickupInfo.position, Vector3.down, out var hit, 1000f, LayerIndex.world.mask)) pickupInfo.position = hit.point;
            GenericPickupController.CreatePickup(ref pickupInfo);
        }

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isTemporary, bool isDuplicated) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickupIndex = pickup.pickupIndex, rotation = Quaternion.identity }, position, velocity);
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["BROTHER_DIALOGUE_FORMAT"] = "<color=#c6d5ff><size=120%>Mithrix: {0}</color></size>",
        };

        public static string GetString(string token) => strings.TryGetValue(token, out var s) ? s : token;
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();

        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() => Language.GetString(baseToken);
        }

        /// <summary>
        /// Messages are only kept in log and printed to the console here, while the game sends them
        /// over the network to every client.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            var text = message.ConstructChatString();
            log.Add(text);
            Console.WriteLine("[Chat] " + text);
        }
    }
}
