// Stand-in for the game's content definitions and catalogs: items, equipment, buffs, elites,
// pickups, bodies, scenes and stage pools, the random number generator and weighted selections.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    /// <summary>
    /// Lacks VoidTier3 and VoidBoss, which the game's ItemTier has after VoidTier2.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2 }
    /// <summary>
    /// Lacks the game's Lunar and Void teams, so only these three teams exist in this stub.
    /// </summary>
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum SceneType { Invalid = -1, Menu, Stage, Intermission }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        /// <summary>The buff a body has while it holds this equipment (an elite's affix).</summary>
        public BuffDef passiveBuffDef;
    }

    public class BuffDef : ScriptableObject { }

    public class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;
        public float healthBoostCoefficient = 1f;
        public float damageBoostCoefficient = 1f;
    }

    public static class RoR2Application
    {
        /// <summary>Raised once the game has loaded and its catalogs are built.</summary>
        public static Action onLoad;
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> itemDefs = new List<ItemDef>();

        /// <summary>Gives the item its index and its pickup.</summary>
        public static ItemIndex Register(ItemDef def)
        {
            def.itemIndex = (ItemIndex)itemDefs.Count;
            itemDefs.Add(def);
            PickupCatalog.Register(new PickupDef { internalName = def.name, itemIndex = def.itemIndex, itemTier = def.tier });
            return def.itemIndex;
        }

        public static ItemIndex FindItemIndex(string name) => itemDefs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < itemDefs.Count ? itemDefs[(int)index] : null;
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();

        public static EquipmentIndex Register(EquipmentDef def)
        {
            def.equipmentIndex = (EquipmentIndex)equipmentDefs.Count;
            equipmentDefs.Add(def);
            PickupCatalog.Register(new PickupDef { internalName = def.name, itemIndex = ItemIndex.None, equipmentIndex = def.equipmentIndex, itemTier = ItemTier.NoTier });
            return def.equipmentIndex;
        }

        public static EquipmentIndex FindEquipmentIndex(string name) => equipmentDefs.FirstOrDefault(d => d.name == name)?.equipmentIndex ?? EquipmentIndex.None;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipmentDefs.Count ? equipmentDefs[(int)index] : null;
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "none";
    }

    public class PickupDef
    {
        public string internalName;
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
    }

    public static class PickupCatalog
    {
        private static readonly List<PickupDef> pickupDefs = new List<PickupDef>();

        internal static void Register(PickupDef def)
        {
            def.pickupIndex = new PickupIndex(pickupDefs.Count);
            pickupDefs.Add(def);
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => pickupDefs.FirstOrDefault(d => d.itemIndex == itemIndex && itemIndex != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) => pickupDefs.FirstOrDefault(d => d.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.value >= 0 && pickupIndex.value < pickupDefs.Count ? pickupDefs[pickupIndex.value] : null;
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        internal static void Register(GameObject bodyPrefab)
        {
            bodyPrefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)bodyPrefabs.Count;
            bodyPrefabs.Add(bodyPrefab);
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            var i = bodyPrefabs.FindIndex(p => p.name == bodyName);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }

        public static string GetBodyName(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Count ? bodyPrefabs[(int)bodyIndex].name : null;
    }

    public class SceneDef : ScriptableObject
    {
        public SceneType sceneType = SceneType.Stage;
        public SceneCollection destinationsGroup;
        internal SceneCollection loopedDestinationsGroup;
        public string cachedName => name;

        /// <summary>Where the teleporter leads: the looped pool once the run has gone round.</summary>
        internal SceneCollection NextStagePool(bool looped) => looped ? loopedDestinationsGroup : destinationsGroup;
    }

    public class SceneCollection : ScriptableObject
    {
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }

        [SerializeField] internal SceneEntry[] _sceneEntries = Array.Empty<SceneEntry>();

        internal SceneDef Pick(Xoroshiro128Plus rng)
        {
            var selection = new WeightedSelection<SceneDef>();
            foreach (var e in _sceneEntries) selection.AddChoice(e.sceneDef, e.weight);
            return selection.Count > 0 ? selection.Evaluate(rng.nextNormalizedFloat) : null;
        }
    }

    public static class SceneCatalog
    {
        internal static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static SceneDef mostRecentSceneDef { get; internal set; }
        public static SceneDef FindSceneDef(string name) => sceneDefs.FirstOrDefault(d => d.cachedName == name);
    }

    /// <summary>xoroshiro128+ seeded through splitmix64.</summary>
    public class Xoroshiro128Plus
    {
        private ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            var z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = ((a << 24) | (a >> 40)) ^ b ^ (b << 16);
                s1 = (b << 37) | (b >> 27);
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1UL << 24);
        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)Math.Max(1, maxExclusive - minInclusive));
        public float RangeFloat(float min, float max) => min + nextNormalizedFloat * (max - min);
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        public ChoiceInfo[] choices = new ChoiceInfo[0];
        public int Count { get; private set; }
        public float totalWeight { get; private set; }

        public void AddChoice(T value, float weight)
        {
            if (Count == choices.Length) Array.Resize(ref choices, Count * 2 + 4);
            choices[Count++] = new ChoiceInfo { value = value, weight = weight };
            totalWeight += weight;
        }

        /// <summary>The choice at this fraction (0 to 1) of the total weight.</summary>
        public T Evaluate(float normalizedIndex)
        {
            var at = normalizedIndex * totalWeight;
            for (var i = 0; i < Count; i++)
                if ((at -= choices[i].weight) < 0f) return choices[i].value;
            return choices[Count - 1].value;
        }
    }
}
