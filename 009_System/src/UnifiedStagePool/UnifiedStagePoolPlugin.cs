/*
 * Once the game has loaded, rewrites the stage pools for stages 1 to 5, using both the regular and
 * the loop scene collections loaded from addressable assets. It can first cross-merge each pair so
 * each pool also holds the other's scenes. It then inserts the configured scenes into both pools
 * of their stage, and can point their exits at the next stage's pools. Pool contents are read and
 * replaced through one reflected private array field, and Add skips a scene already present by
 * reference. The resulting pools are logged at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace UnifiedStagePool
{
    [BepInPlugin("custom.UnifiedStagePool", "UnifiedStagePool", "2.0.0")]
    [BepInDependency("com.ExampleAuthor.StageFilter", BepInDependency.DependencyFlags.SoftDependency)]
    public class UnifiedStagePoolPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// If the lookup fails this is null, and Raw then reports every collection as empty while
        /// Add changes nothing.
        /// </summary>
        static readonly FieldInfo entriesField = typeof(SceneCollection).GetField("_sceneEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        ConfigEntry<bool> addReformedAltar, addTreebornColony, addConduitCanyon, mergeLoopVariants, routeNormalExit;
        ConfigEntry<float> addedWeight;
        ConfigEntry<string> extraStages;

        void Awake()
        {
            Log = Logger;
            addReformedAltar = Config.Bind("Stages", "ReformedAltar", true, "Add Reformed Altar (lemuriantemple) to the stage 2 pool, before and after looping.");
            addTreebornColony = Config.Bind("Stages", "TreebornColony", true, "Add Treeborn Colony (habitat) and its loop variant (habitatfall) to the stage 3 pool, before and after looping.");
            addConduitCanyon = Config.Bind("Stages", "ConduitCanyon", true, "Add Conduit Canyon (conduitcanyon) to the stage 4 pool, before and after looping.");
            extraStages = Config.Bind("Stages", "ExtraStages", "", "Extra scenes as name:stage pairs, comma separated (e.g. mymap:3).");
            mergeLoopVariants = Config.Bind("Loops", "MergeLoopVariants", true, "Every stage pool contains both the normal and the loop-variant stages, before and after looping (villagenight, lakesnight, etc.).");
            addedWeight = Config.Bind("Stages", "AddedStageWeight", 1f, "Selection weight for added stages (vanilla stages are 1).");
            routeNormalExit = Config.Bind("Routes", "RouteStagesUseNormalExit", true, "Added route stages lead into the normal pool of the next stage instead of continuing their route.");
            // Any exception is only logged, so a partial application can remain. The pools change
            // once the game has loaded, when the scene catalog can name other mods' stages.
            RoR2Application.onLoad += () =>
            {
                try { Apply(); }
                catch (Exception ex) { Log.LogError(ex); }
            };
        }

        /// <summary>
        /// Returns the stored entry array itself, or an empty array when the collection, the field
        /// or the stored value is null, so callers can enumerate without their own null checks.
        /// </summary>
        static SceneCollection.SceneEntry[] Raw(SceneCollection c)
        {
            if (c == null || entriesField == null) return new SceneCollection.SceneEntry[0];
            return (SceneCollection.SceneEntry[])entriesField.GetValue(c) ?? new SceneCollection.SceneEntry[0];
        }

        /// <summary>
        /// Blocks until the load completes; a thrown error becomes a warning and a null result,
        /// which callers test with Unity's object truthiness.
        /// </summary>
        static T Load<T>(string path) where T : UnityEngine.Object
        {
            try { return Addressables.LoadAssetAsync<T>(path).WaitForCompletion(); }
            catch (Exception ex) { Log.LogWarning("Could not load " + path + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Resolution order is the fixed path table, then a catalog lookup by name, then a guessed
        /// path per content folder; for "mymap" the first guess is RoR2/Base/mymap/mymap.asset, and
        /// the first that loads wins, else null with a warning.
        /// </summary>
        static SceneDef Scene(string name)
        {
            var builtin = new Dictionary<string, string>
            {
                { "lemuriantemple", "RoR2/DLC2/lemuriantemple/lemuriantemple.asset" },
                { "habitat", "RoR2/DLC2/habitat/habitat.asset" },
                { "habitatfall", "RoR2/DLC2/habitatfall/habitatfall.asset" },
                { "conduitcanyon", "RoR2/DLC3/conduitcanyon/conduitcanyon.asset" }
            };
            string path;
            if (builtin.TryGetValue(name, out path))
            {
                var bi = Load<SceneDef>(path);
                if (bi) return bi;
            }
            var found = SceneCatalog.FindSceneDef(name);
            if (found) return found;
            var dlcs = new[] { "Base", "DLC1", "DLC2", "DLC3", "DLC4" };
            foreach (var dlc in dlcs)
            {
                SceneDef d = null;
                // Failed guesses are swallowed without a warning; only the final miss below is
                // logged.
                try { d = Addressables.LoadAssetAsync<SceneDef>("RoR2/" + dlc + "/" + name + "/" + name + ".asset").WaitForCompletion(); } catch { }
                if (d) return d;
            }
            Log.LogWarning("Scene not found: " + name);
            return null;
        }

        void Apply()
        {
            // Arrays are sized 6 so stage numbers 1 to 5 index them directly; slot 0 is never
            // loaded.
            var sg = new SceneCollection[6];
            var lsg = new SceneCollection[6];
            for (int i = 1; i <= 5; i++)
            {
                sg[i] = Load<SceneCollection>($"RoR2/Base/SceneGroups/sgStage{i}.asset");
                lsg[i] = Load<SceneCollection>($"RoR2/Base/SceneGroups/loopSgStage{i}.asset");
            }

            if (mergeLoopVariants.Value)
            {
                for (int i = 1; i <= 5; i++)
                {
                    // A stage is merged only when both its pools loaded.
                    if (!sg[i] || !lsg[i]) continue;
                    // Both scene lists are copied before any Add, so scenes pushed into one pool
                    // during this pass are not fed back into the other.
                    var regular = new List<SceneDef>(Raw(sg[i]).Select(e => e.sceneDef).Where(d => d != null));
                    var loop = new List<SceneDef>(Raw(lsg[i]).Select(e => e.sceneDef).Where(d => d != null));
                    foreach (var d in loop) Add(d, sg[i]);
                    foreach (var d in regular) Add(d, lsg[i]);
                }
            }

            // Each pair is a scene and its stage number; Scene may yield null here, which is
            // filtered below.
            var add = new List<KeyValuePair<SceneDef, int>>();
            if (addReformedAltar.Value) add.Add(new KeyValuePair<SceneDef, int>(Scene("lemuriantemple"), 2));
            if (addTreebornColony.Value) { add.Add(new KeyValuePair<SceneDef, int>(Scene("habitat"), 3)); add.Add(new KeyValuePair<SceneDef, int>(Scene("habitatfall"), 3)); }
            if (addConduitCanyon.Value) add.Add(new KeyValuePair<SceneDef, int>(Scene("conduitcanyon"), 4));
            // "mymap:3, other:9" adds mymap to stage 3, while "other:9" fails the range check; a
            // part without exactly one colon is skipped.
            foreach (var part in extraStages.Value.Split(','))
            {
                var t = part.Trim().Split(':');
                if (t.Length != 2) continue;
                int st;
                if (int.TryParse(t[1], out st) && st >= 1 && st <= 5)
                    add.Add(new KeyValuePair<SceneDef, int>(Scene(t[0].Trim()), st));
            }

            foreach (var p in add)
            {
                // Both the plain null test and Unity's destroyed-object test are applied.
                if (p.Key == null || !p.Key) { Log.LogWarning("Skipping a stage that failed to load."); continue; }
                Add(p.Key, sg[p.Value]);
                Add(p.Key, lsg[p.Value]);
                // Stage 5 has no next stage, so its scenes keep their own exits; habitat at stage
                // 3 would lead into sgStage4 and loopSgStage4.
                if (routeNormalExit.Value && p.Value < 5)
                {
                    // This writes to the shared scene asset, so the change applies wherever that
                    // scene is used.
                    if (sg[p.Value + 1]) p.Key.destinationsGroup = sg[p.Value + 1];
                    // When the looped-destination field is not found, only the regular exit is
                    // rewired.
                    if (lsg[p.Value + 1]) { var f = typeof(SceneDef).GetField("loopedDestinationsGroup", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (f != null) f.SetValue(p.Key, lsg[p.Value + 1]); }
                }
            }

            for (int i = 1; i <= 5; i++)
            {
                // Entries without a scene are printed as NULL.
                if (sg[i]) Log.LogInfo("sgStage" + i + ": " + string.Join(", ", Raw(sg[i]).Select(e => e.sceneDef ? e.sceneDef.name : "NULL")));
                if (lsg[i]) Log.LogInfo("loopSgStage" + i + ": " + string.Join(", ", Raw(lsg[i]).Select(e => e.sceneDef ? e.sceneDef.name : "NULL")));
            }
        }

        /// <summary>
        /// Scenes merged from the other pool and configured additions alike receive the configured
        /// weight, not the weight they carried in their source pool.
        /// </summary>
        void Add(SceneDef scene, SceneCollection collection)
        {
            if (scene == null || collection == null || entriesField == null) return;
            var entries = (SceneCollection.SceneEntry[])entriesField.GetValue(collection) ?? new SceneCollection.SceneEntry[0];
            // Matching is by reference, so calling Add again with the same scene and pool has no
            // effect.
            foreach (var e in entries) if (ReferenceEquals(e.sceneDef, scene)) return;
            var entry = default(SceneCollection.SceneEntry);
            entry.sceneDef = scene;
            entry.weight = addedWeight.Value;
            // Any entries already holding a null scene are dropped whenever something is appended.
            var list = entries.Where(e => e.sceneDef != null).ToList();
            list.Add(entry);
            // A new array replaces the old one instead of being changed in place, so arrays
            // returned earlier by Raw keep their old contents.
            entriesField.SetValue(collection, list.ToArray());
        }
    }
}
