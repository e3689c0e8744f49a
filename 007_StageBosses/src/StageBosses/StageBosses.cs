/*
 * Adds teleporter-boss and drop overrides for a Risk of Rain 2 server through BepInEx and Harmony.
 * Awake binds the config entries and registers one StageRule per stage in the shared static list,
 * starting an asynchronous load of each rule's spawn card. It then patches
 * CombatDirector.SetNextSpawnAsBoss, to force the rule's boss or swap a non-champion pick for a
 * champion, and BossGroup.DropRewards, to replace teleporter drops with the rule's items. A
 * body-start hook tags the boss group of the sanctum scavengers so their rewards are doubled once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace StageBosses
{
    /// <summary>
    /// Attached to a BossGroup by MarkSanctumGroup; applied is set the first time DropRewardsPrefix
    /// doubles the rewards, so a repeated call does not double them again.
    /// </summary>
    public class SanctumBossMarker : MonoBehaviour { public bool applied; }

    [BepInPlugin("custom.StageBosses", "StageBosses", "1.0.0")]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public class StageBossesPlugin : BaseUnityPlugin
    {
        public const string QualityGUID = "com.Gorakh.ItemQualities";
        internal static StageBossesPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// One stage's settings: the scene names it matches, its config toggles, the boss spawn
        /// card and the item names used for its drops.
        /// </summary>
        private class StageRule
        {
            public string[] scenes;
            /// <summary>
            /// dropsEnabled stays null when AddRule gets no drop description, and DropRewardsPrefix
            /// then leaves the game's drops alone.
            /// </summary>
            public ConfigEntry<bool> bossEnabled, dropsEnabled;
            public string cardPath;
            /// <summary>
            /// Null until the Addressables load started in AddRule completes, so a boss spawn
            /// chosen before then is not overridden.
            /// </summary>
            public CharacterSpawnCard card;
            public string[] items;
            /// <summary>
            /// True cycles through items in order from a random start; false draws each drop at
            /// random.
            /// </summary>
            public bool alternate;
            /// <summary>
            /// A negative value makes ToQuality return the pickup unchanged.
            /// </summary>
            public int qualityTier = -1;
        }
        private static readonly List<StageRule> rules = new List<StageRule>();
        /// <summary>
        /// Body names whose spawn starts the search for their boss group in OnBodyStart.
        /// </summary>
        private static readonly string[] sanctumScavs = { "ScavSanctum1Body", "ScavSanctum2Body", "ScavSanctum3Body" };

        private static ConfigEntry<bool> noHordes, sanctumDoubleReds;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            noHordes = Config.Bind("General", "DisableHordeOfMany", true, "The teleporter boss is never a Horde of Many on any stage.");
            sanctumDoubleReds = Config.Bind("LuridBasilica", "DoubleRedDrops", true, "The special scavenger boss in Lurid Basilica (sanctum) drops two red items per player instead of one.");

            // Only a matching scene name selects a rule, and RuleForScene returns the first match,
            // so a scene listed in two rules uses the earlier one.
            AddRule("AbyssalDepths", new[] { "dampcavesimple" },
                "RoR2/Base/MagmaWorm/cscMagmaWorm.asset",
                new[] { "FireballsOnHit" }, false, -1,
                "Magma Worm teleporter boss", "Molten Perforator teleporter drops");
            AddRule("SunderedGrove", new[] { "rootjungle" },
                "RoR2/Base/Vagrant/cscVagrant.asset",
                new[] { "NovaOnLowHealth" }, false, 0,
                "Wandering Vagrant teleporter boss", "Genesis Loop teleporter drops (Uncommon quality if Quality is installed)");
            AddRule("RepurposedCrater", new[] { "repurposedcrater" },
                "RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset",
                new[] { "ExtraEquipment", "RoboBallBuddy" }, true, -1,
                "Solus Control Unit teleporter boss", "Functional Coupler and Empathy Cores teleporter drops (alternating)");
            AddRule("SunkenTombs", new[] { "sunkentombs_wormsworms" },
                "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset",
                new[] { "ChainLightningVoid", "MissileVoid", "BearVoid" }, false, -1,
                "Void Devastator teleporter boss", "Polylute / Plasma Shrimp / Safer Spaces teleporter drops (random per drop)");
            // An empty item list with a null drop description gives this stage no GuaranteeDrops
            // entry, so only its boss is forced.
            AddRule("StagnantPipeworks", new[] { "swampybog_winslow" },
                "RoR2/Base/Scav/cscScav.asset",
                new string[] { }, false, -1,
                "Scavenger teleporter boss (bag drop unchanged)", null);
            AddRule("Tropics", new[] { "tropics_wormsworms", "tropicsnight_wormsworms" },
                "RoR2/Base/ElectricWorm/cscElectricWorm.asset",
                new[] { "LightningStrikeOnHit" }, false, -1,
                "Overloading Worm teleporter boss (Sunset and Midnight Tropics)", "Charged Perforator teleporter drops");

            var harmony = new Harmony("custom.StageBosses");
            harmony.Patch(AccessTools.Method(typeof(CombatDirector), "SetNextSpawnAsBoss"),
                postfix: new HarmonyMethod(typeof(StageBossesPlugin), "SetNextSpawnAsBossPostfix"));
            harmony.Patch(AccessTools.Method(typeof(BossGroup), "DropRewards"),
                prefix: new HarmonyMethod(typeof(StageBossesPlugin), "DropRewardsPrefix"));
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        private void AddRule(string section, string[] scenes, string cardPath, string[] items,
            bool alternate, int quality, string bossDesc, string dropDesc)
        {
            var r = new StageRule();
            r.scenes = scenes;
            r.bossEnabled = Config.Bind(section, "GuaranteeBoss", true, bossDesc);
            r.dropsEnabled = dropDesc != null ? Config.Bind(section, "GuaranteeDrops", true, dropDesc) : null;
            r.cardPath = cardPath;
            r.card = null;
            r.items = items;
            r.alternate = alternate;
            r.qualityTier = quality;
            // The rule is added at once and the card is filled in later by this callback, so
            // rule.card is null until the load completes.
            Addressables.LoadAssetAsync<CharacterSpawnCard>(cardPath).Completed += hnd => r.card = hnd.Result;
            rules.Add(r);
        }

        private static string SceneName()
        {
            SceneDef s = SceneCatalog.mostRecentSceneDef;
            return s ? s.cachedName : string.Empty;
        }

        private static StageRule RuleForScene()
        {
            string s = SceneName();
            return rules.FirstOrDefault(r => r.scenes.Contains(s));
        }

        /// <summary>
        /// Follows card, spawn card, prefab, CharacterMaster, body prefab and CharacterBody in
        /// turn; a missing link or any exception gives false.
        /// </summary>
        private static bool IsChampion(DirectorCard card)
        {
            try
            {
                SpawnCard sc = card != null ? card.GetSpawnCard() : null;
                if (!sc || !sc.prefab) return false;
                CharacterMaster cm = sc.prefab.GetComponent<CharacterMaster>();
                if (!cm || !cm.bodyPrefab) return false;
                CharacterBody cb = cm.bodyPrefab.GetComponent<CharacterBody>();
                return cb && cb.isChampion;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs after the game picks a boss card. Only the server and only the teleporter's boss
        /// director are handled, so other directors keep their picks.
        /// </summary>
        private static void SetNextSpawnAsBossPostfix(CombatDirector __instance)
        {
            try
            {
                if (!NetworkServer.active) return;
                TeleporterInteraction tp = TeleporterInteraction.instance;
                if (!tp || tp.bossDirector != __instance) return;

                StageRule rule = RuleForScene();
                // A forced boss takes precedence, so the horde check below runs only when no rule
                // applies, the rule is off or its card has not loaded.
                if (rule != null && rule.bossEnabled.Value && rule.card)
                {
                    __instance.OverrideCurrentMonsterCard(new DirectorCard { spawnCard = rule.card, selectionWeight = 1 });
                    EnsureAffordable(__instance, rule.card);
                    Log.LogInfo("Teleporter boss forced to " + rule.card.name);
                    return;
                }
                if (!noHordes.Value) return;

                FieldInfo curField = AccessTools.Field(typeof(CombatDirector), "currentMonsterCard");
                var cur = (curField != null ? curField.GetValue(__instance) : null) as DirectorCard;
                // A champion already chosen is kept; only a non-champion pick is replaced.
                if (IsChampion(cur)) return;

                WeightedSelection<DirectorCard> sel = null;
                var getSel = AccessTools.Method(typeof(CombatDirector), "GetFinalMonsterCardSelection");
                // Uses the director's final selection if that method exists and returns one,
                // otherwise its monsterCardsSelection field.
                if (getSel != null) sel = getSel.Invoke(__instance, null) as WeightedSelection<DirectorCard>;
                if (sel == null)
                {
                    FieldInfo selField = AccessTools.Field(typeof(CombatDirector), "monsterCardsSelection");
                    sel = (selField != null ? selField.GetValue(__instance) : null) as WeightedSelection<DirectorCard>;
                }

                var champions = new List<DirectorCard>();
                if (sel != null)
                    for (int i = 0; i < sel.Count; i++)
                    {
                        DirectorCard c = sel.choices[i].value;
                        if (c != null && IsChampion(c) && c.IsAvailable()) champions.Add(c);
                    }
                if (champions.Count > 0)
                {
                    // Each available champion has the same chance here; the selection weights are
                    // not used.
                    DirectorCard pick = champions[UnityEngine.Random.Range(0, champions.Count)];
                    __instance.OverrideCurrentMonsterCard(pick);
                    EnsureAffordable(__instance, pick.GetSpawnCard());
                    Log.LogInfo("Horde of Many replaced with " + pick.GetSpawnCard().name);
                }
                else
                    Log.LogWarning("Horde of Many could not be replaced: no champion available on this stage.");
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Raises credit to 110% of the card's cost when it has less, for example cost 600 gives
        /// 660; credit already above that is left as it is.
        /// </summary>
        private static void EnsureAffordable(CombatDirector director, SpawnCard card)
        {
            if (!director || !card) return;
            float need = card.directorCreditCost * 1.1f;
            if (director.monsterCredit < need)
            {
                Log.LogInfo("Boss director credit raised from " + director.monsterCredit + " to " + need + " for " + card.name);
                director.monsterCredit = need;
            }
        }

        private static PickupIndex ItemPickup(string name)
        {
            ItemIndex ii = ItemCatalog.FindItemIndex(name);
            return ii == ItemIndex.None ? PickupIndex.none : PickupCatalog.FindPickupIndex(ii);
        }

        /// <summary>
        /// Converted only when the tier is zero or more, the quality plugin is loaded and the
        /// pickup exists. The plugin's types are reached by reflection, so a missing method or a
        /// failing call returns the original pickup.
        /// </summary>
        private static PickupIndex ToQuality(PickupIndex idx, int tier)
        {
            if (tier < 0 || !Chainloader.PluginInfos.ContainsKey(QualityGUID) || idx == PickupIndex.none) return idx;
            try
            {
                Type cat = Type.GetType("ItemQualities.QualityCatalog, ItemQualities");
                Type enumT = Type.GetType("ItemQualities.QualityTier, ItemQualities");
                MethodInfo m = cat == null ? null : cat.GetMethod("GetPickupIndexOfQuality", new[] { typeof(PickupIndex), enumT });
                // The int tier is turned into the plugin's enum type before the call.
                return m != null ? (PickupIndex)m.Invoke(null, new object[] { idx, Enum.ToObject(enumT, tier) }) : idx;
            }
            catch (Exception e) { Log.LogError(e); return idx; }
        }

        /// <summary>
        /// Prefers Run.participatingPlayerCount and falls back to the count of player master
        /// controllers; both results are at least 1.
        /// </summary>
        private static int PlayerCount()
        {
            try
            {
                PropertyInfo pc = AccessTools.Property(typeof(Run), "participatingPlayerCount");
                if (pc != null) return Math.Max(1, (int)pc.GetValue(Run.instance, null));
            }
            catch { }
            return Math.Max(1, PlayerCharacterMasterController.instances.Count);
        }

        /// <summary>
        /// If the field cannot be read, rewards are scaled by player count.
        /// </summary>
        private static bool ScaleByPlayers(BossGroup g)
        {
            try
            {
                FieldInfo f = AccessTools.Field(typeof(BossGroup), "scaleRewardsByPlayerCount");
                if (f != null) return (bool)f.GetValue(g);
            }
            catch { }
            return true;
        }

        private static Transform DropPosition(BossGroup g)
        {
            try
            {
                FieldInfo f = AccessTools.Field(typeof(BossGroup), "dropPosition");
                if (f != null) return f.GetValue(g) as Transform;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Harmony prefix: returning true lets the game's DropRewards run, false skips it. Any
        /// exception returns true so the game's drops still happen.
        /// </summary>
        private static bool DropRewardsPrefix(BossGroup __instance)
        {
            try
            {
                if (!NetworkServer.active || !__instance || !Run.instance) return true;

                SanctumBossMarker marker = __instance.GetComponent<SanctumBossMarker>();
                if (marker && !marker.applied && sanctumDoubleReds.Value)
                {
                    marker.applied = true;
                    int oldBonus = __instance.bonusRewardCount;
                    // Doubles the total count of drops per player, which is bonus + 1: bonus 0
                    // becomes 1 (one drop to two), bonus 2 becomes 5 (three drops to six).
                    __instance.bonusRewardCount = 2 * (oldBonus + 1) - 1;
                    Log.LogInfo("Lurid Basilica scavenger rewards doubled.");
                    // Returns true so the game drops the doubled rewards itself.
                    return true;
                }

                TeleporterInteraction tp = TeleporterInteraction.instance;
                if (!tp || tp.bossGroup != __instance) return true;
                StageRule rule = RuleForScene();
                // Only the teleporter's own boss group on a stage with drops enabled and at least
                // one item gets the custom drops.
                if (rule == null || rule.dropsEnabled == null || !rule.dropsEnabled.Value || rule.items.Length == 0) return true;

                // Item names missing from the catalog are dropped; if none resolve, the game's
                // rewards are used.
                List<PickupIndex> items = rule.items.Select(ItemPickup).Where(p => p != PickupIndex.none).ToList();
                if (items.Count == 0) return true;

                // Drops are players times (1 + bonus), with a negative bonus counted as 0: 3
                // players and bonus 1 give 6 drops.
                int n = (ScaleByPlayers(__instance) ? PlayerCount() : 1) * (1 + Math.Max(0, __instance.bonusRewardCount));
                Transform dp = DropPosition(__instance);
                // Without a drop position the droplets start 3 units above the teleporter.
                Vector3 pos = dp ? dp.position : tp.transform.position + Vector3.up * 3f;
                // Each drop turns the launch direction by 360/n degrees around the vertical,
                // fanning the droplets in a circle: 6 drops turn it 60 degrees each.
                float angle = 360f / n;
                Vector3 dir = Vector3.up * 20f + (dp ? dp.forward : Vector3.forward) * 2f;
                Quaternion q = Quaternion.AngleAxis(angle, Vector3.up);
                int start = UnityEngine.Random.Range(0, items.Count);
                for (int i = 0; i < n; i++)
                {
                    // With alternate on, 2 items and start 1 give items 1, 0, 1, 0 and so on.
                    PickupIndex pi = rule.alternate ? items[(start + i) % items.Count] : items[UnityEngine.Random.Range(0, items.Count)];
                    pi = ToQuality(pi, rule.qualityTier);
                    PickupDropletController.CreatePickupDroplet(new UniquePickup(pi), pos, dir, false, false);
                    dir = q * dir;
                }
                Log.LogInfo("Teleporter dropped " + n + " guaranteed item(s) on " + SceneName());
                // Returning false skips the game's own reward drop, so only these items appear.
                return false;
            }
            catch (Exception e) { Log.LogError(e); return true; }
        }

        /// <summary>
        /// Server-only; the search runs as a coroutine on the plugin because the boss group may not
        /// exist yet when the body starts.
        /// </summary>
        private void OnBodyStart(CharacterBody body)
        {
            if (!NetworkServer.active || !body) return;
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name != null && sanctumScavs.Contains(name))
                StartCoroutine(MarkSanctumGroup(body));
        }

        /// <summary>
        /// Checks up to 20 times, 0.5 seconds apart (about 10 seconds), and stops early if the body
        /// is destroyed, a group is found or the lookup throws.
        /// </summary>
        private System.Collections.IEnumerator MarkSanctumGroup(CharacterBody body)
        {
            for (int i = 0; i < 20 && body; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (!body) yield break;
                BossGroup g = null;
                try
                {
                    MethodInfo m = AccessTools.Method(typeof(BossGroup), "FindBossGroup");
                    if (m != null) g = m.Invoke(null, new object[] { body }) as BossGroup;
                }
                catch (Exception e) { Log.LogError(e); break; }
                if (g)
                {
                    // Adds the marker only once per group, even if several sanctum scavengers are
                    // found in it.
                    if (!g.GetComponent<SanctumBossMarker>()) g.gameObject.AddComponent<SanctumBossMarker>();
                    Log.LogInfo("Tracking Lurid Basilica scavenger boss group.");
                    yield break;
                }
            }
        }
    }
}
