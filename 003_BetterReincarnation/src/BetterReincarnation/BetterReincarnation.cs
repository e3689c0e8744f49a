/*
 * Drops one PageDie pickup at a fixed point when the server starts a stage whose scene name is in
 * the position table, under two config settings. Awake binds the settings and hooks the
 * stage-start and run-start events. OnRunStart zeroes the shared static trialCount. OnStageStart
 * increments that count for each matching stage and then decides whether to spawn.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Artifacts;
using RoR2.ExpansionManagement;
using RoR2.UI;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System;
using System.IO;
using Path = System.IO.Path;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Events;
using RoR2.CharacterAI;
using UnityEngine.Networking;
using UnityEngine.Bindings;

namespace BetterReincarnation
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class BetterReincarnation : BaseUnityPlugin
    {
        public const string PluginGUID = "com." + PluginAuthor + "." + PluginName;
        public const string PluginAuthor = "Renvirix";
        public const string PluginName = "BetterReincarnation";
        public const string PluginVersion = "1.2.0";
        public static ConfigEntry<int> trialRequirement { get; set; }
        public static ConfigEntry<bool> everyTrial { get; set; }
        /// <summary>
        /// Static, so the count is shared by every instance and counts only matching stages since
        /// the last run start.
        /// </summary>
        public static int trialCount = 0;

        // Fixed page spawn points for the trial scenes
        private static readonly Dictionary<string, Vector3> PagePositions = new Dictionary<string, Vector3>
        {
            { "sad1",  new Vector3(-4768.42f, 70.14f, -5173.27f) },
            { "soul1", new Vector3(4420.31f, -2410.97f, 1230.51f) },
            { "surv2", new Vector3(3295.17f, -976.83f, -2154.03f) },
        };

        public void Awake()
        {
            trialRequirement = Config.Bind(
                "Better Reincarnation",
                "Trial Requirement",
                1,
                "Number of trials that must be entered in a run before pages start spawning. 1 = from the first trial."
            );

            everyTrial = Config.Bind(
                "Better Reincarnation",
                "Every Trial",
                true,
                "If true, a page spawns in every trial from the requirement onward. If false, only once (original behaviour)."
            );

            Stage.onStageStartGlobal += OnStageStart;
            Run.onRunStartGlobal += OnRunStart;
        }

        private void OnStageStart(Stage stage)
        {
            // Only the server counts and spawns; clients return before the increment, so their
            // count stays at zero.
            if (!NetworkServer.active || !stage || !stage.sceneDef) return;

            // Scenes missing from the table neither spawn a page nor count toward the requirement.
            if (!PagePositions.TryGetValue(stage.sceneDef.cachedName, out Vector3 pos)) return;

            trialCount++;

            // With a requirement of 2, every-trial mode spawns on the second and each later trial,
            // while single mode spawns only on the second. A requirement of 0 spawns from the
            // first trial in every-trial mode and never in single mode.
            bool shouldSpawn = everyTrial.Value
                ? trialCount >= trialRequirement.Value
                : trialCount == trialRequirement.Value;
            if (!shouldSpawn) return;

            try
            {
                // The droplet starts at the table position with zero velocity.
                PickupDropletController.CreatePickupDroplet(
                    new GenericPickupController.CreatePickupInfo
                    {
                        pickupIndex = PickupCatalog.FindPickupIndex(DLC4Content.Items.PageDie.itemIndex),
                        rotation = Quaternion.identity,
                    },
                    pos, Vector3.zero);
                Logger.LogMessage("Page Spawned! (trial " + trialCount + ")");
            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }
        }

        private void OnRunStart(Run run)
        {
            // Without this reset the count would carry over between runs in one session.
            trialCount = 0;
        }
    }
}
