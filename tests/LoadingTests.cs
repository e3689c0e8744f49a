/*
 * Checks plugin loading and stage-pool setup against what start-up leaves behind: the load log,
 * the generated BepInEx config files, Harmony's patch registry and the scene catalog. Every plugin
 * in Example.Plugins.All must be registered under its BepInPlugin GUID, exist as exactly one
 * instance, and write a config in which each entry is documented. The pool test parses the
 * per-group stage lists printed in the load log.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using Xunit;

namespace Tests
{
    public class LoadingTests
    {
        [Fact]
        public void L1_EveryPluginStartsOnceWithItsConfigAndPatches()
        {
            Assert.DoesNotContain("[Error", Host.LoadLog);
            foreach (var type in Example.Plugins.All)
            {
                var guid = type.GetCustomAttribute<BepInPlugin>().GUID;
                Assert.IsType(type, Chainloader.PluginInfos[guid].Instance);
                Assert.Single(Host.All<BaseUnityPlugin>(), p => p.GetType() == type);
                var lines = File.ReadAllLines(Path.Combine("BepInEx", "config", guid + ".cfg"));
                // Entries are lines that start with neither '#' nor '[' and contain " = ", such as
                // "ExtraStages = ...".
                var entries = lines.Count(l => Regex.IsMatch(l, @"^[^#\[].* = "));
                Assert.True(entries > 0);
                // Each entry needs one "# Default value: " line and one "## " description line.
                // The "## Settings" and "## Plugin GUID" header lines are excluded from that
                // count.
                Assert.Equal(entries, lines.Count(l => l.StartsWith("# Default value: ")));
                Assert.Equal(entries, lines.Count(l => l.StartsWith("## ") && !l.StartsWith("## Settings") && !l.StartsWith("## Plugin GUID")));
            }
            var pool = File.ReadAllText(Path.Combine("BepInEx", "config", "custom.UnifiedStagePool.cfg"));
            // I1 checks what these entries produce: sanctum appears only in tier 3, "broken"
            // appears nowhere, and golemplains stays in tier 1 just once despite ":9".
            Assert.Contains("ExtraStages = sanctum:3, broken, golemplains:9, sunkentombs_wormsworms:4", pool);
            var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToHashSet();
            // Assert.Subset takes the superset first, so every patch owner must be one of these
            // six. It does not require each of the six to own a patch.
            Assert.Subset(owners, new[] { "custom.AlloyEncounters", "custom.BazaarOverhaul", "custom.BossSuperArmor", "custom.GuaranteedHalcyonShrine", "custom.StageBosses", "custom.StageMountainShrines" }.ToHashSet());
        }

        /// <summary>
        /// The "] " prefix keeps "sgStage1" from matching inside "loopSgStage1". When a group is
        /// missing, the result is a single empty string.
        /// </summary>
        private static string[] Pool(string name) => Regex.Match(Host.LoadLog, @"\] " + name + ": (.*)").Groups[1].Value.Trim().Split(", ");

        [Fact]
        public void I1_StagePoolsHoldBothVariantsAndTheAddedStages()
        {
            foreach (var loop in new[] { "", "loop" })
            {
                string Tier(int t) => loop == "" ? "sgStage" + t : "loopSgStage" + t;
                // The required day and night variants must be a subset of the pool.
                Assert.Subset(Pool(Tier(1)).ToHashSet(), new[] { "lakes", "lakesnight", "village", "villagenight" }.ToHashSet());
                Assert.Contains("lemuriantemple", Pool(Tier(2)));
                Assert.Subset(Pool(Tier(3)).ToHashSet(), new[] { "habitat", "habitatfall", "sanctum" }.ToHashSet());
                Assert.Subset(Pool(Tier(4)).ToHashSet(), new[] { "conduitcanyon", "sunkentombs_wormsworms" }.ToHashSet());
                Assert.Single(Pool(Tier(1)), "golemplains");
                Assert.DoesNotContain("broken", Enumerable.Range(1, 5).SelectMany(t => Pool(Tier(t))));
                // Across tiers 1 to 5, sanctum sits in tier 3 only.
                Assert.Equal(new[] { 3 }, Enumerable.Range(1, 5).Where(t => Pool(Tier(t)).Contains("sanctum")));
            }
            var sanctum = SceneCatalog.FindSceneDef("sanctum");
            Assert.Same(Host.Asset<SceneCollection>("RoR2/Base/SceneGroups/sgStage4.asset"), sanctum.destinationsGroup);
            // loopedDestinationsGroup is non-public, so it is read by reflection. Assert.Same
            // requires the exact asset instance.
            Assert.Same(Host.Asset<SceneCollection>("RoR2/Base/SceneGroups/loopSgStage4.asset"),
                typeof(SceneDef).GetField("loopedDestinationsGroup", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sanctum));
        }
    }
}
