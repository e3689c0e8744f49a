/*
 * Turns the scene named "bazaar" into a richer stop. Awake binds config entries, starts async
 * Addressables loads of the printer, scrapper and command cube assets, installs Harmony patches
 * and subscribes to game events. The patches force the shop portal flag on teleporters, zero Lunar
 * Coin costs, disable objects named LunarRecycler and stop the Newt's kick-out state, while a
 * body-start hook raises the Newt's health. On server stage begin in the bazaar, a coroutine
 * places a command-flagged item droplet near the cauldrons and spawns printers, optional quality
 * printers and scrappers at configured spots, all drawn from one rng seeded by the stage rng. The
 * loaded cards may still be null if a spawn runs before their loads complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Interactability = RoR2.Interactability;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BazaarOverhaul
{
    [BepInPlugin("custom.BazaarOverhaul", "BazaarOverhaul", "1.0.0")]
    [BepInDependency(QualityGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class BazaarOverhaulPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin GUID of the optional quality mod, used both for the soft dependency and to check
        /// at spawn time whether that mod is loaded.
        /// </summary>
        public const string QualityGUID = "com.Gorakh.ItemQualities";

        /// <summary>
        /// Set in Awake so static handlers can start coroutines on this MonoBehaviour.
        /// </summary>
        internal static BazaarOverhaulPlugin Instance;
        internal static ManualLogSource Log;

        // ---- config ----
        internal static ConfigEntry<bool> GuaranteeBluePortal;
        internal static ConfigEntry<bool> FreeLunar;
        internal static ConfigEntry<bool> DisableLunarRecycler;

        /// <summary>
        /// Counts are clamped at spawn time to at least zero and at most the number of parsed
        /// positions, so a count above the configured spots spawns only as many objects as there
        /// are spots.
        /// </summary>
        internal static ConfigEntry<int> PrinterCount;
        /// <summary>
        /// Weights are relative, not percentages: PickTier clamps each to zero or more and scales a
        /// roll by their sum.
        /// </summary>
        internal static ConfigEntry<float> PrinterWhite, PrinterGreen, PrinterRed, PrinterBoss;
        internal static ConfigEntry<int> QualityPrinterCount;
        internal static ConfigEntry<float> QualityWhite, QualityGreen, QualityRed, QualityBoss;
        internal static ConfigEntry<int> ScrapperCount;
        /// <summary>
        /// Each string holds x,y,z,yaw entries split by ';' and parsed by ParseSpots, and entry i
        /// is used for the i-th object of that kind.
        /// </summary>
        internal static ConfigEntry<string> PrinterSpots, QualityPrinterSpots, ScrapperSpots;

        internal static ConfigEntry<bool> EssenceEnabled, EssenceOnLoops;
        internal static ConfigEntry<string> EssenceTiers, EssenceFallbackPosition;
        internal static ConfigEntry<float> EssenceDistance;

        // ---- globals ----
        // Addressables paths of the vanilla printer cards: white, green, red, boss.
        static readonly string[] DuplicatorPaths =
        {
            "RoR2/Base/Duplicator/iscDuplicator.asset",
            "RoR2/Base/DuplicatorLarge/iscDuplicatorLarge.asset",
            "RoR2/Base/DuplicatorMilitary/iscDuplicatorMilitary.asset",
            "RoR2/Base/DuplicatorWild/iscDuplicatorWild.asset",
        };
        /// <summary>
        /// Static field names looked up by reflection on the quality mod's spawn-card class, in the
        /// same white, green, red, boss order as DuplicatorPaths, so one PickTier index selects the
        /// same tier in both.
        /// </summary>
        static readonly string[] QualityFields =
        {
            "QualityDuplicator", "QualityDuplicatorLarge", "QualityDuplicatorMilitary", "QualityDuplicatorWild",
        };
        /// <summary>
        /// Filled by the async load callbacks at the same indices as DuplicatorPaths. An entry
        /// stays null until its load completes, and SpawnAt then skips it.
        /// </summary>
        static readonly InteractableSpawnCard[] duplicatorCards = new InteractableSpawnCard[DuplicatorPaths.Length];
        static GameObject commandCubePrefab;

        // Newt
        internal static ConfigEntry<bool> NoKickOut;
        internal static ConfigEntry<float> NewtHealthMult;

        // Scrapper, loaded at startup.
        const string ScrapperPath = "RoR2/Base/Scrapper/iscScrapper.asset";
        /// <summary>
        /// Null until its Addressables load completes.
        /// </summary>
        static InteractableSpawnCard scrapperCard;

        /// <summary>
        /// Binds config first, then starts asset loads, installs patches and subscribes events, so
        /// every handler finds its config entries already bound.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            GuaranteeBluePortal = Config.Bind("General", "GuaranteeBluePortal", true,
                "Always spawn the Bazaar (blue) portal after every teleporter event.");
            FreeLunar = Config.Bind("General", "FreeLunarContent", true,
                "All Lunar Coin purchases cost 0 (lunar pods, bazaar shop, seers, newt altars, etc.).");
            DisableLunarRecycler = Config.Bind("General", "DisableLunarRecycler", true,
                "Block the Bazaar lunar shop reroll (Lunar Recycler).");

            PrinterCount = Config.Bind("Printers", "Count", 4, "Regular printers added to the Bazaar (0-4).");
            PrinterWhite = Config.Bind("Printers", "WhiteWeight", 70f, "Relative chance of a white printer.");
            PrinterGreen = Config.Bind("Printers", "GreenWeight", 20f, "Relative chance of a green printer.");
            PrinterRed = Config.Bind("Printers", "RedWeight", 5f, "Relative chance of a red printer.");
            PrinterBoss = Config.Bind("Printers", "BossWeight", 5f, "Relative chance of a boss (yellow) printer.");

            QualityPrinterCount = Config.Bind("QualityPrinters", "Count", 2,
                "Quality printers added to the Bazaar when the Quality mod is installed (0-2).");
            QualityWhite = Config.Bind("QualityPrinters", "WhiteWeight", 70f, "Relative chance of a white quality printer.");
            QualityGreen = Config.Bind("QualityPrinters", "GreenWeight", 20f, "Relative chance of a green quality printer.");
            QualityRed = Config.Bind("QualityPrinters", "RedWeight", 5f, "Relative chance of a red quality printer.");
            QualityBoss = Config.Bind("QualityPrinters", "BossWeight", 5f, "Relative chance of a boss quality printer.");

            ScrapperCount = Config.Bind("Scrappers", "Count", 4, "Scrappers added to the Bazaar (0-4).");

            // Hand-tuned positions for the 'bazaar' scene, as x,y,z,yaw separated by ';'.
            // y is snapped to the floor automatically.
            PrinterSpots = Config.Bind("Placement", "PrinterPositions",
                "-133.3,-25.7,-17.9,72.6; -143.8,-24.7,-23.6,61; -110.7,-26.7,-46.4,32.2; -132,-25,-29.7,60",
                "Positions for regular printers as x,y,z,yaw separated by ';'. The y value is snapped to the floor.");
            QualityPrinterSpots = Config.Bind("Placement", "QualityPrinterPositions",
                "-138.5,-25.2,-20.7,66; -121.4,-25.8,-38,45",
                "Positions for quality printers as x,y,z,yaw separated by ';'.");
            ScrapperSpots = Config.Bind("Placement", "ScrapperPositions",
                "-87.1,-24,-7.2,72.6; -65.7,-23.5,-18.9,72.6; -82.1,-23.7,-5.2,72.6; -71.3,-24.7,-29.2,291",
                "Positions for scrappers as x,y,z,yaw separated by ';'.");

            // Command Essence: tier by stage-clear count when entering the Bazaar.
            EssenceEnabled = Config.Bind("CommandEssence", "Enabled", true,
                "Spawn one Command Essence in front of the Newt when entering the Bazaar.");
            EssenceTiers = Config.Bind("CommandEssence", "TiersAfterStage", "white,green,green,red",
                "Tier of the essence when entering the Bazaar after stage 1,2,3,4 (white/green/red/boss/none). " +
                "Stages beyond the list get nothing.");
            EssenceOnLoops = Config.Bind("CommandEssence", "ApplyOnLoops", false,
                "If true, the list repeats every loop (after stage 6-9 etc.). If false, only after the first 4 stages.");
            EssenceDistance = Config.Bind("CommandEssence", "ForwardDistanceFromCauldrons", 15f,
                "How far in front of the midpoint between the two Bazaar cauldrons the essence appears. " +
                "Use a negative value to place it behind instead.");
            EssenceFallbackPosition = Config.Bind("CommandEssence", "FallbackPosition", "-81.5,-23.6,-46.3",
                "Used if the cauldrons cannot be found (x,y,z).");

            NoKickOut = Config.Bind("Newt", "DisableKickOut", true,
                "The Newt never kicks players out of the Bazaar.");
            NewtHealthMult = Config.Bind("Newt", "HealthMultiplier", 10f,
                "Multiplier for the Newt's max health (1 = vanilla).");

            // ---- asset loading (async) ----
            AsyncOperationHandle<GameObject> cmdCube = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Command/CommandCube.prefab");
            cmdCube.Completed += (h) => { commandCubePrefab = h.Result; };
            for (int i = 0; i < DuplicatorPaths.Length; i++)
            {
                // Copy of the loop variable so each Completed callback writes its own slot.
                // Capturing i directly would let every callback see the loop's final value.
                int idx = i;
                Addressables.LoadAssetAsync<InteractableSpawnCard>(DuplicatorPaths[i]).Completed += (h) => { duplicatorCards[idx] = h.Result; };
            }
            AsyncOperationHandle<InteractableSpawnCard> scrapperOp = Addressables.LoadAssetAsync<InteractableSpawnCard>(ScrapperPath);
            scrapperOp.Completed += (h) => { scrapperCard = h.Result; };

            // ---- patches ----
            Harmony harmony = new Harmony("custom.BazaarOverhaul");
            // Sets the shop portal flag as soon as a teleporter starts. The charging-begin event
            // below sets it again when charging begins.
            harmony.Patch(AccessTools.Method(typeof(TeleporterInteraction), "Start"),
                postfix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(TeleporterStartPostfix)));
            harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction), "Awake"),
                postfix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(PurchaseCostPostfix)));
            harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction), "Start"),
                postfix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(PurchaseStartPostfix)));
            // Prefix that can replace GetInteractability's result for recyclers.
            harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction), "GetInteractability"),
                prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(InteractabilityPrefix)));

            Type kickType = typeof(EntityStates.NewtMonster.KickFromShop);
            // The kick-out state is patched at OnEnter, FixedUpdate and OnExit so that, with
            // NoKickOut on, none of its original logic runs.
            harmony.Patch(AccessTools.Method(kickType, "OnEnter"),
                prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(KickOnEnterPrefix)));
            harmony.Patch(AccessTools.Method(kickType, "FixedUpdate"),
                prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(KickSkipPrefix)));
            harmony.Patch(AccessTools.Method(kickType, "OnExit"),
                prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(KickSkipPrefix)));

            // Global body-start hook. OnBodyStart filters for the Newt's body.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            TeleporterInteraction.onTeleporterBeginChargingGlobal += (tp) => ForceShopPortal(tp);
            // Bazaar setup hangs off the server-side stage begin event.
            Stage.onServerStageBegin += OnServerStageBegin;
        }

        // ---------------- blue portal ----------------
        static void TeleporterStartPostfix(TeleporterInteraction __instance) { ForceShopPortal(__instance); }

        /// <summary>
        /// Only the server sets the flag, and only when the option is on and the teleporter
        /// reference is live.
        /// </summary>
        static void ForceShopPortal(TeleporterInteraction tp)
        {
            if (!GuaranteeBluePortal.Value || !NetworkServer.active || !tp) return;
            try
            {
                tp.shouldAttemptToSpawnShopPortal = true;
            }
            catch (Exception e) { Log.LogError(e); }
        }

        // ---------------- free lunar content ----------------
        static void PurchaseCostPostfix(PurchaseInteraction __instance)
        {
            // Runs in Awake and zeroes the plain cost field directly. The Start postfix below
            // handles the networked value.
            if (FreeLunar.Value && __instance && __instance.costType == CostTypeIndex.LunarCoin)
                __instance.cost = 0;
        }

        /// <summary>
        /// On the server, after Start, writes zero through the Networkcost SyncVar setter so
        /// clients get it, and marks recyclers unavailable. The whole method is skipped when
        /// FreeLunar is off.
        /// </summary>
        static void PurchaseStartPostfix(PurchaseInteraction __instance)
        {
            if (!FreeLunar.Value || !NetworkServer.active || !__instance) return;
            if (__instance.costType == CostTypeIndex.LunarCoin && __instance.cost != 0)
                __instance.Networkcost = 0;
            if (DisableLunarRecycler.Value && IsRecycler(__instance))
                __instance.SetAvailable(false);
        }

        static bool IsRecycler(PurchaseInteraction pi)
        {
            // Matches by GameObject name prefix, ignoring case, so instances with a "(Clone)"
            // suffix after the prefix still match.
            return pi && pi.gameObject.name.StartsWith("LunarRecycler", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Harmony prefix. Returning false skips the original method and leaves __result as
        /// Disabled, and returning true lets the game compute interactability normally.
        /// </summary>
        static bool InteractabilityPrefix(PurchaseInteraction __instance, ref Interactability __result)
        {
            if (DisableLunarRecycler.Value && IsRecycler(__instance))
            {
                __result = Interactability.Disabled;
                return false;
            }
            return true;
        }

        // ---------------- spawning ----------------
        static void OnServerStageBegin(Stage stage)
        {
            // Checks the most recent scene def's cached name so setup runs only in the scene named
            // "bazaar".
            SceneDef sd = SceneCatalog.mostRecentSceneDef;
            if (!sd || sd.cachedName != "bazaar") return;
            Instance.StartCoroutine(SetUpBazaar());
        }

        static IEnumerator SetUpBazaar()
        {
            // The short delay lets the scene's own objects appear before they are searched.
            yield return new WaitForSeconds(0.5f);
            // Checked again after the wait because the server or run state can change during it.
            if (!NetworkServer.active || !Run.instance) yield break;

            if (DisableLunarRecycler.Value)
            {
                // Disables recyclers already in the scene. The Start postfix does the same only
                // when FreeLunar is on, so this pass also covers the case where it is off.
                foreach (PurchaseInteraction pi in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
                {
                    if (IsRecycler(pi)) pi.SetAvailable(false);
                }
            }

            // One rng seeded from the stage rng drives the essence pick, every tier roll and the
            // spawn requests, so they follow the run's seed.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);

            // wait for cauldrons (needed for essence placement)
            for (int attempt = 0; attempt < 10 && FindCauldrons().Count < 2; attempt++)
                yield return new WaitForSeconds(0.5f);

            // Command essence first
            try { SpawnCommandEssence(rng); } catch (Exception e) { Log.LogError(e); }

            // Collects each spawned object for the pickup pass at the end.
            List<GameObject> spawned = new List<GameObject>();

            // regular printers
            List<Vector4> printerSpots = ParseSpots(PrinterSpots.Value);
            // Clamp example: Count 6 with four parsed spots gives 4, and Count -1 gives 0.
            int printers = Mathf.Min(Mathf.Max(0, PrinterCount.Value), printerSpots.Count);
            for (int i = 0; i < printers; i++)
            {
                // PickTier's 0-3 result indexes duplicatorCards in white, green, red, boss order.
                InteractableSpawnCard card = duplicatorCards[PickTier(rng, PrinterWhite.Value, PrinterGreen.Value, PrinterRed.Value, PrinterBoss.Value)];
                SpawnAt(card, printerSpots[i], rng, spawned);
            }

            // quality printers
            List<Vector4> qualitySpots = ParseSpots(QualityPrinterSpots.Value);
            int quality = Mathf.Min(Mathf.Max(0, QualityPrinterCount.Value), qualitySpots.Count);
            // Quality printers need both a positive clamped count and the quality plugin
            // registered in the BepInEx chainloader.
            if (quality > 0 && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(QualityGUID))
            {
                InteractableSpawnCard[] qualityCards = GetQualityCards();
                for (int i = 0; i < quality; i++)
                {
                    InteractableSpawnCard card = qualityCards[PickTier(rng, QualityWhite.Value, QualityGreen.Value, QualityRed.Value, QualityBoss.Value)];
                    // Null when the reflected field is absent or holds no InteractableSpawnCard.
                    // That spot is left empty and the loop moves on.
                    if (!card)
                    {
                        Log.LogWarning("Quality printer spawn card not found.");
                        continue;
                    }
                    SpawnAt(card, qualitySpots[i], rng, spawned);
                }
            }

            // scrappers
            List<Vector4> scrapperSpots = ParseSpots(ScrapperSpots.Value);
            int scrappers = Mathf.Min(Mathf.Max(0, ScrapperCount.Value), scrapperSpots.Count);
            // Every scrapper uses the same card, so no tier roll is made.
            for (int i = 0; i < scrappers; i++)
                SpawnAt(scrapperCard, scrapperSpots[i], rng, spawned);

            // Waits a second so the spawned shop terminals can initialise before they are checked
            // for a pickup.
            yield return new WaitForSeconds(1f);
            foreach (GameObject go in spawned)
            {
                if (!go) continue;
                ShopTerminalBehavior stb = go.GetComponent<ShopTerminalBehavior>();
                if (!stb) continue;
                try
                {
                    // Only terminals without a pickup get a new one, so terminals that already
                    // rolled keep theirs. Errors are caught per object, so one failing terminal
                    // does not stop the rest.
                    if (stb.CurrentPickupIndex() == PickupIndex.none) stb.GenerateNewPickupServer();
                }
                catch (Exception e) { Log.LogError(e); }
            }

            Log.LogInfo("Bazaar: spawned " + spawned.Count + " interactables.");
        }

        // ---------------- newt never kicks ----------------
        static bool KickOnEnterPrefix(EntityStates.NewtMonster.KickFromShop __instance)
        {
            // With the option off, the original OnEnter runs untouched.
            if (!NoKickOut.Value) return true;
            try
            {
                // Sends the state machine straight back to its main state. Returning false then
                // skips the original OnEnter, so no kick happens.
                if (__instance.outer) __instance.outer.SetNextStateToMain();
            }
            catch (Exception e) { Log.LogError(e); }
            return false;
        }
        /// <summary>
        /// Skips the original FixedUpdate and OnExit whenever NoKickOut is on, matching the skipped
        /// OnEnter.
        /// </summary>
        static bool KickSkipPrefix() { return !NoKickOut.Value; }

        // ---------------- newt health ----------------
        static void OnBodyStart(CharacterBody body)
        {
            try
            {
                // Server only, and only when the multiplier is above 1. A value of 1 or less
                // leaves the Newt unchanged.
                if (!NetworkServer.active || !body || !body.master || NewtHealthMult.Value <= 1f) return;
                if (body.bodyIndex != BodyCatalog.FindBodyIndex("ShopkeeperBody")) return;
                // The marker component on the master limits the boost to once per master, even if
                // its body starts again.
                if (body.master.GetComponent<NewtBuffed>()) return;
                body.master.gameObject.AddComponent<NewtBuffed>();
                Inventory inv = body.master.inventory;
                if (!inv) return;
                int have = inv.GetItemCountPermanent(RoR2Content.Items.BoostHp);
                float currentMult = 1f + 0.1f * have;
                // Treats each BoostHp stack as +10% and adds stacks so the total becomes the
                // current multiplier times NewtHealthMult. Example: 0 stacks and multiplier 10
                // give currentMult 1 and extra round((10 - 1) * 10) = 90, so 1 + 0.1 * 90 = 10x.
                // With 5 stacks, currentMult is 1.5 and extra is round((15 - 1.5) * 10) = 135, for
                // 140 stacks = 15x.
                int extra = Mathf.RoundToInt((currentMult * NewtHealthMult.Value - currentMult) * 10f);
                if (extra > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostHp, extra);
            }
            catch (Exception e) { Log.LogError(e); }
        }

        // ---------------- command essence ----------------
        static void SpawnCommandEssence(Xoroshiro128Plus rng)
        {
            if (!EssenceEnabled.Value) return;
            int stageClears = Run.instance.stageClearCount;
            if (stageClears < 1) return; // only after at least one cleared stage
            string[] tiers = EssenceTiers.Value.Split(',');
            // Stage clear N maps to list entry N-1. With ApplyOnLoops on, the index wraps modulo
            // 5: after 6 clears, index 5 becomes 0. Index 4 reads a fifth entry, which the default
            // four-entry list lacks, so nothing spawns.
            int index = stageClears - 1;
            if (EssenceOnLoops.Value) index = index % 5;
            if (index >= tiers.Length) return;
            // Unknown names such as "none" fall to the default case and spawn nothing.
            string which = tiers[index].Trim().ToLowerInvariant();

            List<PickupIndex> drops;
            switch (which)
            {
                case "white": drops = Run.instance.availableTier1DropList; break;
                case "green": drops = Run.instance.availableTier2DropList; break;
                case "red": drops = Run.instance.availableTier3DropList; break;
                case "boss": drops = Run.instance.availableBossDropList; break;
                default: return;
            }
            // Empty or missing drop lists give nothing instead of an out-of-range pick.
            if (drops == null || drops.Count == 0) return;
            PickupIndex pick = drops[rng.RangeInt(0, drops.Count)];

            Vector3 pos; Quaternion rot;
            GetEssencePosition(out pos, out rot);

            // The droplet carries the COMMAND artifact flag and is launched straight up with
            // velocity 10 from the computed position.
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
            {
                pickupIndex = pick,
                position = pos,
                rotation = Quaternion.identity,
                artifactFlag = GenericPickupController.PickupArtifactFlag.COMMAND
            }, pos, Vector3.up * 10f);
            Log.LogInfo("Spawned " + tiers[index].Trim() + " Command Essence at " + pos);
        }

        /// <summary>
        /// Collects the transform of each PurchaseInteraction whose GameObject name contains
        /// "LunarCauldron", ignoring case. The list is rebuilt on every call and may be empty.
        /// </summary>
        static List<Transform> FindCauldrons()
        {
            List<Transform> list = new List<Transform>();
            PurchaseInteraction[] pis = UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>();
            foreach (PurchaseInteraction pi in pis)
            {
                if (!pi) continue;
                if (pi.gameObject.name.IndexOf("LunarCauldron", StringComparison.OrdinalIgnoreCase) >= 0)
                    list.Add(pi.gameObject.transform);
            }
            return list;
        }

        static void GetEssencePosition(out Vector3 pos, out Quaternion rot)
        {
            List<Transform> cauldrons = FindCauldrons();
            // At least two cauldrons are needed to define a midpoint and facing. Otherwise the
            // configured fallback is used.
            if (cauldrons.Count >= 2)
            {
                // use the two closest cauldrons
                Transform a = cauldrons[0], b = cauldrons[1];
                // Checks every pair and keeps the closest by squared distance, which ranks pairs
                // the same as true distance without a square root.
                float best = float.MaxValue;
                for (int i = 0; i < cauldrons.Count; i++)
                    for (int j = i + 1; j < cauldrons.Count; j++)
                    {
                        float d = (cauldrons[i].position - cauldrons[j].position).sqrMagnitude;
                        if (d < best) { best = d; a = cauldrons[i]; b = cauldrons[j]; }
                    }
                Vector3 mid = (a.position + b.position) * 0.5f;
                // The summed forward vectors, flattened to the horizontal plane, give a shared
                // facing for the pair.
                Vector3 forward = a.forward + b.forward;
                forward.y = 0f;
                // If the two facings nearly cancel, for example when the cauldrons face each
                // other, this uses the horizontal perpendicular of the line between them, whose
                // sign depends on which cauldron is a.
                if (forward.sqrMagnitude < 0.01f)
                {
                    Vector3 axis = (b.position - a.position); axis.y = 0f;
                    forward = Vector3.Cross(Vector3.up, axis);
                }
                forward.Normalize();
                // Starts 5 units above the offset point and casts down 20 units onto world
                // geometry, so a floor up to 15 units below the midpoint height is found. Without
                // a hit, the raised point is kept.
                Vector3 p = mid + forward * EssenceDistance.Value + Vector3.up * 5f;
                RaycastHit hit;
                if (Physics.Raycast(p, Vector3.down, out hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    p = hit.point;
                // Lifts the final point 1 unit off the floor.
                pos = p + Vector3.up * 1.0f;
                rot = Quaternion.LookRotation(-forward);
                Log.LogInfo("Command Essence placed between cauldrons " + a.gameObject.name + " and " + b.gameObject.name);
                return;
            }
            Log.LogWarning("Bazaar cauldrons not found; using fallback position.");
            // A malformed fallback string drops back to these hard-coded coordinates.
            pos = ParseVector(EssenceFallbackPosition.Value, new Vector3(-81.5f, -23.6f, -46.3f));
            rot = Quaternion.identity;
        }

        // ---------------- helpers ----------------
        static Vector3 ParseVector(string s, Vector3 fallback)
        {
            try
            {
                // Needs at least three comma-separated numbers in invariant culture, and extra
                // fields are ignored. Fewer fields or a bad number throws, and the catch returns
                // the fallback.
                string[] p = s.Split(',');
                CultureInfo c = CultureInfo.InvariantCulture;
                return new Vector3(float.Parse(p[0], c), float.Parse(p[1], c), float.Parse(p[2], c));
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Spawns exactly at the given point with yaw-only rotation, using Direct placement instead
        /// of a placement search. Any exception is logged and gives null.
        /// </summary>
        static GameObject Spawn(InteractableSpawnCard card, Vector3 pos, float yaw, Xoroshiro128Plus rng)
        {
            try
            {
                DirectorSpawnRequest request = new DirectorSpawnRequest(card, new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Direct,
                    position = pos
                }, rng);
                SpawnCard.SpawnResult result = card.DoSpawn(pos, Quaternion.Euler(0f, yaw, 0f), request);
                return result.spawnedInstance;
            }
            catch (Exception e) { Log.LogError(e); return null; }
        }

        static void SpawnAt(InteractableSpawnCard card, Vector4 spot, Xoroshiro128Plus rng, List<GameObject> spawned)
        {
            // Skips null cards, which includes assets whose async load has not finished.
            if (!card) { Log.LogWarning("Spawn card not loaded; skipped."); return; }
            Vector3 pos = new Vector3(spot.x, spot.y, spot.z);
            RaycastHit hit;
            // Casts from 6 units above the configured point down 15 units, so the floor is found
            // anywhere from 6 above to 9 below it. This is the y snapping the placement config
            // mentions, and without a hit the raw y is used.
            if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out hit, 15f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            GameObject go = Spawn(card, pos, spot.w, rng);
            if (go) { spawned.Add(go); Log.LogInfo("Spawned " + card.name + " at " + pos); }
            else Log.LogWarning("Failed to spawn " + card.name + " at " + pos);
        }

        /// <summary>
        /// Splits on ';' then ','. Entries with fewer than three fields, such as the empty one
        /// after a trailing ';', are skipped, and unparsable ones are logged and skipped. Yaw
        /// defaults to 0. Example: "1,2,3; 4,5,6,90" gives (1,2,3,0) and (4,5,6,90).
        /// </summary>
        static List<Vector4> ParseSpots(string value)
        {
            List<Vector4> list = new List<Vector4>();
            CultureInfo c = CultureInfo.InvariantCulture;
            string[] entries = value.Split(';');
            foreach (string entry in entries)
            {
                string[] f = entry.Split(',');
                if (f.Length < 3) continue;
                try
                {
                    list.Add(new Vector4(
                        float.Parse(f[0].Trim(), c),
                        float.Parse(f[1].Trim(), c),
                        float.Parse(f[2].Trim(), c),
                        f.Length > 3 ? float.Parse(f[3].Trim(), c) : 0f));
                }
                catch { Log.LogWarning("Bad position entry: " + entry); }
            }
            return list;
        }

        /// <summary>
        /// Weighted pick over white, green, red and boss that returns 0-3. Negative weights count
        /// as 0, and an all-zero total returns 0. Example with 70,20,5,5: a normalized roll of 0.8
        /// gives 80, minus 70 leaves 10, and minus 20 goes negative, so the result is 1 (green).
        /// </summary>
        static int PickTier(Xoroshiro128Plus rng, float w, float g, float r, float b)
        {
            float total = Mathf.Max(0f, w) + Mathf.Max(0f, g) + Mathf.Max(0f, r) + Mathf.Max(0f, b);
            if (total <= 0f) return 0;
            float roll = rng.nextNormalizedFloat * total;
            if ((roll -= Mathf.Max(0f, w)) < 0f) return 0;
            if ((roll -= Mathf.Max(0f, g)) < 0f) return 1;
            if ((roll -= Mathf.Max(0f, r)) < 0f) return 2;
            // Reached when the roll survives all three subtractions.
            return 3;
        }

        /// <summary>
        /// Resolves the quality mod's nested spawn-card class by assembly-qualified name at
        /// runtime. Returns a four-slot array in QualityFields order whose entries stay null for a
        /// missing type or field, or after an error.
        /// </summary>
        static InteractableSpawnCard[] GetQualityCards()
        {
            InteractableSpawnCard[] cards = new InteractableSpawnCard[QualityFields.Length];
            try
            {
                Type t = Type.GetType("ItemQualities.ItemQualitiesContent+SpawnCards, ItemQualities");
                if (t == null) return cards;
                for (int i = 0; i < QualityFields.Length; i++)
                {
                    // Accepts public or non-public static fields.
                    FieldInfo f = t.GetField(QualityFields[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (f != null) cards[i] = f.GetValue(null) as InteractableSpawnCard;
                }
            }
            catch (Exception e) { Log.LogError(e); }
            return cards;
        }
    }
}
