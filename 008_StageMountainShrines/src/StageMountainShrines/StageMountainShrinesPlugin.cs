/*
 * Adds Mountain Shrine effects to each stage's teleporter, with the number set in config per
 * stage, and can remove the extra boss drops those added effects would give. Awake binds the
 * config, looks up TeleporterInteraction's AddShrineStack by reflection, and patches teleporter
 * Start and BossGroup DropRewards. After a teleporter starts on the server, a coroutine calls
 * AddShrineStack the configured number of times and records how many succeeded in an AddedStacks
 * component on the teleporter. When that teleporter's boss group drops rewards and ExtraRewards is
 * off, the prefix subtracts the recorded count from bonusRewardCount once.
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
using UnityEngine.Networking;

namespace StageMountainShrines
{
    [BepInPlugin("custom.StageMountainShrines", "StageMountainShrines", "1.0.0")]
    public class StageMountainShrinesPlugin : BaseUnityPlugin
    {
        internal static StageMountainShrinesPlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ExtraRewards;
        internal static ConfigEntry<bool> ApplyOnLoops;
        /// <summary>
        /// Five entries, indexed by stage within a loop: index 0 holds the Stage1 setting.
        /// </summary>
        internal static ConfigEntry<int>[] StageStacks = new ConfigEntry<int>[5];
        /// <summary>
        /// Null if the method lookup fails, in which case ApplyStacks adds nothing.
        /// </summary>
        private static MethodInfo addShrineStack;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            int[] defaults = { 2, 2, 1, 1, 1 };
            for (int i = 0; i < StageStacks.Length; i++)
            {
                StageStacks[i] = Config.Bind("Stacks", "Stage" + (i + 1), defaults[i],
                    "Number of Mountain Shrine effects applied to the stage " + (i + 1) + " teleporter.");
            }
            ExtraRewards = Config.Bind("General", "ExtraRewards", false,
                "If true, the added Mountain Shrine effects also grant their extra boss item drops. " +
                "Shrines you activate yourself always give rewards.");
            ApplyOnLoops = Config.Bind("General", "ApplyOnLoops", false,
                "If true, stages 6-10, 11-15, ... use the Stage1-Stage5 values. If false, only the first loop is affected.");

            addShrineStack = AccessTools.Method(typeof(TeleporterInteraction), "AddShrineStack");

            var harmony = new Harmony("custom.StageMountainShrines");
            harmony.Patch(AccessTools.Method(typeof(TeleporterInteraction), "Start"),
                postfix: new HarmonyMethod(typeof(StageMountainShrinesPlugin), nameof(TeleporterStartPostfix)));
            harmony.Patch(AccessTools.Method(typeof(BossGroup), "DropRewards"),
                prefix: new HarmonyMethod(typeof(StageMountainShrinesPlugin), nameof(DropRewardsPrefix)));
        }

        /// <summary>
        /// Returns 0 when there is no run, or from the sixth stage on when ApplyOnLoops is off.
        /// Otherwise stageClearCount modulo 5 picks the entry: 7 clears gives index 2, the Stage3
        /// value. Negative config values clamp to 0.
        /// </summary>
        private static int GetStacksForCurrentStage()
        {
            if (!Run.instance) return 0;
            int stageCount = Run.instance.stageClearCount;
            if (stageCount >= 5 && !ApplyOnLoops.Value) return 0;
            int loopStage = stageCount % 5;
            return Mathf.Max(0, StageStacks[loopStage].Value);
        }

        private static void TeleporterStartPostfix(TeleporterInteraction __instance)
        {
            if (!NetworkServer.active || !__instance) return;
            int stacks = GetStacksForCurrentStage();
            if (stacks <= 0) return;
            Instance.StartCoroutine(ApplyStacks(__instance, stacks));
        }

        private static IEnumerator ApplyStacks(TeleporterInteraction tp, int stacks)
        {
            // Waits one frame before adding stacks, then checks again that the teleporter still
            // exists.
            yield return null;
            if (!tp || addShrineStack == null) yield break;
            int applied = 0;
            for (int i = 0; i < stacks; i++)
            {
                // The first exception stops the loop, and only successful calls are counted.
                try { addShrineStack.Invoke(tp, null); applied++; }
                catch (Exception e) { Log.LogError(e); break; }
            }
            // Reuses an existing marker, so counts from repeated runs add up.
            var marker = tp.GetComponent<AddedStacks>() ?? tp.gameObject.AddComponent<AddedStacks>();
            marker.count += applied;
            Log.LogInfo("Applied " + applied + " Mountain Shrine stack(s) to teleporter.");
        }

        /// <summary>
        /// Runs ahead of other DropRewards prefixes, so they see the reduced bonusRewardCount.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void DropRewardsPrefix(BossGroup __instance)
        {
            try
            {
                if (ExtraRewards.Value || !NetworkServer.active || !__instance) return;
                var tp = TeleporterInteraction.instance;
                // Only the current teleporter's boss group is adjusted.
                if (!tp || tp.bossGroup != __instance) return;
                var marker = tp.GetComponent<AddedStacks>();
                if (!marker || marker.count <= 0 || marker.consumed) return;
                // Three bonus rewards with two added stacks leaves one, and the result never drops
                // below 0. Setting consumed makes a later call skip the subtraction.
                __instance.bonusRewardCount = Mathf.Max(0, __instance.bonusRewardCount - marker.count);
                marker.consumed = true;
            }
            catch (Exception e) { Log.LogError(e); }
        }
    }

    /// <summary>
    /// Per-teleporter record of the stacks this plugin added, and whether they were already
    /// deducted from the rewards.
    /// </summary>
    public class AddedStacks : MonoBehaviour
    {
        public int count;
        public bool consumed;
    }
}
