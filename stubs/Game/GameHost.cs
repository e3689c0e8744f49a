// Stand-in for the host's side of the game: loading it, starting a run, entering a scene, letting
// time pass, and what the players do on a stage. The example and the tests drive the game here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class GameHost
    {
        private static bool loaded;

        /// <summary>Builds the catalogs, then raises RoR2Application.onLoad; once.</summary>
        public static void LoadGame()
        {
            if (loaded) return;
            loaded = true;
            GameContent.BuildCatalogs();
            RoR2Application.onLoad?.Invoke();
        }

        /// <summary>A new run with its players (masters that live across stages) and karma.</summary>
        public static Run StartRun(ulong seed, int players, int karma = 0)
        {
            foreach (var p in PlayerCharacterMasterController.instances.ToArray())
            {
                p.master.DestroyBody();
                Object.Destroy(p.gameObject);
            }
            if (Run.instance) Object.Destroy(Run.instance.gameObject);
            var go = new GameObject("Run");
            Object.DontDestroyOnLoad(go);
            var run = go.AddComponent<Run>();
            run.seed = seed;
            go.AddComponent<KarmaManager>().karma = karma;
            for (var i = 0; i < players; i++)
            {
                var master = Object.Instantiate(GameContent.playerMasterPrefab);
                Object.DontDestroyOnLoad(master);
                master.AddComponent<PlayerCharacterMasterController>();
            }
            run.Begin();
            return run;
        }

        /// <summary>
        /// The last stage's objects go; the players' bodies spawn; the stage starts and the scene
        /// director populates the scene.
        /// </summary>
        public static void EnterScene(string sceneName)
        {
            var def = SceneCatalog.FindSceneDef(sceneName) ?? throw new ArgumentException("Unknown scene: " + sceneName);
            foreach (var go in Engine.live.ToArray())
                if (!go.persistent) Object.Destroy(go);
            var run = Run.instance;
            run.stageRng = new Xoroshiro128Plus(run.seed * 31UL + (ulong)run.stageClearCount);
            SceneCatalog.mostRecentSceneDef = def;
            Physics.groundHeight = sceneName == "bazaar" ? -24f : 0f;
            var players = PlayerCharacterMasterController.instances;
            for (var i = 0; i < players.Count; i++) players[i].master.SpawnBody(new Vector3(2f * i, Physics.groundHeight, 0f), Quaternion.identity);
            GameContent.LoadSceneObjects(sceneName);
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = def;
            var director = new GameObject("Director");
            director.AddComponent<DirectorCore>();
            stage.Begin();
            director.AddComponent<SceneDirector>().PopulateScene(def);
        }

        /// <summary>Lets the simulated clock run, one fixed step a frame.</summary>
        public static void Advance(float seconds)
        {
            for (var i = Math.Round(seconds / Time.fixedDeltaTime); i > 0; i--) Engine.Step();
        }

        public static IEnumerable<CharacterBody> PlayerBodies =>
            PlayerCharacterMasterController.instances.Select(p => p.master.GetBody()).Where(b => b).ToArray();

        /// <summary>A character of that body, spawned by the host at the spot.</summary>
        public static CharacterBody SpawnCharacter(string bodyName, Vector3 position, TeamIndex team = TeamIndex.Monster) =>
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(GameContent.characterCards[bodyName],
                new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = position }, Run.instance.stageRng)
            { teamIndexOverride = team }).GetComponent<CharacterMaster>().GetBody();

        public static void Hit(CharacterBody attacker, CharacterBody victim) =>
            victim.healthComponent.TakeDamage(new DamageInfo { damage = attacker.damage, attacker = attacker.gameObject });

        /// <summary>
        /// After 2 s the players use each Shrine of Halcyon and the teleporter; then every second
        /// each player hits every living non-player character, until the teleporter has finished
        /// (where there is none, until no monster is left); then 5 s more.
        /// </summary>
        public static void PlayStage(float maxSeconds = 300f)
        {
            Advance(2f);
            var interactor = PlayerBodies.First().GetComponent<Interactor>();
            foreach (var shrine in Object.FindObjectsOfType<HalcyoniteShrineInteractable>()) interactor.AttemptInteraction(shrine.gameObject);
            var tp = TeleporterInteraction.instance;
            if (tp) interactor.AttemptInteraction(tp.gameObject);
            for (var t = 0f; t < maxSeconds; t += 1f)
            {
                foreach (var player in PlayerBodies)
                    foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
                        if (body && !body.isPlayerControlled && body.healthComponent.alive) Hit(player, body);
                Advance(1f);
                if (tp ? tp.activationState == TeleporterInteraction.ActivationState.Finished
                    : !CharacterBody.readOnlyInstancesList.Any(b => b.teamComponent.teamIndex == TeamIndex.Monster)) break;
            }
            Advance(5f);
        }
    }
}
