/*
 * Gives selected boss bodies a timed damage-reduction buff each time they lose a configured share
 * of their max combined health since their last proc. Awake builds one config-backed rule per boss
 * or phase and maps body names to them. Once the game loads, ResolveBodyIndices turns those names
 * into body indices, and the Mithrix prefab load supplies the buff, the karma requirement and the
 * visual effect. On each server damage event, OnServerDamageDealt looks up the victim's rule and
 * ResolveRule swaps in the phase-specific one, using static phase counters that the SetState
 * postfix fills and every stage start resets. A per-body SuperArmorTracker banks damage until the
 * threshold is crossed, and a Harmony prefix skips Mithrix's own armor controller whenever an
 * enabled rule here covers his body.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace BossSuperArmor
{
    // ---- Per-body tracker: banked damage since its last armor proc ----
    public class SuperArmorTracker : MonoBehaviour
    {
        /// <summary>
        /// Damage banked by OnServerDamageDealt while the body lacks the buff; set back to zero on
        /// each proc, so any overshoot from the triggering hit is dropped rather than carried
        /// forward.
        /// </summary>
        public float damageAccumulated;
    }

    [BepInPlugin(GUID, NAME, VERSION)]
    public class BossSuperArmorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "custom.BossSuperArmor";
        public const string NAME = "BossSuperArmor";
        public const string VERSION = "1.2.0";

        /// <summary>
        /// Addressables key of the Mithrix prefab whose BrotherSuperArmorController supplies the
        /// buff, karma requirement and effect.
        /// </summary>
        private const string BrotherBodyPath = "RoR2/Base/Brother/BrotherBody.prefab";

        /// <summary>
        /// Static so the static Harmony patch methods can reach the logger and the instance's rule
        /// tables.
        /// </summary>
        internal static ManualLogSource Log;
        internal static BossSuperArmorPlugin Instance;

        // ---- Shared ----
        internal static BuffDef ArmorBuff;
        /// <summary>
        /// Spawned at each proc; stays null when the controller has none, and then no effect is
        /// spawned.
        /// </summary>
        internal static GameObject ApplicationEffect;
        /// <summary>
        /// Level that KarmaAllows compares against; starts at 1 and is overwritten from Mithrix's
        /// controller when the prefab finishes loading.
        /// </summary>
        internal static int RequiredKarma = 1;
        private ConfigEntry<bool> requireKarma;

        // ---- False Son (staged) ----
        private static readonly string[] FalseSonBodies = { "FalseSonBossBody", "FalseSonBossBodyLunarShard", "FalseSonBossBodyBrokenLunarShard" };
        /// <summary>
        /// Set by SetStatePostfix from MeridianEvent phase state names; while 0, ResolveRule
        /// derives the phase from the body name.
        /// </summary>
        internal static int falseSonPhase = 0; // 0 = derive from the spawned body

        // ---- Solus ----
        private static readonly string[] SolusWingBodies = { "SolusWingBody" };
        /// <summary>
        /// Both names share the solusHeart rule.
        /// </summary>
        private static readonly string[] SolusHeartBodies = { "SolusHeartBody", "SolusHeartBody_Offering" };

        // ---- Memory Anima Harvester (both phases) ----
        private static readonly string[] AnimaHarvesterBodies = { "ReaperBossBody", "ReaperBossMalachiteBody", "ReaperBossSoulBody" };

        // ---- Mithrix (all four phases) ----
        private static readonly string[] MithrixBodies =
        {
            "BrotherBody",
            "BrotherHurtBody",
        };
        /// <summary>
        /// While 0, ResolveRule falls back to the body name: BrotherHurtBody counts as phase 4,
        /// anything else as phase 1.
        /// </summary>
        internal static int mithrixPhase = 0; // authoritative phase, from EntityStates hooks

        // ---- Voidling (vanilla, OldFathomlessVoidling, FathomlessVoidling) ----
        private static readonly string[] VoidlingBodies =
        {
            "MiniVoidRaidCrabBodyBase",
            "MiniVoidRaidCrabBodyPhase1",
            "MiniVoidRaidCrabBodyPhase2",
            "MiniVoidRaidCrabBodyPhase3",
            "VoidRaidCrabBody",
            "VoidRaidCrabJointBody",
        };
        /// <summary>
        /// Reflected members of a FathomlessMissionController type found by name; both stay null
        /// when that type is not loaded, and VoidlingPhase then returns phase 1 for bodies without
        /// a phase suffix.
        /// </summary>
        private static PropertyInfo fathomlessInstance;
        private static MethodInfo fathomlessGetPhase;

        // ---- Echo of Providence ----
        private static readonly string[] ProvidenceBodyNames = { "ProvBody", "ProvDesperationBody", "ProvFinalBody", "ProvStationaryBody" };
        /// <summary>
        /// Worms always resolve to provP2, whatever providencePhase holds.
        /// </summary>
        private static readonly string[] WurmBodyNames = { "GildedWurmLaserBody", "GildedWurmOrbBody" };
        /// <summary>
        /// Reset to 0 at every stage start, so a new encounter falls back to body names until its
        /// first phase state is entered.
        /// </summary>
        internal static int providencePhase = 0; // 1..4 from the EntityStates hooks (fallback: body name)
        /// <summary>
        /// Only provP1 and provP2 are mapped to body names; provP3 and provP4 are reached solely
        /// through ResolveRule.
        /// </summary>
        private ArmorRule provP1;
        private ArmorRule provP2;
        private ArmorRule provP3;
        private ArmorRule provP4;

        // ---- False Son (3 rules) ----
        private ArmorRule[] falseSonRules;

        // ---- Mithrix (4 rules, same values for every phase) ----
        private ArmorRule[] mithrixRules;

        // ---- Voidling (3 rules) ----
        private ArmorRule[] voidlingRules;

        // ---- Extra bodies (config) ----
        private ConfigEntry<string> extraBodies;

        // ---- All target body names -> their rule ----
        private readonly Dictionary<string, ArmorRule> bodyNameToRule = new Dictionary<string, ArmorRule>(StringComparer.OrdinalIgnoreCase);
        // ---- Resolved after the catalog is ready ----
        private readonly Dictionary<BodyIndex, ArmorRule> bodyRules = new Dictionary<BodyIndex, ArmorRule>();
        /// <summary>
        /// Index sets filled in ResolveBodyIndices; ResolveRule checks them to pick which staged
        /// rule list, if any, replaces the mapped rule.
        /// </summary>
        private readonly HashSet<BodyIndex> providenceBodies = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> wurmBodies = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> falseSonIdx = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> mithrixIdx = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> voidlingIdx = new HashSet<BodyIndex>();

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Read on every call to KarmaAllows, so a change to the entry takes effect without
            // reloading.
            requireKarma = Config.Bind("General", "RequireKarma", true,
                "If true, bosses only get super armor when run Karma meets Mithrix's requirement (Karma 1). If false, always applied.");

            // =========================================================
            // Disable switches + default values - one entry per boss.
            // =========================================================

            // False Son: staged like Providence, every phase 10% / 1s
            falseSonRules = new[]
            {
                Rule("False Son Phase 1",   string.Empty, 10f, 1f),
                Rule("False Son Phase 2",   string.Empty, 10f, 1f),
                Rule("False Son Phase 3",   string.Empty, 10f, 1f),
            };

            // Solus every 10% for 2s, Heart 25% / 5s
            var solusWing = Rule("Solus Wing", string.Empty, 10f, 2f);
            // The threshold and duration passed to Rule are only defaults; values already in the
            // config file take precedence.
            var solusHeart = Rule("Solus Heart", string.Empty, 25f, 5f);

            // Memory Anima Harvester: 25% / 10s every phase
            var animaHarvester = Rule("Anima Harvester", "both phases", 25f, 10f);

            // Echo of Providence: staged
            provP1 = Rule("Echo of Providence Phase 1", string.Empty, 10f, 1f);
            // Shared by both worm bodies and by Providence itself during phase 2.
            provP2 = Rule("Echo of Providence Phase 2", "both worms", 10f, 2f);
            provP3 = Rule("Echo of Providence Phase 3", string.Empty, 10f, 5f);
            provP4 = Rule("Echo of Providence Phase 4", string.Empty, 25f, 15f);

            // Mithrix: all four phases 10% / 5s (replaces his vanilla BrotherSuperArmorController behavior)
            mithrixRules = new[]
            {
                Rule("Mithrix Phase 1", "replaces Mithrix's vanilla super armor values", 10f, 5f),
                Rule("Mithrix Phase 2", "replaces Mithrix's vanilla super armor values", 10f, 5f),
                Rule("Mithrix Phase 3", "replaces Mithrix's vanilla super armor values", 10f, 5f),
                Rule("Mithrix Phase 4", "replaces Mithrix's vanilla super armor values", 10f, 5f),
            };

            // Voidling: 1% / 2s every phase (many small 1% windows within its HP pools)
            voidlingRules = new[]
            {
                Rule("Voidling Phase 1", "vanilla, OldFathomlessVoidling, Vantor FathomlessVoidling", 1f, 2f),
                Rule("Voidling Phase 2", "vanilla, OldFathomlessVoidling, Vantor FathomlessVoidling", 1f, 2f),
                Rule("Voidling Phase 3", "vanilla, OldFathomlessVoidling, Vantor FathomlessVoidling", 1f, 2f),
            };

            // Runtime phase tracking for the Fathomless mod (its phase lives in the
            // FathomlessMissionController singleton, read through GetCurrentPhase)
            var fathomlessCtrl = AccessTools.TypeByName("FathomlessVoidling.Controllers.FathomlessMissionController");
            // When the type is absent, both reflection fields stay null.
            if (fathomlessCtrl != null)
            {
                fathomlessInstance = AccessTools.Property(fathomlessCtrl, "instance");
                fathomlessGetPhase = AccessTools.Method(fathomlessCtrl, "GetCurrentPhase");
            }

            // =========================================================
            // Extra bodies: comma-separated body names for any boss added by
            // other mods.
            // =========================================================
            extraBodies = Config.Bind("Extra Bodies", "ExtraBodyNames", string.Empty,
                "Comma-separated extra body names (e.g. BeetleQueen2Body) to also receive super armor.");

            // fallback rule for extra bodies (their config enable/threshold entries live here)
            var extraRule = Rule("Extra Bodies", "bodies listed in ExtraBodyNames", 10f, 1f);

            // =========================================================
            // Register body name lists -> rules
            // =========================================================
            Map(falseSonRules[0], FalseSonBodies);
            Map(solusWing, SolusWingBodies);
            Map(solusHeart, SolusHeartBodies);
            Map(animaHarvester, AnimaHarvesterBodies);
            // For staged bosses only the first rule is mapped; at damage time ResolveRule replaces
            // it with the rule for the current phase.
            Map(mithrixRules[0], MithrixBodies);
            Map(voidlingRules[0], VoidlingBodies);
            Map(provP1, ProvidenceBodyNames);
            Map(provP2, WurmBodyNames);

            // Entries are trimmed, and empty ones are skipped. A name already registered keeps its
            // built-in rule, matched case-insensitively through the dictionary's comparer.
            foreach (var raw in extraBodies.Value.Split(','))
            {
                var name = raw.Trim();
                // Example: " BeetleQueen2Body , ,brotherbody" adds BeetleQueen2Body, skips the
                // empty entry, and skips brotherbody because it matches BrotherBody.
                if (name.Length > 0 && !bodyNameToRule.ContainsKey(name))
                    bodyNameToRule[name] = extraRule;
            }

            // =========================================================
            // Wait for the catalog, then resolve body names -> indices
            // =========================================================
            // Read Mithrix's own karma gate + buff from the prefab instead of hardcoding it
            var loadBrother = Addressables.LoadAssetAsync<GameObject>(BrotherBodyPath);
            // ArmorBuff stays null until this callback runs, and OnServerDamageDealt applies
            // nothing while it is null.
            loadBrother.Completed += (AsyncOperationHandle<GameObject> handle) => ReadMithrixArmor(handle.Result);

            // Body indices exist only after the catalog loads, so names are resolved here rather
            // than in Awake.
            RoR2Application.onLoad += ResolveBodyIndices;

            // Every boss takes damage through this pipeline
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;

            // Reset phase tracking when a stage starts so it can't inherit stale state
            Stage.onStageStartGlobal += _ => { providencePhase = 0; falseSonPhase = 0; mithrixPhase = 0; };

            // Override Mithrix's vanilla super armor so he follows the same Threshold/Duration as the other bosses
            var harmony = new Harmony(GUID);
            // Each patch has its own try block so that a failure in one hook leaves the other in
            // place.
            try
            {
                // A false return from the prefix stops the vanilla OnDamageDealtServer from
                // running.
                harmony.Patch(
                  AccessTools.Method(typeof(BrotherSuperArmorController), "OnDamageDealtServer"),
                  prefix: new HarmonyMethod(typeof(BossSuperArmorPlugin), nameof(VanillaArmorPrefix)));
            }
            catch (Exception ex)
            {
                Log.LogError("Could not hook vanilla super armor: " + ex);
            }

            // Phase detection from the EntityStates
            try
            {
                // Targets the SetState overload that takes one EntityState. The postfix sees every
                // state change on every machine and filters by type name.
                harmony.Patch(
                  AccessTools.Method(typeof(EntityStateMachine), nameof(EntityStateMachine.SetState), new Type[] { typeof(EntityStates.EntityState) }),
                  postfix: new HarmonyMethod(typeof(BossSuperArmorPlugin), nameof(SetStatePostfix)));
            }
            catch (Exception ex)
            {
                Log.LogError("Could not hook state machine: " + ex);
            }
        }

        // ---- Rule factory & name registration ----
        private ArmorRule Rule(string section, string note, float threshold, float duration)
        {
            // Example: note "both worms" yields " (both worms)", and an empty note yields nothing.
            var noteSuffix = string.IsNullOrEmpty(note) ? string.Empty : " (" + note + ")";
            var rule = new ArmorRule { name = section };
            // The section name is the rule name, so each boss or phase gets its own Enabled,
            // HealthThresholdPercent and Duration entries.
            rule.enabled = Config.Bind(section, "Enabled", true,
              "Apply super armor to " + section + noteSuffix + ".");
            rule.thresholdPercent = Config.Bind(section, "HealthThresholdPercent", threshold,
              "Super armor activates every time this percent of max HP is lost.");
            rule.duration = Config.Bind(section, "Duration", duration,
              "Super armor duration in seconds.");
            return rule;
        }

        /// <summary>
        /// A name mapped twice keeps the rule from the later call.
        /// </summary>
        private void Map(ArmorRule rule, string[] names)
        {
            foreach (var n in names)
                bodyNameToRule[n] = rule;
        }

        // ---- Catalog ----
        private void ResolveBodyIndices()
        {
            // Cleared first so a repeated load rebuilds the tables instead of mixing old and new
            // indices.
            bodyRules.Clear();
            providenceBodies.Clear();
            wurmBodies.Clear();
            falseSonIdx.Clear();
            mithrixIdx.Clear();
            voidlingIdx.Clear();
            foreach (var kv in bodyNameToRule)
            {
                // Names the catalog does not know are logged and skipped, and those bodies never
                // get armor.
                var idx = BodyCatalog.FindBodyIndex(kv.Key);
                if (idx == BodyIndex.None)
                {
                    Log.LogInfo("Body not found (DLC/mod not installed?): " + kv.Key);
                    continue;
                }

                bodyRules[idx] = kv.Value;
                // Membership in these name lists decides which staged branch of ResolveRule
                // applies. Extra bodies fall into none of them and keep extraRule.
                if (Array.IndexOf(ProvidenceBodyNames, kv.Key) >= 0) providenceBodies.Add(idx);
                if (Array.IndexOf(WurmBodyNames, kv.Key) >= 0) wurmBodies.Add(idx);
                if (Array.IndexOf(FalseSonBodies, kv.Key) >= 0) falseSonIdx.Add(idx);
                if (Array.IndexOf(MithrixBodies, kv.Key) >= 0) mithrixIdx.Add(idx);
                if (Array.IndexOf(VoidlingBodies, kv.Key) >= 0) voidlingIdx.Add(idx);
            }
            // Counts resolved indices, not configured names.
            Log.LogInfo("Super armor targets resolved: " + bodyRules.Count);
        }

        private static void ReadMithrixArmor(GameObject brotherPrefab)
        {
            try
            {
                // The true argument makes the search include inactive children.
                var ctrl = brotherPrefab ? brotherPrefab.GetComponentInChildren<BrotherSuperArmorController>(true) : null;
                if (ctrl != null)
                {
                    // Traverse reads the controller's fields by name, whatever their access level.
                    var t = Traverse.Create(ctrl);
                    var buff = t.Field("buffToApply").GetValue<BuffDef>();
                    // The buff is replaced only when a non-null one was read.
                    if (buff) ArmorBuff = buff;
                    RequiredKarma = t.Field("requiredKarma").GetValue<int>();
                    ApplicationEffect = t.Field("applicationEffectPrefab").GetValue<GameObject>();
                    Log.LogInfo("Using Mithrix super armor buff=" + (ArmorBuff ? ArmorBuff.name : "null") + " karma=" + RequiredKarma);
                }
                else
                {
                    Log.LogWarning("BrotherSuperArmorController not found on Mithrix; using defaults.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }

            // Runs after both the normal and the exception path, so a missing or unreadable buff
            // falls back to the DLC4 damage-reduction buff.
            if (!ArmorBuff)
            {
                ArmorBuff = DLC4Content.Buffs.DamageReduction;
                Log.LogWarning("Falling back to DLC4 DamageReduction buff.");
            }
        }

        // ---- Phase detection (EntityStates) ----
        private static void SetStatePostfix(EntityStates.EntityState newState)
        {
            // Bails out on a null state or a type without a full name.
            if (newState == null) return;
            var stateName = newState.GetType().FullName;
            if (stateName == null) return;

            if (stateName.StartsWith("EntityStates.Missions.ProvidenceBossEncounter.Phase", StringComparison.Ordinal))
            {
                // The phase is the last character of the type name. For example,
                // "...ProvidenceBossEncounter.Phase3" parses to 3. A name that does not end in a
                // digit leaves the counter unchanged.
                if (int.TryParse(stateName.Substring(stateName.Length - 1), out var p)) providencePhase = p;
            }
            else if (stateName.StartsWith("EntityStates.MeridianEvent.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(stateName.Substring(stateName.Length - 1), out var p)) falseSonPhase = p;
            }
            else if (stateName.StartsWith("EntityStates.Missions.BrotherEncounter.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(stateName.Substring(stateName.Length - 1), out var p)) mithrixPhase = p;
            }
        }

        // ---- Mithrix vanilla super armor override ----
        private static bool VanillaArmorPrefix(BrotherSuperArmorController __instance)
        {
            try
            {
                // Returning true lets the vanilla method run.
                if (Instance == null || __instance == null) return true;
                // Reads the controller's body field, then falls back to a CharacterBody on the
                // same object.
                var body = Traverse.Create(__instance).Field("body").GetValue<CharacterBody>();
                if (!body) body = __instance.GetComponent<CharacterBody>();
                if (!body) return true;
                // Vanilla armor is skipped only when this body has a rule and its phase-resolved
                // rule is enabled. Disabling one Mithrix phase in config therefore restores
                // vanilla armor for that phase.
                if (Instance.bodyRules.TryGetValue(body.bodyIndex, out var rule)
                  && Instance.ResolveRule(body, rule).enabled.Value)
                    return false; // skip vanilla, OnDamageDealtServer handles it
            }
            catch { /* fall back to vanilla */ }
            // Also reached after any exception, which keeps vanilla behavior.
            return true;
        }

        // ---- Rule resolution ----
        private ArmorRule ResolveRule(CharacterBody body, ArmorRule rule)
        {
            // Providence worms share one gate and phase 2 values
            if (wurmBodies.Contains(body.bodyIndex)) return provP2;

            // False Son
            if (falseSonIdx.Contains(body.bodyIndex))
                return Pick(falseSonRules, falseSonPhase > 0 ? falseSonPhase : FalseSonPhaseFromBody(body));

            // Mithrix (phases from the EntityStates when available, body name as fallback)
            if (mithrixIdx.Contains(body.bodyIndex))
                return Pick(mithrixRules, mithrixPhase > 0 ? mithrixPhase : (BodyCatalog.GetBodyName(body.bodyIndex) == "BrotherHurtBody" ? 4 : 1));

            // Voidling variants + Fathomless clones
            if (voidlingIdx.Contains(body.bodyIndex))
                return Pick(voidlingRules, VoidlingPhase(body));

            // Providence (phases from the EntityStates when available, body name as fallback)
            if (!providenceBodies.Contains(body.bodyIndex)) return rule;
            // Reached only for Providence bodies. Phases 1 to 4 come from the state hook, and 0 or
            // any other value falls to the body-name default.
            switch (providencePhase)
            {
                case 1: return provP1;
                case 2: return provP2;
                case 3: return provP3;
                case 4: return provP4;
                default:
                    // ProvDesperationBody maps to phase 3 and ProvFinalBody to phase 4. ProvBody,
                    // ProvStationaryBody and unknown names map to phase 1.
                    var name = BodyCatalog.GetBodyName(body.bodyIndex);
                    if (name == "ProvDesperationBody") return provP3;
                    if (name == "ProvFinalBody") return provP4;
                    return provP1;
            }
        }

        /// <summary>
        /// Clamps before indexing. With four rules, phase 0 uses index 0, phase 3 uses index 2, and
        /// phase 7 uses index 3.
        /// </summary>
        private static ArmorRule Pick(ArmorRule[] rules, int phase)
            => rules[Mathf.Clamp(phase, 1, rules.Length) - 1];

        /// <summary>
        /// The plain FalseSonBossBody, like any unmatched name, counts as phase 1.
        /// </summary>
        private static int FalseSonPhaseFromBody(CharacterBody body)
        {
            var name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name == "FalseSonBossBodyBrokenLunarShard") return 3;
            if (name == "FalseSonBossBodyLunarShard") return 2;
            return 1;
        }

        /// <summary>
        /// A name suffix wins first; for example, MiniVoidRaidCrabBodyPhase2 gives 2.
        /// </summary>
        private static int VoidlingPhase(CharacterBody body)
        {
            var name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name.EndsWith("Phase1")) return 1;
            if (name.EndsWith("Phase2")) return 2;
            if (name.EndsWith("Phase3")) return 3;
            // Fathomless mod: resolve via its mission controller's current phase
            try
            {
                // Names without a suffix, such as VoidRaidCrabBody, ask the controller. A
                // controller phase of 1 becomes phase 2.
                if (fathomlessInstance != null && fathomlessGetPhase != null)
                {
                    var ctrl = fathomlessInstance.GetValue(null, null);
                    // The Unity bool check also rejects a destroyed controller.
                    if (ctrl is UnityEngine.Object uo && uo)
                    {
                        var idx = Convert.ToInt32(fathomlessGetPhase.Invoke(ctrl, null)); // 0,1,2
                        // A negative result, a missing controller or an exception falls through to
                        // phase 1.
                        if (idx >= 0) return idx + 1;
                    }
                }
            }
            catch { }
            return 1;
        }

        private bool KarmaAllows()
        {
            // With RequireKarma off, armor is always allowed. Otherwise it needs a present,
            // enabled KarmaManager whose effective karma is at least RequiredKarma.
            if (!requireKarma.Value) return true;
            var km = KarmaManager.instance;
            if (!km || !km.IsKarmaEnabled()) return false;
            return km.GetEffectiveKarma() >= RequiredKarma;
        }

        // ---- Central armor application ----
        private void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                // Buffs and trackers are handled only on the server.
                if (!UnityEngine.Networking.NetworkServer.active || report == null) return;
                var body = report.victimBody;
                if (!body) return;

                // Non-target bodies return here, before any component is added.
                if (!bodyRules.TryGetValue(body.bodyIndex, out var rule)) return;
                rule = ResolveRule(body, rule);
                // The enabled flag is read from the phase-resolved rule, so each phase can be
                // disabled separately.
                if (!rule.enabled.Value || !ArmorBuff || !KarmaAllows()) return;
                // No damage is banked while the buff is active; counting restarts once it expires.
                if (body.HasBuff(ArmorBuff)) return;

                var health = body.healthComponent;
                if (!health || !health.alive) return;

                // The tracker is added lazily on the body's first tracked hit and persists on that
                // body.
                var tracker = body.GetComponent<SuperArmorTracker>();
                if (!tracker) tracker = body.gameObject.AddComponent<SuperArmorTracker>();
                tracker.damageAccumulated += report.damageDealt;

                // Example: a 10% rule on a body with 20000 full combined health needs 2000. Hits
                // of 1500 and then 700 bank 2200, which triggers the proc and resets the bank to
                // 0, discarding the extra 200.
                if (tracker.damageAccumulated < rule.Threshold * health.fullCombinedHealth) return;
                tracker.damageAccumulated = 0f;

                // The 0.05-second floor keeps a zero or negative configured duration from
                // producing an unusable buff.
                body.AddTimedBuff(ArmorBuff, Mathf.Max(0.05f, rule.duration.Value));

                if (ApplicationEffect)
                {
                    // The final true argument sends the effect to clients as well.
                    EffectManager.SpawnEffect(ApplicationEffect,
                      new EffectData { origin = body.corePosition, rootObject = body.gameObject, scale = body.radius },
                      true);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }

        // Per-boss rule with its own enable/threshold/duration config entries
        private class ArmorRule
        {
            /// <summary>
            /// These entries are bound in Rule under the section named in name.
            /// </summary>
            public ConfigEntry<bool> enabled;
            public ConfigEntry<float> thresholdPercent;
            public ConfigEntry<float> duration;
            public string name;

            /// <summary>
            /// Converts the configured percent to a fraction with a floor: 25 gives 0.25, while 0
            /// or a negative value gives 0.001, which is 0.1% of health.
            /// </summary>
            public float Threshold => Mathf.Max(0.001f, thresholdPercent.Value / 100f);
        }
    }
}
