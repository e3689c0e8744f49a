/*
 * A BepInEx plugin for Risk of Rain 2 that, on the server, places a Shrine of Halcyon on the first
 * and second stage of a run (and of later loops if configured) when none spawned on its own, and
 * strengthens Halcyonites that the shrine's combat directors spawn. Awake binds the config, starts
 * an async load of the spawn card, caches the Halcyonite body index once the game has loaded,
 * subscribes to scene population and installs two Harmony postfixes. The shrine's Start postfix
 * hooks its directors. After a short delay, each spawned monster gets BoostHp items and a
 * HalcyonBuffed marker holding a damage multiplier, which the RecalculateStats postfix applies
 * after each stat recalculation.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace GuaranteedHalcyonShrine
{
    [BepInPlugin("custom.GuaranteedHalcyonShrine", "GuaranteedHalcyonShrine", "1.1.0")]
    [BepInDependency("Onyx.HalcyonKnight", BepInDependency.DependencyFlags.SoftDependency)]
    public class GuaranteedHalcyonShrinePlugin : BaseUnityPlugin
    {
        internal static GuaranteedHalcyonShrinePlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> GuaranteeStage1;
        internal static ConfigEntry<bool> GuaranteeStage2;
        internal static ConfigEntry<bool> ApplyOnLoops;
        internal static ConfigEntry<string> SpawnCardPath;
        internal static ConfigEntry<bool> BuffEnabled;
        internal static ConfigEntry<bool> GildedOnly;
        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;

        /// <summary>
        /// Null until the async load in Awake completes, so shrine placement is skipped until then.
        /// </summary>
        private static InteractableSpawnCard shrineCard;
        /// <summary>
        /// Stays None until RoR2Application.onLoad fires and the body catalog can resolve the name.
        /// </summary>
        private static BodyIndex halcyoniteBodyIndex = BodyIndex.None;
        /// <summary>
        /// Null when the damage setter cannot be found, which turns the damage multiplier into a
        /// no-op.
        /// </summary>
        private static Action<CharacterBody, float> setDamage;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            GuaranteeStage1 = Config.Bind("Spawn", "GuaranteeStage1", true,
                "Guarantee a Shrine of Halcyon on stage 1.");
            GuaranteeStage2 = Config.Bind("Spawn", "GuaranteeStage2", true,
                "Guarantee a Shrine of Halcyon on stage 2.");
            ApplyOnLoops = Config.Bind("Spawn", "ApplyOnLoops", false,
                "If true, also guarantee on stages 6/7, 11/12, ...");
            SpawnCardPath = Config.Bind("Spawn", "SpawnCardPath", "RoR2/DLC2/iscShrineHalcyonite.asset",
                "Addressable path of the shrine spawn card. Alternative: RoR2/DLC2/iscShrineHalcyoniteTier1.asset");

            BuffEnabled = Config.Bind("Halcyonite", "Enabled", true,
                "Buff the Gilded Halcyonite spawned by the Shrine of Halcyon.");
            GildedOnly = Config.Bind("Halcyonite", "GildedOnly", true,
                "If true, only shrine-spawned Halcyonites with the Gilded (Aurelionite) elite affix are buffed. If false, every Halcyonite spawned by the shrine is buffed.");
            HealthMultiplier = Config.Bind("Halcyonite", "HealthMultiplier", 2.0f,
                "Max health multiplier (2 = double).");
            DamageMultiplier = Config.Bind("Halcyonite", "DamageMultiplier", 3.0f,
                "Damage multiplier (3 = triple). Applied as an exact multiplier on top of all other damage bonuses.");

            // The path is read once here, so changing SpawnCardPath takes effect only on the next
            // game start.
            var load = Addressables.LoadAssetAsync<InteractableSpawnCard>(SpawnCardPath.Value);
            load.Completed += h =>
            {
                shrineCard = h.Result;
                if (!shrineCard)
                    Log.LogError("Shrine spawn card not found: " + SpawnCardPath.Value);
            };

            RoR2Application.onLoad += () =>
                halcyoniteBodyIndex = BodyCatalog.FindBodyIndex("HalcyoniteBody");

            SceneDirector.onPostPopulateSceneServer += OnPostPopulateScene;

            var harmony = new Harmony("custom.GuaranteedHalcyonShrine");

            // A delegate bound directly to the setter is cheap per call. If binding fails, the
            // fallback uses MethodInfo.Invoke, which is slower but gives the same result.
            var dmgSetter = AccessTools.PropertySetter(typeof(CharacterBody), "damage");
            if (dmgSetter != null)
            {
                try
                {
                    setDamage = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), dmgSetter);
                }
                catch
                {
                    setDamage = (b, v) => dmgSetter.Invoke(b, new object[] { v });
                }
            }
            else
            {
                Log.LogError("CharacterBody.damage setter not found; damage multiplier disabled.");
            }

            // RecalculateStats is patched for every CharacterBody, so the postfix must filter
            // cheaply on the marker.
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"),
                postfix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), "RecalculateStatsPostfix"));
            harmony.Patch(AccessTools.Method(typeof(HalcyoniteShrineInteractable), "Start"),
                postfix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), "ShrineStartPostfix"));
        }

        private static void OnPostPopulateScene(SceneDirector director)
        {
            try
            {
                if (!NetworkServer.active || !Run.instance || !shrineCard)
                    return;

                SceneDef current = SceneCatalog.mostRecentSceneDef;
                if (!current || current.sceneType != SceneType.Stage)
                    return;

                // stageClearCount is 0 on stage 1 and 1 on stage 2, so pos 0 and 1 map to those
                // stages. For example, with ApplyOnLoops on, a count of 5 gives pos 0 (stage 6)
                // and 6 gives pos 1 (stage 7), while 7 gives pos 2 and no shrine.
                int cleared = Run.instance.stageClearCount;
                if (cleared >= 5 && !ApplyOnLoops.Value)
                    return;

                int pos = cleared % 5;
                bool guarantee = (pos == 0 && GuaranteeStage1.Value) || (pos == 1 && GuaranteeStage2.Value);
                if (!guarantee)
                    return;

                // Don't add a second shrine if one already spawned.
                if (UnityEngine.Object.FindObjectOfType<HalcyoniteShrineInteractable>())
                    return;

                var placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Random
                };

                // Random placement draws from stageRng. TrySpawnObject returns null when no valid
                // spot is found, which the log below reports.
                GameObject shrine = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(shrineCard, placement, Run.instance.stageRng));
                Log.LogInfo(shrine
                    ? "Spawned guaranteed Shrine of Halcyon."
                    : "Failed to place Shrine of Halcyon.");
            }
            catch (Exception e)
            {
                Log.LogError(e);
            }
        }

        /// <summary>
        /// Runs after the game's own recalculation, so the multiplier scales the value just
        /// computed and lands on top of all other damage bonuses.
        /// </summary>
        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (setDamage == null)
                return;
            if (!__instance || !__instance.master)
                return;
            HalcyonBuffed marker = __instance.master.GetComponent<HalcyonBuffed>();
            // A multiplier within 0.0001 of 1 is skipped as a no-op. A multiplier of 0 sets damage
            // to 0.
            if (marker && Mathf.Abs(marker.damageMult - 1f) > 0.0001f)
                setDamage(__instance, __instance.damage * marker.damageMult);
        }

        /// <summary>
        /// The director fields are read by reflection. A missing field or a null value reaches Hook
        /// as null and is ignored.
        /// </summary>
        private static void ShrineStartPostfix(HalcyoniteShrineInteractable __instance)
        {
            if (!NetworkServer.active || !__instance)
                return;
            Hook(AccessTools.Field(typeof(HalcyoniteShrineInteractable), "combatDirector")?.GetValue(__instance) as CombatDirector);
            Hook(AccessTools.Field(typeof(HalcyoniteShrineInteractable), "activationDirector")?.GetValue(__instance) as CombatDirector);
        }

        private static void Hook(CombatDirector director)
        {
            if (!director || director.onSpawnedServer == null)
                return;
            // A listener is added for each shrine instance that runs Start, covering both its
            // combat and activation directors.
            director.onSpawnedServer.AddListener(OnShrineSpawnedMonster);
        }

        private static void OnShrineSpawnedMonster(GameObject masterObject)
        {
            if (!BuffEnabled.Value || !masterObject)
                return;
            // Coroutines need a MonoBehaviour host, so the static handler runs them on the plugin
            // instance stored in Awake.
            Instance.StartCoroutine(BuffWhenReady(masterObject));
        }

        private static IEnumerator BuffWhenReady(GameObject masterObject)
        {
            // Body, inventory and elite checks happen only after this half-second wait. The master
            // may have been destroyed in the meantime, hence the check that follows.
            yield return new WaitForSeconds(0.5f);
            if (!masterObject)
                yield break;
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master || !master.inventory)
                yield break;
            CharacterBody body = master.GetBody();
            if (!body || body.bodyIndex != halcyoniteBodyIndex)
                yield break;
            if (GildedOnly.Value)
            {
                BuffDef gilded = DLC2Content.Buffs.EliteAurelionite;
                EquipmentDef gildedEquipment = DLC2Content.Equipment.EliteAurelioniteEquipment;
                // Either the Gilded elite buff or the Gilded elite equipment in the master's
                // inventory counts as Gilded.
                bool isGilded = (gilded && body.HasBuff(gilded))
                             || (gildedEquipment && master.inventory.currentEquipmentIndex == gildedEquipment.equipmentIndex);
                if (!isGilded)
                    yield break;
            }
            // The marker prevents a second buff if the same master is reported again.
            if (master.GetComponent<HalcyonBuffed>())
                yield break;

            HalcyonBuffed marker = master.gameObject.AddComponent<HalcyonBuffed>();
            // Each BoostHp stack is treated as +10% max health. For example, a multiplier of 2.0
            // gives (2-1)*10 = 10 stacks, and 1.25 rounds to 3 stacks (+30%), worked out in
            // decimal so that 1.05 gives 1 stack. Values at or below 1 give no stacks, so health is
            // never lowered.
            int hpStacks = Mathf.Max(0, (int)Math.Round(((decimal)HealthMultiplier.Value - 1m) * 10m, MidpointRounding.AwayFromZero));
            if (hpStacks > 0)
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, hpStacks);
            float before = body.damage;
            // Negative settings are clamped to 0 rather than inverting damage.
            marker.damageMult = Mathf.Max(0f, DamageMultiplier.Value);
            // Forces an immediate recalculation so the new BoostHp stacks and the marker's
            // multiplier show up in the logged damage.
            body.RecalculateStats();
            Log.LogInfo("Buffed shrine Halcyonite: +" + (hpStacks * 10) + "% HP, damage " + before + " -> " + body.damage + " (x" + marker.damageMult + ").");
        }
    }

    /// <summary>
    /// Lives on the master object, where RecalculateStatsPostfix finds it through the body's
    /// master.
    /// </summary>
    public class HalcyonBuffed : MonoBehaviour
    {
        public float damageMult = 1f;
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared locally so assembly-level IgnoresAccessChecksTo attributes compile. The runtime
    /// recognizes this attribute by name and then skips access checks against the named assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { AssemblyName = assemblyName; }
        public string AssemblyName { get; }
    }
}
