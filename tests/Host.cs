using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The host's part, once per process: two settings edited in their .cfg files before the
    /// start, the nine plug-ins loaded, the game loaded. Each test then starts its run and scene.
    /// </summary>
    public static class Host
    {
        private static readonly StringWriter output = new StringWriter();
        public static readonly string LoadLog;

        static Host()
        {
            Console.SetOut(output);
            var config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            if (Directory.Exists(config)) Directory.Delete(config, true);
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "custom.UnifiedStagePool.cfg"), "[Stages]\nExtraStages = sanctum:3, broken, golemplains:9, sunkentombs_wormsworms:4\n");
            File.WriteAllText(Path.Combine(config, "custom.BossSuperArmor.cfg"), "[Extra Bodies]\nExtraBodyNames = BeetleQueen2Body, TitanBody\n");
            Example.Plugins.Load(false);
            GameHost.LoadGame();
            LoadLog = output.ToString();
        }

        /// <summary>Everything printed since the test's stage began.</summary>
        public static string Log => output.ToString();

        /// <summary>A new run at that scene, once the last test's stage has played out its pending work.</summary>
        public static Run Stage(string scene, int stageClearCount, int players = 1, ulong seed = 1, int karma = 0)
        {
            GameHost.Advance(3f);
            output.GetStringBuilder().Clear();
            Chat.log.Clear();
            var run = GameHost.StartRun(seed, players, karma);
            run.stageClearCount = stageClearCount;
            GameHost.EnterScene(scene);
            return run;
        }

        /// <summary>Sets a plug-in's config entry until the returned scope is disposed.</summary>
        public static IDisposable Set<T>(string guid, string section, string key, T value)
        {
            var entry = Chainloader.PluginInfos[guid].Instance.Config.Bind(section, key, value, "");
            var old = entry.Value;
            entry.Value = value;
            return new Scope(() => entry.Value = old);
        }

        /// <summary>The Quality mod installed until the returned scope is disposed.</summary>
        public static IDisposable Quality()
        {
            Chainloader.Load(typeof(ItemQualities.ItemQualitiesPlugin));
            return new Scope(() => Chainloader.PluginInfos.Remove("com.Gorakh.ItemQualities"));
        }

        public static CharacterBody[] Bodies(string name) =>
            CharacterBody.readOnlyInstancesList.Where(b => BodyCatalog.GetBodyName(b.bodyIndex) == name).ToArray();

        public static CharacterBody Player => GameHost.PlayerBodies.First();

        /// <summary>A player uses the teleporter once the stage has started; its boss wave is out.</summary>
        public static TeleporterInteraction UseTeleporter()
        {
            GameHost.Advance(0.2f);
            Player.GetComponent<Interactor>().AttemptInteraction(TeleporterInteraction.instance.gameObject);
            GameHost.Advance(0.3f);
            return TeleporterInteraction.instance;
        }

        public static void Kill(CharacterBody body)
        {
            while (body && body.healthComponent.alive) GameHost.Hit(Player, body);
        }

        public static List<string> Pickups() =>
            Object.FindObjectsOfType<GenericPickupController>().Select(p => PickupCatalog.GetPickupDef(p.pickupIndex).internalName).ToList();

        public static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();

        public static T Asset<T>(string path) where T : Object => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(path).WaitForCompletion();

        private sealed class Scope : IDisposable
        {
            private readonly Action end;
            public Scope(Action end) { this.end = end; }
            public void Dispose() => end();
        }
    }
}
