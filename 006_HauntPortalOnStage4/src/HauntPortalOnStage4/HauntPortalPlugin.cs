/*
 * A BepInEx plugin that, on the server only, spawns a portal interactable near the teleporter once
 * it finishes charging on the fourth stage, and optionally on every fifth stage after that. Awake
 * loads the spawn card asynchronously into a static field and subscribes to the global charge
 * event, which OnDestroy removes. The handler first lets the director place the card around the
 * teleporter, then retries at a fixed point in front of it.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2.ContentManagement;

namespace HauntPortalOnStage4
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class HauntPortalPlugin : BaseUnityPlugin
    {
        public const string GUID = "custom.HauntPortalOnStage4";
        public const string NAME = "HauntPortalOnStage4";
        public const string VERSION = "1.0.0";

        private const string SpawnCardPath = "RoR2/DLC3/iscHardwareProgPortal_Haunt.asset";

        /// <summary>
        /// Set only when the async load completes, so a teleporter charged before then logs an
        /// error instead of spawning.
        /// </summary>
        private static InteractableSpawnCard hauntPortalCard;

        private ConfigEntry<bool> applyOnLoops;

        private void Awake()
        {
            applyOnLoops = Config.Bind("General", "ApplyOnLoops", false,
                "If true, also spawns the portal on the 4th stage of every loop (stage 9, 14, ...).");

            Addressables.LoadAssetAsync<InteractableSpawnCard>(SpawnCardPath).Completed += handle =>
            {
                hauntPortalCard = handle.Result;
                if (hauntPortalCard == null) Logger.LogError("Failed to load " + SpawnCardPath);
            };

            // Removed in OnDestroy so the static event stops calling a destroyed plugin.
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
        }

        private void OnDestroy()
        {
            TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterCharged;
        }

        private void OnTeleporterCharged(TeleporterInteraction teleporter)
        {
            // Only the server spawns, since NetworkServer.active is true only there.
            if (!NetworkServer.active || Run.instance == null || teleporter == null) return;

            int stageNumber = Run.instance.stageClearCount; // 0-indexed: 3 == 4th stage
            // With loops on, counts 3, 8 and 13 all leave remainder 3 modulo 5 and spawn; with
            // loops off, only 3 does.
            bool shouldSpawn = applyOnLoops.Value
                ? (stageNumber % 5 == 3)
                : (stageNumber == 3);
            if (!shouldSpawn) return;

            if (hauntPortalCard == null)
            {
                Logger.LogError("Haunt portal spawn card not loaded; cannot spawn portal.");
                return;
            }

            // Approximate mode lets the director choose a spot 10 to 40 units from the teleporter.
            var placement = new DirectorPlacementRule
            {
                minDistance = 10f,
                maxDistance = 40f,
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                position = teleporter.transform.position
            };

            var spawnRequest = new DirectorSpawnRequest(hauntPortalCard, placement, Run.instance.stageRng);
            GameObject spawned = DirectorCore.instance != null ? DirectorCore.instance.TrySpawnObject(spawnRequest) : null;

            if (spawned == null)
            {
                // Fallback: spawn directly in front of the teleporter, dropped to ground.
                Vector3 spot = teleporter.transform.position + teleporter.transform.forward * 12f + Vector3.up * 5f;
                // Casts down up to 50 units from a point 12 units ahead and 5 units up; with no
                // World hit, that raised point is kept.
                if (Physics.Raycast(spot, Vector3.down, out RaycastHit hit, 50f, LayerMask.GetMask("World")))
                    spot = hit.point;

                // spawnRequest is reused, so this retry relies on it holding this same placement
                // object.
                placement.placementMode = DirectorPlacementRule.PlacementMode.Direct;
                placement.position = spot;

                spawned = DirectorCore.instance != null ? DirectorCore.instance.TrySpawnObject(spawnRequest) : null;
            }

            if (spawned != null)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<style=cIsUtility>An Encrypted Portal has opened...</style>"
                });
                Logger.LogInfo("Spawned Solutional Haunt portal at " + spawned.transform.position);
            }
            else
            {
                Logger.LogError("Failed to spawn Solutional Haunt portal.");
            }
        }
    }
}
