/*
 * AlloyEncounters
 * - Stage 2 (any loop): unkillable Overloading Alloy Hunter spawns with the teleporter and is
 *   removed once the teleporter has finished and its boss is dead.
 * - Conduit Canyon: alloy hunter drops Faulty Conductor + Polylute.
 * - Siren's Call: the teleporter always needs the Alloy Worship Unit; the Overloading Alloy
 *   Hunter is a normal boss (kill it for a reward); no Shrine of Descent.
 * - Worship Unit: red drops after its death become Legendary while Quality is installed. 2x damage.
 *
 * Hunter vs Worship combat: each master is given an AlloyMarker when it spawns. A Harmony
 * postfix on RecalculateStats scales damage by the marker multiplier (this catches
 * item-driven recalcs), invulnerable hunters cannot be damaged or killed, TrueKill is
 * blocked, and hunter bodies are made immune to executes and void death.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace AlloyEncounters
{
    /// <summary>
    /// Plugin entry point whose Awake wires everything up front: config bindings, asynchronous
    /// asset loads, catalog lookups on game load, Harmony patches and global game events. After
    /// that, all behaviour runs from those callbacks. The static fields below are shared by the
    /// patches and the coroutines, and they stay at their defaults until the loads and catalog
    /// lookups complete.
    /// </summary>
    [BepInPlugin("custom.AlloyEncounters", "AlloyEncounters", "1.1.0")]
    [BepInDependency(QualityGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class AlloyEncountersPlugin : BaseUnityPlugin
    {
        public const string QualityGUID = "com.Gorakh.ItemQualities";
        private const string SirenScene = "shipgraveyard";
        private const string ConduitScene = "conduitcanyon";

        internal static AlloyEncountersPlugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Stage2Hunter;
        internal static ConfigEntry<bool> Stage2ApplyOnLoops;
        internal static ConfigEntry<bool> SirenForceTeleporter;
        internal static ConfigEntry<bool> SirenWorshipRequired;
        internal static ConfigEntry<bool> SirenForceSolusBoss;
        internal static ConfigEntry<bool> SirenHunter;
        internal static ConfigEntry<bool> SirenChat;
        internal static ConfigEntry<bool> SirenDisableDescent;
        internal static ConfigEntry<float> SirenHunterFallbackSeconds;
        internal static ConfigEntry<bool> SirenHunterInvulnerable;
        internal static ConfigEntry<string> DescentCardNames;
        internal static ConfigEntry<float> WorshipDamageMult;
        internal static ConfigEntry<float> ConduitHunterHpMult;
        internal static ConfigEntry<float> SirenHunterHpMult;
        internal static ConfigEntry<float> Stage2HunterDamageMult;
        internal static ConfigEntry<float> ConduitHunterDamageMult;
        internal static ConfigEntry<float> SirenHunterDamageMult;
        internal static ConfigEntry<bool> Stage2Chat;
        internal static ConfigEntry<string> Stage2ChatText;
        /// <summary>
        /// Open-instance delegate to the non-public damage setter on CharacterBody. It stays null
        /// if the setter is not found, and in that case every damage multiplier in this class
        /// silently has no effect.
        /// </summary>
        private static Action<CharacterBody, float> setDamage;
        internal static ConfigEntry<bool> ConduitDrops;
        internal static ConfigEntry<bool> SirenDrops;
        internal static ConfigEntry<bool> WorshipDrops;
        internal static ConfigEntry<bool> WorshipLegendaryReds;
        internal static ConfigEntry<float> RedConversionWindow;
        internal static ConfigEntry<int> RedConversionCount;

        /// <summary>
        /// Filled in by the asynchronous loads in Awake, so they are null until those complete;
        /// SpawnHunter and the boss override both check for that.
        /// </summary>
        private static CharacterSpawnCard hunterCard;
        private static CharacterSpawnCard solusControlCard;
        /// <summary>
        /// BodyIndex.None until RoR2Application.onLoad resolves them; the checks in OnBodyStart
        /// also test for None so nothing matches before then.
        /// </summary>
        private static BodyIndex hunterBody = BodyIndex.None;
        private static BodyIndex worshipBody = BodyIndex.None;
        private static BodyIndex solusControlBody = BodyIndex.None;
        /// <summary>
        /// Time.time at which the red-conversion window closes. The initial -1 keeps the window
        /// shut, because Time.time is never below it; the window opens only when a Worship Unit
        /// with a marker dies.
        /// </summary>
        private static float redWindowEnd = -1f;
        /// <summary>
        /// Remaining red pickups to convert in the current window; reaching zero also closes the
        /// window early.
        /// </summary>
        private static int redConversionsLeft;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Stage2Hunter = Config.Bind("Stage2", "InvincibleOverloadingHunter", true, "Spawn one unkillable Overloading Alloy Hunter when any stage 2 teleporter starts. It is despawned once the teleporter finishes and its boss is dead.");
            Stage2ApplyOnLoops = Config.Bind("Stage2", "ApplyOnLoops", true, "Also apply on stage 2 of later loops (stage 7, 12, ...).");

            SirenForceTeleporter = Config.Bind("SirensCall", "WorshipUnitActivatesTeleporter", true, "Spawning the Alloy Worship Unit forces the teleporter to activate.");
            SirenWorshipRequired = Config.Bind("SirensCall", "WorshipUnitRequiredForTeleporter", true, "The Alloy Worship Unit must be killed before the teleporter can finish.");
            SirenForceSolusBoss = Config.Bind("SirensCall", "ForceSolusControlUnitBoss", true, "The teleporter boss is always Solus Control Units, even during family events.");
            SirenHunter = Config.Bind("SirensCall", "OverloadingHunterBoss", true, "Spawn an Overloading Alloy Hunter as an extra teleporter boss. It is unkillable until all Solus Control Units are dead.");
            SirenHunterInvulnerable = Config.Bind("SirensCall", "HunterInvulnerableUntilSolusDead", false, "If true, the Siren's Call hunter cannot be damaged until all Solus Control Units are dead. If false, it is a normal teleporter boss from the start.");
            SirenHunterFallbackSeconds = Config.Bind("SirensCall", "HunterVulnerableFallbackSeconds", 60f, "If no Solus Control Unit has spawned after this many seconds, the hunter becomes vulnerable anyway.");
            SirenChat = Config.Bind("SirensCall", "SirenChatMessage", true, "Broadcast 'Siren: Awoooooooooo' when the teleporter activates.");
            SirenDisableDescent = Config.Bind("SirensCall", "DisableShrineOfDescent", true, "Prevent the Shrine of Descent from spawning on Siren's Call.");
            DescentCardNames = Config.Bind("SirensCall", "DescentSpawnCardNames", "Descent,Descend", "Comma-separated name fragments of spawn cards blocked on Siren's Call when DisableShrineOfDescent is on.");

            WorshipDamageMult = Config.Bind("Stats", "WorshipUnitDamageMultiplier", 2f, "Damage multiplier for the Alloy Worship Unit.");
            ConduitHunterHpMult = Config.Bind("Stats", "ConduitCanyonHunterHealthMultiplier", 2f, "Health multiplier for the Alloy Hunter in Conduit Canyon.");
            SirenHunterHpMult = Config.Bind("Stats", "SirensCallHunterHealthMultiplier", 2f, "Health multiplier for the Overloading Alloy Hunter on Siren's Call.");
            Stage2HunterDamageMult = Config.Bind("Stats", "Stage2AmbushHunterDamageMultiplier", 1f, "Damage multiplier for the stage 2 ambush Overloading Alloy Hunter (1 = unchanged).");
            ConduitHunterDamageMult = Config.Bind("Stats", "ConduitCanyonHunterDamageMultiplier", 1f, "Damage multiplier for the Alloy Hunter in Conduit Canyon (1 = unchanged).");
            SirenHunterDamageMult = Config.Bind("Stats", "SirensCallHunterDamageMultiplier", 1f, "Damage multiplier for the Overloading Alloy Hunter on Siren's Call (1 = unchanged).");

            Stage2Chat = Config.Bind("Stage2", "AmbushChatMessage", true, "Broadcast a chat message in Mithrix's dialogue style when the stage 2 ambush hunter spawns.");
            Stage2ChatText = Config.Bind("Stage2", "AmbushChatText", "Awooooo", "Text of the stage 2 ambush message (shown as 'Siren: <text>').");

            ConduitDrops = Config.Bind("Drops", "ConduitCanyonHunterDrops", true, "Conduit Canyon Alloy Hunter drops Faulty Conductor (Epic with Quality) + Polylute.");
            SirenDrops = Config.Bind("Drops", "SirensCallHunterDrops", true, "Siren's Call Overloading Alloy Hunter drops Faulty Conductor (Legendary with Quality) + Polylute + Unstable Tesla Coil + Silence Between Two Strikes.");
            WorshipDrops = Config.Bind("Drops", "WorshipUnitDropsEmpathyCores", true, "Alloy Worship Unit drops Empathy Cores (Legendary with Quality).");
            WorshipLegendaryReds = Config.Bind("Drops", "WorshipUnitRedsLegendary", true, "With Quality installed, red items dropped when the Alloy Worship Unit dies become Legendary.");
            RedConversionWindow = Config.Bind("Drops", "RedConversionWindowSeconds", 30f, "How long after the Worship Unit dies its red reward drops are converted.");
            RedConversionCount = Config.Bind("Drops", "RedConversionCount", 0, "How many red drops to convert. 0 = one per player (matches the vanilla reward count).");

            // The callbacks just store the result; nothing waits on them, so a spawn requested
            // before loading finishes finds a null card and bails out.
            Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/DLC3/VultureHunter/cscVultureHunter.asset").Completed += h => hunterCard = h.Result;
            Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset").Completed += h => solusControlCard = h.Result;
            // Body indices only exist once the BodyCatalog is built, which is why they are
            // resolved on load rather than in Awake.
            RoR2Application.onLoad += () =>
            {
                hunterBody = BodyCatalog.FindBodyIndex("VultureHunterBody");
                worshipBody = BodyCatalog.FindBodyIndex("SuperRoboBallBossBody");
                solusControlBody = BodyCatalog.FindBodyIndex("RoboBallBossBody");
            };

            var harmony = new Harmony("custom.AlloyEncounters");
            var dmgSetter = AccessTools.PropertySetter(typeof(CharacterBody), "damage");
            if (dmgSetter != null)
            {
                // A typed delegate avoids reflection cost on every RecalculateStats call; if
                // binding fails, the fallback still works but goes through MethodInfo.Invoke each
                // time.
                try { setDamage = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), dmgSetter); }
                catch { setDamage = (body, v) => dmgSetter.Invoke(body, new object[] { v }); }
            }
            // The postfix runs after the game has finished computing the body's stats, so the
            // marker multiplier is layered over the computed damage on every recalculation.
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), postfix: new HarmonyMethod(typeof(AlloyEncountersPlugin), nameof(RecalculateStatsPostfix)));
            // The same prefix covers every overload of the two damage entry points and Suicide, so
            // a marked invulnerable body can be neither hurt nor made to kill itself through them.
            PatchPrefix(harmony, typeof(HealthComponent), "TakeDamage", nameof(BlockDamagePrefix));
            PatchPrefix(harmony, typeof(HealthComponent), "TakeDamageProcess", nameof(BlockDamagePrefix));
            PatchPrefix(harmony, typeof(HealthComponent), "Suicide", nameof(BlockDamagePrefix));
            // All overloads named TrueKill are patched, because the loop matches by name rather
            // than by signature.
            foreach (var m in typeof(CharacterMaster).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (m.Name == "TrueKill") harmony.Patch(m, prefix: new HarmonyMethod(typeof(AlloyEncountersPlugin), nameof(BlockTrueKillPrefix)));
            }
            harmony.Patch(AccessTools.Method(typeof(CombatDirector), nameof(CombatDirector.SetNextSpawnAsBoss)), postfix: new HarmonyMethod(typeof(AlloyEncountersPlugin), nameof(SetNextSpawnAsBossPostfix)));
            harmony.Patch(AccessTools.Method(typeof(GenericPickupController), nameof(GenericPickupController.CreatePickup)), prefix: new HarmonyMethod(typeof(AlloyEncountersPlugin), nameof(CreatePickupPrefix)));
            // The shrine spawner method is looked up by name and patched only if it exists, so
            // Awake does not fail when that type lacks the method.
            var shrineSpawner = AccessTools.Method(typeof(DLC4SacrificeZoneSpawner), "OnPrePopulateSceneServer");
            if (shrineSpawner != null) harmony.Patch(shrineSpawner, prefix: new HarmonyMethod(typeof(AlloyEncountersPlugin), nameof(SacrificeZonePrefix)));
            harmony.Patch(AccessTools.Method(typeof(DirectorCore), nameof(DirectorCore.TrySpawnObject)), prefix: new HarmonyMethod(typeof(AlloyEncountersPlugin), nameof(TrySpawnObjectPrefix)));

            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnTeleporterBeginCharging;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeath;
        }

        /// <summary>
        /// Patches every method of the given name, public or not, including overloads, with the
        /// named static prefix from this class; a name with no match patches nothing and raises no
        /// error.
        /// </summary>
        private static void PatchPrefix(Harmony h, Type t, string name, string prefix)
        {
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (m.Name == name) h.Patch(m, prefix: new HarmonyMethod(typeof(AlloyEncountersPlugin), prefix));
            }
        }

        /// <summary>
        /// Returns an empty string when no scene definition is current, so every scene comparison
        /// in this class then fails and no scene-specific behaviour triggers.
        /// </summary>
        private static string SceneName()
        {
            var scene = SceneCatalog.mostRecentSceneDef;
            return scene ? scene.cachedName : string.Empty;
        }

        /// <summary>
        /// Checked against the loaded plugin table on each call rather than cached.
        /// </summary>
        private static bool QualityInstalled => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(QualityGUID);

        /// <summary>
        /// Resolves the quality variant of a pickup through reflection, so there is no hard
        /// reference to the optional plugin. The integer tier is converted to that plugin's enum
        /// with Enum.ToObject. Any missing type or method, any exception, or a none pickup returns
        /// the input unchanged, so callers always get a usable index.
        /// </summary>
        private static PickupIndex ToQuality(PickupIndex idx, int tier)
        {
            if (!QualityInstalled || idx == PickupIndex.none) return idx;
            try
            {
                var catalog = Type.GetType("ItemQualities.QualityCatalog, ItemQualities");
                var tierType = Type.GetType("ItemQualities.QualityTier, ItemQualities");
                if (catalog == null || tierType == null) return idx;
                var m = catalog.GetMethod("GetPickupIndexOfQuality", new[] { typeof(PickupIndex), tierType });
                if (m == null) return idx;
                return (PickupIndex)m.Invoke(null, new object[] { idx, Enum.ToObject(tierType, tier) });
            }
            catch (Exception e) { Log.LogError(e); return idx; }
        }

        /// <summary>
        /// Unknown item names yield PickupIndex.none, which DropAll later filters out, so a renamed
        /// item just drops nothing.
        /// </summary>
        private static PickupIndex ItemPickup(string itemName)
        {
            var idx = ItemCatalog.FindItemIndex(itemName);
            return idx == ItemIndex.None ? PickupIndex.none : PickupCatalog.FindPickupIndex(idx);
        }

        private static PickupIndex EquipmentPickup(string name)
        {
            var idx = EquipmentCatalog.FindEquipmentIndex(name);
            return idx == EquipmentIndex.None ? PickupIndex.none : PickupCatalog.FindPickupIndex(idx);
        }

        /// <summary>
        /// Mutates the caller's list by removing none entries, then spreads the rest evenly around
        /// the up axis. For example, four pickups give a step of 90 degrees, so they fly out at 0,
        /// 90, 180 and 270 degrees. Each starts 2 units above pos with 20 upward and 8 outward
        /// velocity.
        /// </summary>
        private static void DropAll(List<PickupIndex> pickups, Vector3 pos)
        {
            pickups.RemoveAll(p => p == PickupIndex.none);
            if (pickups.Count == 0) return;
            var step = 360f / pickups.Count;
            for (var i = 0; i < pickups.Count; i++)
            {
                var dir = Quaternion.AngleAxis(step * i, Vector3.up) * Vector3.forward;
                PickupDropletController.CreatePickupDroplet(new UniquePickup(pickups[i]), pos + Vector3.up * 2f, Vector3.up * 20f + dir * 8f, false, false);
            }
        }

        // Each boost stack adds 10%; growing the stack multiplies the current total evenly.
        private static void MultiplyStat(Inventory inv, ItemDef boostItem, float mult)
        {
            // Multipliers of 1 or less are ignored, so this can only raise a stat.
            if (!inv || !boostItem || mult <= 1f) return;
            var count = inv.GetItemCountPermanent(boostItem);
            var currentMult = 1f + 0.1f * count;
            // The extra stacks are rounded to whole 10% steps so the new total equals the old
            // total times mult. With 5 existing stacks (1.5x) and mult 2, extra = round((3.0 -
            // 1.5) * 10) = 15, giving 20 stacks, which is 3.0x.
            var extra = Mathf.RoundToInt((currentMult * mult - currentMult) * 10f);
            if (extra > 0) inv.GiveItemPermanent(boostItem, extra);
        }

        /// <summary>
        /// Only bodies whose master carries an AlloyMarker are touched.
        /// </summary>
        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (setDamage == null || !__instance || !__instance.master) return;
            var marker = __instance.master.GetComponent<AlloyMarker>();
            // A multiplier of 0 or one within 0.0001 of 1 leaves damage alone, so a configured
            // damage multiplier of 0 means unchanged rather than no damage.
            if (marker && marker.damageMult > 0f && Mathf.Abs(marker.damageMult - 1f) > 0.0001f)
            {
                setDamage(__instance, __instance.damage * marker.damageMult);
            }
        }

        /// <summary>
        /// Stores the clamped multiplier on the marker, then forces an immediate recalculation so
        /// the current body picks it up without waiting for the next stat change. If the master has
        /// no body yet, the postfix applies the multiplier when that body first recalculates.
        /// </summary>
        private static void SetDamageMult(CharacterMaster master, AlloyMarker marker, float mult)
        {
            if (!marker) return;
            marker.damageMult = Mathf.Max(0f, mult);
            var body = master ? master.GetBody() : null;
            if (body) body.RecalculateStats();
        }

        /// <summary>
        /// Makes the master an elite of the Lightning definition by giving it the elite equipment,
        /// then copies that elite's health and damage coefficients as boost-item stacks of 10%
        /// each. For instance, a coefficient of 4 would give round(3 * 10) = 30 stacks, which is
        /// +300%.
        /// </summary>
        private static void ApplyOverloading(Inventory inv)
        {
            var lightning = RoR2Content.Elites.Lightning;
            if (!inv || !lightning || !lightning.eliteEquipmentDef) return;
            inv.SetEquipmentIndex(lightning.eliteEquipmentDef.equipmentIndex);
            var hpExtra = Mathf.RoundToInt((lightning.healthBoostCoefficient - 1f) * 10f);
            var dmgExtra = Mathf.RoundToInt((lightning.damageBoostCoefficient - 1f) * 10f);
            if (hpExtra > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostHp, hpExtra);
            if (dmgExtra > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostDamage, dmgExtra);
        }

        private static AlloyMarker MarkerOf(CharacterMaster master) => master ? master.GetComponent<AlloyMarker>() : null;

        /// <summary>
        /// Resolves a marker from a body GameObject via its CharacterBody and master; bodies
        /// without a master never count as marked.
        /// </summary>
        private static AlloyMarker MarkerOfBodyObject(GameObject bodyObj)
        {
            if (!bodyObj) return null;
            var body = bodyObj.GetComponent<CharacterBody>();
            return body && body.master ? body.master.GetComponent<AlloyMarker>() : null;
        }

        /// <summary>
        /// The body is destroyed before the master's networked object so no orphaned body is left
        /// in the scene; errors are logged rather than thrown into the calling coroutine.
        /// </summary>
        private static void Despawn(CharacterMaster master)
        {
            if (!master) return;
            try
            {
                master.DestroyBody();
                NetworkServer.Destroy(master.gameObject);
            }
            catch (Exception e) { Log.LogError(e); }
        }

        // ---------- invulnerability ----------

        private static bool BlockDamagePrefix(HealthComponent __instance)
        {
            if (!__instance) return true;
            var marker = MarkerOfBodyObject(__instance.gameObject);
            return !(marker && marker.invulnerable);
        }

        /// <summary>
        /// Same rule as BlockDamagePrefix, applied at the master level so a forced kill cannot
        /// bypass health-based protection.
        /// </summary>
        private static bool BlockTrueKillPrefix(CharacterMaster __instance)
        {
            var marker = MarkerOf(__instance);
            return !(marker && marker.invulnerable);
        }

        /// <summary>
        /// Adds the flags with OR so any flags the body already has are kept.
        /// </summary>
        private static void ProtectBody(CharacterBody body)
        {
            if (!body) return;
            body.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes | CharacterBody.BodyFlags.ImmuneToVoidDeath;
        }

        // ---------- spawning ----------

        private static void SpawnHunter(TeleporterInteraction tp, AlloyMarker.Kind kind, Action<CharacterMaster> onReady)
        {
            if (!hunterCard || !DirectorCore.instance)
            {
                Log.LogError("Alloy Hunter spawn card not loaded.");
                return;
            }
            // Approximate placement searches around the teleporter between 15 and 60 units away.
            // ignoreTeamMemberLimit lets the hunter appear even when the monster team is at its
            // cap, and the RNG is seeded from the stage RNG.
            var request = new DirectorSpawnRequest(
                hunterCard,
                new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    spawnOnTarget = tp.transform,
                    position = tp.transform.position,
                    minDistance = 15f,
                    maxDistance = 60f
                },
                new Xoroshiro128Plus(Run.instance.stageRng.nextUlong))
            { teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
            request.onSpawnedServer = result =>
            {
                if (!result.success || !result.spawnedInstance) return;
                var master = result.spawnedInstance.GetComponent<CharacterMaster>();
                if (!master) return;
                var marker = master.gameObject.AddComponent<AlloyMarker>();
                marker.kind = kind;
                // The stage 2 ambush hunter is always invulnerable; the Siren's Call hunter is
                // invulnerable only when the config asks for it.
                marker.invulnerable = kind == AlloyMarker.Kind.Stage2Hunter || SirenHunterInvulnerable.Value;
                ApplyOverloading(master.inventory);
                // Only the Siren's Call hunter gets the health multiplier; the ambush hunter keeps
                // the elite health alone.
                if (kind == AlloyMarker.Kind.SirenHunter) MultiplyStat(master.inventory, RoR2Content.Items.BoostHp, SirenHunterHpMult.Value);
                SetDamageMult(master, marker, kind == AlloyMarker.Kind.SirenHunter ? SirenHunterDamageMult.Value : Stage2HunterDamageMult.Value);
                marker.statsApplied = true;
                var body = master.GetBody();
                if (body) ProtectBody(body);
                // Subscribing to onBodyStart repeats the immunity flags on any later body this
                // master gets, because the flags live on the body, not the master.
                master.onBodyStart += ProtectBody;
                onReady?.Invoke(master);
            };
            var go = DirectorCore.instance.TrySpawnObject(request);
            if (!go) Log.LogWarning("Failed to place Alloy Hunter (" + kind + ").");
        }

        // ---------- teleporter ----------

        private void OnTeleporterBeginCharging(TeleporterInteraction tp)
        {
            if (!NetworkServer.active || !tp || !Run.instance) return;
            try
            {
                var stage = Run.instance.stageClearCount;
                // stageClearCount is 1 on the second stage, so stage % 5 == 1 picks the second
                // stage of each loop. For example, 6 cleared stages gives 6 % 5 = 1, which
                // qualifies only when loop application is on; 0 or 2 never qualify.
                var ambush = stage % 5 == 1 && (stage == 1 || Stage2ApplyOnLoops.Value);
                var scene = SceneName();

                if (Stage2Hunter.Value && ambush && scene != SirenScene)
                {
                    SpawnHunter(tp, AlloyMarker.Kind.Stage2Hunter, master =>
                    {
                        if (Stage2Chat.Value) BroadcastSiren(Stage2ChatText.Value);
                        StartCoroutine(Stage2Watcher(tp, master));
                    });
                }

                if (scene == SirenScene)
                {
                    if (SirenChat.Value) BroadcastSiren("Awoooooooooo");
                    if (SirenHunter.Value)
                    {
                        SpawnHunter(tp, AlloyMarker.Kind.SirenHunter, master =>
                        {
                            // Flagging the hunter as a boss happens before the watcher starts, and
                            // the watcher then joins it to the teleporter's boss squad.
                            master.isBoss = true;
                            StartCoroutine(SirenHunterWatcher(tp, master));
                        });
                    }
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Private fields reached by reflection; if either is not found, the helpers below become
        /// no-ops or report false instead of throwing.
        /// </summary>
        private static readonly FieldInfo monstersClearedField = AccessTools.Field(typeof(TeleporterInteraction), "monstersCleared");
        private static readonly FieldInfo defeatedServerField = AccessTools.Field(typeof(CombatSquad), "defeatedServer");
        /// <summary>
        /// Polls twice a second and despawns the ambush hunter once the teleporter is fully charged
        /// and its boss squad is missing or empty. It also ends if the hunter or teleporter is
        /// destroyed first, and Despawn then ignores a dead master.
        /// </summary>
        private IEnumerator Stage2Watcher(TeleporterInteraction tp, CharacterMaster master)
        {
            var wait = new WaitForSeconds(0.5f);
            while (master && tp)
            {
                var squad = tp.bossGroup ? tp.bossGroup.combatSquad : null;
                var bossDead = !squad || squad.memberCount == 0;
                if (tp.isCharged && bossDead) break;
                yield return wait;
            }
            Despawn(master);
        }

        /// <summary>
        /// Writing false keeps the teleporter treating its bosses as still alive, which is how the
        /// watchers hold off completion; exceptions are swallowed so a coroutine tick never aborts.
        /// </summary>
        private static void SetMonstersCleared(TeleporterInteraction tp, bool value)
        {
            try { if (tp && monstersClearedField != null) monstersClearedField.SetValue(tp, value); } catch { }
        }

        /// <summary>
        /// Any failure, a missing squad or a missing field reads as not defeated, which keeps the
        /// watchers holding the teleporter rather than releasing it early.
        /// </summary>
        private static bool SquadDefeated(CombatSquad squad)
        {
            try { return squad && defeatedServerField != null && (bool)defeatedServerField.GetValue(squad); }
            catch { return false; }
        }

        /// <summary>
        /// Tries three sources in order: the boss group's squad, the boss director's squad, then a
        /// CombatSquad component on the boss group. It returns null when none is available.
        /// </summary>
        private static CombatSquad TeleporterSquad(TeleporterInteraction tp)
        {
            if (!tp) return null;
            CombatSquad squad = null;
            try { if (tp.bossGroup) squad = tp.bossGroup.combatSquad; } catch { }
            if (!squad) { try { if (tp.bossDirector) squad = tp.bossDirector.combatSquad; } catch { } }
            if (!squad && tp.bossGroup) squad = tp.bossGroup.GetComponent<CombatSquad>();
            return squad;
        }

        /// <summary>
        /// Counts living bodies of the Solus Control Unit index on any non-player team, so allied
        /// units of the same body never delay the hunter's vulnerability.
        /// </summary>
        private static int CountAliveSolusControlUnits()
        {
            var count = 0;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body && body.bodyIndex == solusControlBody && body.healthComponent && body.healthComponent.alive && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Runs every 0.25 s for the Siren's Call hunter until it dies or it or the teleporter is
        /// destroyed. It has three jobs: joining the hunter to the boss squad, lifting
        /// invulnerability, and holding the teleporter's cleared flag false while the hunter lives.
        /// </summary>
        private IEnumerator SirenHunterWatcher(TeleporterInteraction tp, CharacterMaster master)
        {
            var wait = new WaitForSeconds(0.25f);
            var start = Time.time;
            var seenSolus = false;
            var added = false;
            while (master && tp)
            {
                var body = master.GetBody();
                if (body && body.healthComponent && !body.healthComponent.alive) break;
                var marker = MarkerOf(master);
                // The hunter is added only once the squad exists, has members and is not yet
                // defeated, so it joins the real boss wave. A failed AddMember still sets added so
                // the attempt is not repeated every tick.
                if (!added)
                {
                    var squad = TeleporterSquad(tp);
                    if (squad && squad.memberCount > 0 && !SquadDefeated(squad))
                    {
                        try
                        {
                            squad.AddMember(master);
                            added = true;
                            Log.LogInfo("Siren hunter added to teleporter boss group.");
                        }
                        catch (Exception e) { Log.LogError(e); added = true; }
                    }
                }
                if (marker && marker.invulnerable)
                {
                    // Invulnerability lifts either after some Solus Control Units were seen and
                    // all have died, or, if none were ever seen, once the fallback time passes.
                    // For example, with a fallback of 60, a run where no unit ever spawns frees
                    // the hunter about 60 s after the watcher started.
                    var solus = CountAliveSolusControlUnits();
                    if (solus > 0) seenSolus = true;
                    if ((seenSolus && solus == 0) || (!seenSolus && Time.time - start > SirenHunterFallbackSeconds.Value))
                    {
                        marker.invulnerable = false;
                        Log.LogInfo("Siren hunter is now vulnerable.");
                    }
                }
                // Forced false every tick because the game may set the flag on its own while the
                // hunter still lives.
                SetMonstersCleared(tp, false);
                yield return wait;
            }

            // After the loop ends, the flag is left true only if the squad is gone, defeated or
            // empty, so the game's normal completion can take over.
            if (tp)
            {
                var squad = TeleporterSquad(tp);
                SetMonstersCleared(tp, !squad || SquadDefeated(squad) || squad.memberCount == 0);
            }
        }

        /// <summary>
        /// Holds the teleporter's cleared flag false every 0.1 s while the Worship Unit is alive,
        /// so the teleporter cannot finish before it dies.
        /// </summary>
        private IEnumerator RequireBossManually(TeleporterInteraction tp, CharacterMaster master)
        {
            var wait = new WaitForSeconds(0.1f);
            while (master && tp)
            {
                var body = master.GetBody();
                if (body && body.healthComponent && !body.healthComponent.alive) break;
                SetMonstersCleared(tp, false);
                yield return wait;
            }
            // An idle teleporter has no boss squad yet, so its flag stays uncleared.
            if (tp && !tp.isIdle)
            {
                var squad = tp.bossGroup ? tp.bossGroup.combatSquad : null;
                SetMonstersCleared(tp, !squad || SquadDefeated(squad) || squad.memberCount == 0);
            }
        }

        /// <summary>
        /// Tries to reuse the localized boss-dialogue format, substituting the speaker name, and
        /// uses it only if the format has a {0} slot and the name to replace. Otherwise, or on any
        /// exception, it uses the fixed markup string. The result is broadcast to every client as
        /// the message's token.
        /// </summary>
        private static void BroadcastSiren(string text)
        {
            string message = null;
            try
            {
                var format = Language.GetString("BROTHER_DIALOGUE_FORMAT");
                if (!string.IsNullOrEmpty(format) && format.Contains("{0}") && format.Contains("Mithrix"))
                    message = string.Format(format.Replace("Mithrix", "Siren"), text);
            }
            catch { }
            if (message == null) message = "<color=#c6d5ff><size=120%>Siren: " + text + "</color></size>";
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = message });
        }

        // ---------- bodies ----------

        private void OnBodyStart(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !body.master) return;
            try
            {
                var master = body.master;
                var scene = SceneName();
                if (body.bodyIndex == worshipBody && worshipBody != BodyIndex.None)
                {
                    // Already ours (not a fresh spawn) - nothing to do.
                    if (MarkerOf(master)) return;
                    // The Worship Unit's damage multiplier applies on any scene; only the
                    // teleporter handling below is limited to Siren's Call.
                    var marker = master.gameObject.AddComponent<AlloyMarker>();
                    marker.kind = AlloyMarker.Kind.WorshipUnit;
                    SetDamageMult(master, marker, WorshipDamageMult.Value);
                    marker.statsApplied = true;
                    if (scene == SirenScene) StartCoroutine(HandleWorshipOnSiren(master));
                    return;
                }
                // Alloy Hunters get health and damage boosts only in Conduit Canyon; hunters
                // elsewhere without a marker are left untouched.
                if (body.bodyIndex == hunterBody && hunterBody != BodyIndex.None && scene == ConduitScene)
                {
                    // Map spawn only: never applied to our own boss hunters.
                    if (MarkerOf(master)) return;
                    var marker = master.gameObject.AddComponent<AlloyMarker>();
                    marker.kind = AlloyMarker.Kind.ConduitHunter;
                    MultiplyStat(master.inventory, RoR2Content.Items.BoostHp, ConduitHunterHpMult.Value);
                    SetDamageMult(master, marker, ConduitHunterDamageMult.Value);
                    marker.statsApplied = true;
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Runs once per fresh Worship Unit on Siren's Call. It can start the teleporter on the
        /// unit's appearance and then keep the teleporter from finishing until the unit dies.
        /// </summary>
        private IEnumerator HandleWorshipOnSiren(CharacterMaster worship)
        {
            yield return null; // let the teleporter finish spawning/validating

            var tp = TeleporterInteraction.instance;
            if (!tp || !worship) yield break;

            if (SirenForceTeleporter.Value && tp.isIdle)
            {
                // Uses the first player body that has an Interactor. If no player has one,
                // interactor stays null and OnInteractionBegin is still called with null; any
                // exception is logged.
                Interactor interactor = null;
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    var body = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                    if (body && (interactor = body.GetComponent<Interactor>())) break;
                }
                try { tp.OnInteractionBegin(interactor); }
                catch (Exception e) { Log.LogError(e); }
            }

            // Skipped if the teleporter is already charged, since there is nothing left to hold
            // back.
            if (SirenWorshipRequired.Value && !tp.isCharged)
            {
                StartCoroutine(RequireBossManually(tp, worship));
            }
        }

        /// <summary>
        /// Runs after any CombatDirector picks its next boss spawn, but replaces the card only for
        /// the teleporter's own boss director on Siren's Call. Other directors and scenes keep
        /// their choice.
        /// </summary>
        private static void SetNextSpawnAsBossPostfix(CombatDirector __instance)
        {
            try
            {
                if (!SirenForceSolusBoss.Value || !NetworkServer.active || !solusControlCard) return;
                if (SceneName() != SirenScene) return;
                var tp = TeleporterInteraction.instance;
                if (!tp || tp.bossDirector != __instance) return;
                __instance.OverrideCurrentMonsterCard(new DirectorCard { spawnCard = solusControlCard, selectionWeight = 1 });
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Grants the custom drops once per marked master; dropsGiven stops a repeated death event
        /// from dropping twice. Unmarked victims and the stage 2 hunter drop nothing here.
        /// </summary>
        private void OnCharacterDeath(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.victimMaster) return;
            try
            {
                var marker = MarkerOf(report.victimMaster);
                if (!marker || marker.dropsGiven) return;
                var pos = report.victimBody ? report.victimBody.corePosition : report.victimMaster.transform.position;
                var pickups = new List<PickupIndex>();
                switch (marker.kind)
                {
                    case AlloyMarker.Kind.ConduitHunter:
                        if (!ConduitDrops.Value) return;
                        pickups.Add(ToQuality(ItemPickup("ShockDamageAura"), 2)); // Faulty Conductor (Epic)
                        pickups.Add(ItemPickup("ChainLightningVoid")); // Polylute
                        break;
                    case AlloyMarker.Kind.SirenHunter:
                        if (!SirenDrops.Value) return;
                        pickups.Add(ToQuality(ItemPickup("ShockDamageAura"), 3)); // Faulty Conductor (Legendary)
                        pickups.Add(ItemPickup("ChainLightningVoid")); // Polylute
                        pickups.Add(ItemPickup("ShockNearby")); // Unstable Tesla Coil
                        pickups.Add(EquipmentPickup("AffixBlue")); // Silence Between Two Strikes
                        break;
                    case AlloyMarker.Kind.WorshipUnit:
                        // The red-conversion window opens before the WorshipDrops check, so reds
                        // are still converted even when the Empathy Core drop is turned off.
                        if (WorshipLegendaryReds.Value && QualityInstalled)
                        {
                            redWindowEnd = Time.time + RedConversionWindow.Value;
                            // A configured count of 0 means one per player, with a minimum of 1.
                            // For example, three players give 3 conversions within the window.
                            redConversionsLeft = RedConversionCount.Value > 0 ? RedConversionCount.Value : Math.Max(1, PlayerCharacterMasterController.instances.Count);
                        }
                        if (!WorshipDrops.Value) return;
                        pickups.Add(ToQuality(ItemPickup("RoboBallBuddy"), 3)); // Empathy Core (Legendary)
                        break;
                    default:
                        return; // Stage 2 hunter drops nothing.
                }
                // Set before dropping so that an exception inside DropAll still counts the drops
                // as given.
                marker.dropsGiven = true;
                DropAll(pickups, pos);
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Rewrites the pickup in place before it is created, so the red item appears directly as
        /// its quality variant.
        /// </summary>
        private static void CreatePickupPrefix(ref GenericPickupController.CreatePickupInfo createPickupInfo)
        {
            try
            {
                // All conditions must hold: the window is still open, conversions remain, this is
                // the server, and the scene is Siren's Call. Drops on other scenes never consume
                // the counter.
                if (Time.time > redWindowEnd || redConversionsLeft <= 0 || !NetworkServer.active) return;
                if (SceneName() != SirenScene) return;
                var def = PickupCatalog.GetPickupDef(createPickupInfo.pickupIndex);
                // Only Tier3 items convert; equipment, other tiers and non-item pickups pass
                // through unchanged.
                if (def == null || def.itemIndex == ItemIndex.None || def.itemTier != ItemTier.Tier3) return;
                createPickupInfo.pickupIndex = ToQuality(createPickupInfo.pickupIndex, 3);
                // The last conversion closes the window at once by resetting the end time to -1.
                if (--redConversionsLeft <= 0) redWindowEnd = -1f;
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Returning false skips the shrine spawner's pre-population on Siren's Call while the
        /// setting is on; everywhere else it runs normally.
        /// </summary>
        private static bool SacrificeZonePrefix() => !(SirenDisableDescent.Value && SceneName() == SirenScene);

        /// <summary>
        /// Blocks any director spawn on Siren's Call whose spawn-card name contains one of the
        /// comma-separated fragments. Matching is case-insensitive, and blank fragments such as
        /// from a trailing comma are ignored.
        /// </summary>
        private static bool TrySpawnObjectPrefix(DirectorSpawnRequest directorSpawnRequest, ref GameObject __result)
        {
            if (!SirenDisableDescent.Value || directorSpawnRequest == null || !directorSpawnRequest.spawnCard) return true;
            if (SceneName() != SirenScene) return true;
            var name = directorSpawnRequest.spawnCard.name;
            foreach (var fragment in DescentCardNames.Value.Split(','))
            {
                var f = fragment.Trim();
                if (f.Length > 0 && name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Skipping the original with a null result makes the caller see a failed spawn
                    // rather than an exception.
                    __result = null;
                    return false;
                }
            }
            return true;
        }
    }
}
