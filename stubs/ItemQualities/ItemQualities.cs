// Stand-in for the Quality mod (GUID com.Gorakh.ItemQualities), which three plug-ins call by
// reflection: the quality tiers, a catalog of quality pickups (one pickup of its own for each item
// and tier, named after both), and quality printers that offer quality pickups of their tier.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ItemQualities
{
    public enum QualityTier { Uncommon, Rare, Epic, Legendary }

    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.0.0")]
    public class ItemQualitiesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ItemQualitiesContent.SpawnCards.QualityDuplicator = QualityPrinterCard("Duplicator");
            ItemQualitiesContent.SpawnCards.QualityDuplicatorLarge = QualityPrinterCard("DuplicatorLarge");
            ItemQualitiesContent.SpawnCards.QualityDuplicatorMilitary = QualityPrinterCard("DuplicatorMilitary");
            ItemQualitiesContent.SpawnCards.QualityDuplicatorWild = QualityPrinterCard("DuplicatorWild");
        }

        private static InteractableSpawnCard QualityPrinterCard(string printer)
        {
            var card = ScriptableObject.CreateInstance<QualityPrinterSpawnCard>();
            card.name = "iscQuality" + printer;
            card.prefab = Addressables.LoadAssetAsync<InteractableSpawnCard>($"RoR2/Base/{printer}/isc{printer}.asset").WaitForCompletion().prefab;
            return card;
        }
    }

    public static class QualityCatalog
    {
        private static readonly Dictionary<(PickupIndex, QualityTier), PickupIndex> qualityPickups = new Dictionary<(PickupIndex, QualityTier), PickupIndex>();

        /// <summary>The item's pickup at that quality; a pickup that is not an item stays as it is.</summary>
        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickupIndex, QualityTier qualityTier)
        {
            var def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None) return pickupIndex;
            if (qualityPickups.TryGetValue((pickupIndex, qualityTier), out var known)) return known;
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = def.internalName + " (" + qualityTier + ")";
            item.tier = def.itemTier;
            return qualityPickups[(pickupIndex, qualityTier)] = PickupCatalog.FindPickupIndex(ItemCatalog.Register(item));
        }
    }

    public static class ItemQualitiesContent
    {
        public static class SpawnCards
        {
            public static InteractableSpawnCard QualityDuplicator, QualityDuplicatorLarge, QualityDuplicatorMilitary, QualityDuplicatorWild;
        }
    }

    /// <summary>A vanilla printer whose offer is turned into its Uncommon-quality pickup.</summary>
    public class QualityPrinterSpawnCard : InteractableSpawnCard
    {
        public override SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            var result = base.DoSpawn(position, rotation, directorSpawnRequest);
            result.spawnedInstance.AddComponent<QualityOffer>();
            return result;
        }
    }

    public class QualityOffer : MonoBehaviour
    {
        private void Start()
        {
            var terminal = GetComponent<ShopTerminalBehavior>();
            terminal.SetPickupIndex(QualityCatalog.GetPickupIndexOfQuality(terminal.CurrentPickupIndex(), QualityTier.Uncommon));
        }
    }
}
