// Stand-in for the game's content: the one table of items, equipment, buffs, bodies, cards,
// prefabs, scenes and stage pools, the asset table that Addressables reads,
// and what each scene holds. Its numbers are the stand-in's own plain choices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class RoR2Content
    {
        public static class Items { public static ItemDef BoostHp, BoostDamage; }
        public static class Elites { public static EliteDef Lightning; }
    }

    public static class DLC2Content
    {
        public static class Buffs { public static BuffDef EliteAurelionite; }
        public static class Equipment { public static EquipmentDef EliteAurelioniteEquipment; }
    }

    public static class DLC4Content
    {
        public static class Items { public static ItemDef PageDie; }
        public static class Buffs { public static BuffDef DamageReduction; }
    }

    internal static class GameContent
    {
        internal static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        internal static readonly List<ItemDef> items = new List<ItemDef>();
        private static readonly List<EquipmentDef> equipment = new List<EquipmentDef>();
        private static readonly List<GameObject> bodies = new List<GameObject>();
        private static readonly List<SceneDef> scenes = new List<SceneDef>();
        private static readonly HashSet<string> teleporterScenes = new HashSet<string>();
        internal static readonly Dictionary<string, CharacterSpawnCard> characterCards = new Dictionary<string, CharacterSpawnCard>();
        private static readonly Dictionary<string, InteractableSpawnCard> interactableCards = new Dictionary<string, InteractableSpawnCard>();
        private static readonly GameObject teleporterPrefab, bossGroupPrefab, sacrificeSpawnerPrefab, brotherEncounterPrefab;
        internal static readonly GameObject playerMasterPrefab;

        private static readonly string[][] stagePools =
        {
            new[] { "golemplains", "blackbeach", "snowyforest", "lakes", "village" },
            new[] { "goolake", "foggyswamp", "ancientloft" },
            new[] { "frozenwall", "wispgraveyard", "sulfurpools" },
            new[] { "dampcavesimple", "shipgraveyard", "rootjungle" },
            new[] { "skymeadow", "helminthroost" },
        };

        private static readonly Dictionary<string, string> folders = new Dictionary<string, string>
        {
            ["snowyforest"] = "DLC1", ["ancientloft"] = "DLC1", ["sulfurpools"] = "DLC1",
            ["lakes"] = "DLC2", ["lakesnight"] = "DLC2", ["village"] = "DLC2", ["villagenight"] = "DLC2", ["helminthroost"] = "DLC2",
            ["lemuriantemple"] = "DLC2", ["habitat"] = "DLC2", ["habitatfall"] = "DLC2", ["repurposedcrater"] = "DLC2",
            ["conduitcanyon"] = "DLC3", ["sanctum"] = "DLC4", ["sad1"] = "DLC4", ["soul1"] = "DLC4", ["surv2"] = "DLC4",
            ["sunkentombs_wormsworms"] = null, ["swampybog_winslow"] = null, ["tropics_wormsworms"] = null, ["tropicsnight_wormsworms"] = null,
        };

        static GameContent()
        {
            foreach (var (tier, names) in new[]
            {
                (ItemTier.Tier1, "Syringe Crowbar Hoof"), (ItemTier.Tier2, "Feather Missile Bandolier ShockDamageAura"),
                (ItemTier.Tier3, "Behemoth Clover ShockNearby"),
                (ItemTier.Boss, "Knurl RoboBallBuddy FireballsOnHit NovaOnLowHealth LightningStrikeOnHit ExtraEquipment"),
                (ItemTier.VoidTier1, "BearVoid"), (ItemTier.VoidTier2, "ChainLightningVoid MissileVoid"), (ItemTier.NoTier, "BoostHp BoostDamage PageDie"),
            })
                foreach (var n in names.Split(' ')) items.Add(Def<ItemDef>(n, d => d.tier = tier));
            RoR2Content.Items.BoostHp = items.First(i => i.name == "BoostHp");
            RoR2Content.Items.BoostDamage = items.First(i => i.name == "BoostDamage");
            DLC4Content.Items.PageDie = items.First(i => i.name == "PageDie");

            DLC2Content.Buffs.EliteAurelionite = Def<BuffDef>("EliteAurelionite");
            DLC4Content.Buffs.DamageReduction = Def<BuffDef>("DamageReduction");
            var affixBlue = Def<EquipmentDef>("AffixBlue");
            DLC2Content.Equipment.EliteAurelioniteEquipment = Def<EquipmentDef>("EliteAurelioniteEquipment", e => e.passiveBuffDef = DLC2Content.Buffs.EliteAurelionite);
            equipment.Add(affixBlue);
            equipment.Add(DLC2Content.Equipment.EliteAurelioniteEquipment);
            RoR2Content.Elites.Lightning = Def<EliteDef>("EliteLightning", e => { e.eliteEquipmentDef = affixBlue; e.healthBoostCoefficient = 4f; e.damageBoostCoefficient = 2f; });

            // Bodies: health, damage, champion, director cost.
            Body("CommandoBody", 500, 100, false, 0, team: TeamIndex.Player).AddComponent<Interactor>();
            Body("LemurianBody", 200, 12, false, 50);
            Body("BeetleBody", 150, 10, false, 40);
            Body("BeetleQueen2Body", 2000, 30, true, 600);
            Body("TitanBody", 2200, 35, true, 600);
            Body("VultureHunterBody", 1000, 25, false, 300, "RoR2/DLC3/VultureHunter/cscVultureHunter.asset");
            Body("RoboBallBossBody", 2000, 30, true, 400, "RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset");
            Body("SuperRoboBallBossBody", 2500, 40, true, 800);
            Body("MagmaWormBody", 2400, 30, true, 600, "RoR2/Base/MagmaWorm/cscMagmaWorm.asset");
            Body("VagrantBody", 2000, 30, true, 600, "RoR2/Base/Vagrant/cscVagrant.asset");
            Body("VoidMegaCrabBody", 2600, 35, true, 600, "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset");
            Body("ScavBody", 2400, 35, true, 600, "RoR2/Base/Scav/cscScav.asset");
            Body("ElectricWormBody", 2400, 30, true, 600, "RoR2/Base/ElectricWorm/cscElectricWorm.asset");
            Body("HalcyoniteBody", 300, 15, false, 50);
            var newt = Body("ShopkeeperBody", 1000, 0, false, 0, team: TeamIndex.Neutral);
            newt.AddComponent<EntityStateMachine>();
            newt.AddComponent<SetStateOnHurt>().hurtState = typeof(EntityStates.NewtMonster.KickFromShop);
            foreach (var champion in ("ScavSanctum1Body ScavSanctum2Body ScavSanctum3Body BrotherHurtBody FalseSonBossBody FalseSonBossBodyLunarShard " +
                "FalseSonBossBodyBrokenLunarShard SolusWingBody SolusHeartBody SolusHeartBody_Offering ReaperBossBody ReaperBossMalachiteBody ReaperBossSoulBody " +
                "MiniVoidRaidCrabBodyBase MiniVoidRaidCrabBodyPhase1 MiniVoidRaidCrabBodyPhase2 MiniVoidRaidCrabBodyPhase3 VoidRaidCrabBody VoidRaidCrabJointBody " +
                "ProvBody ProvDesperationBody ProvFinalBody ProvStationaryBody GildedWurmLaserBody GildedWurmOrbBody").Split(' '))
                Body(champion, 2000, 30, true, 600);
            var brother = Body("BrotherBody", 3000, 40, true, 600);
            var armor = brother.AddComponent<BrotherSuperArmorController>();
            armor.buffToApply = Def<BuffDef>("BrotherSuperArmor");
            armor.applicationEffectPrefab = new GameObject("BrotherSuperArmorEffect", true);
            armor.body = brother.GetComponent<CharacterBody>();
            Assets["RoR2/Base/Brother/BrotherBody.prefab"] = brother;
            // The player master comes from CommandoBody, which is given 500 health and 100 damage
            // above, far over the game's own Commando base stats.
            playerMasterPrefab = characterCards["CommandoBody"].prefab;

            // Interactables: cost type and cost; printers offer an item of their tier.
            Interactable("iscLunarChest", "LunarChest", CostTypeIndex.LunarCoin, 1);
            Interactable("iscChest1", "Chest1", CostTypeIndex.Money, 25);
            Interactable("iscShrineOfDescent", "ShrineOfDescent", CostTypeIndex.None, 0);
            Interactable("iscLunarShopTerminal", "LunarShopTerminal", CostTypeIndex.LunarCoin, 2);
            Interactable("iscLunarRecycler", "LunarRecycler", CostTypeIndex.LunarCoin, 1);
            Interactable("iscSeerStation", "SeerStation", CostTypeIndex.LunarCoin, 3);
            Interactable("iscCauldronWhiteToGreen", "LunarCauldron, WhiteToGreen", CostTypeIndex.WhiteItem, 3);
            Interactable("iscCauldronGreenToRed", "LunarCauldron, GreenToRed Variant", CostTypeIndex.GreenItem, 5);
            Interactable("iscCauldronRedToWhite", "LunarCauldron, RedToWhite Variant", CostTypeIndex.RedItem, 1);
            Interactable("iscScrapper", "Scrapper", CostTypeIndex.None, 0, "RoR2/Base/Scrapper/iscScrapper.asset");
            foreach (var (name, tier, cost) in new[] { ("Duplicator", ItemTier.Tier1, CostTypeIndex.WhiteItem), ("DuplicatorLarge", ItemTier.Tier2, CostTypeIndex.GreenItem),
                ("DuplicatorMilitary", ItemTier.Tier3, CostTypeIndex.RedItem), ("DuplicatorWild", ItemTier.Boss, CostTypeIndex.BossItem) })
                Interactable("isc" + name, name, cost, 1, $"RoR2/Base/{name}/isc{name}.asset").prefab.AddComponent<ShopTerminalBehavior>().itemTier = tier;
            Interactable("iscHardwareProgPortal_Haunt", "PortalHardwareProgHaunt", CostTypeIndex.None, 0, "RoR2/DLC3/iscHardwareProgPortal_Haunt.asset");

            var shrine = new GameObject("ShrineHalcyonite", true);
            var shrineBehaviour = shrine.AddComponent<HalcyoniteShrineInteractable>();
            shrineBehaviour.combatDirector = shrine.AddComponent<CombatDirector>();
            shrineBehaviour.activationDirector = shrine.AddComponent<CombatDirector>();
            shrineBehaviour.monsterCard = new DirectorCard { spawnCard = characterCards["HalcyoniteBody"], selectionWeight = 1 };
            Card<InteractableSpawnCard>("RoR2/DLC2/iscShrineHalcyonite.asset", shrine);
            Card<InteractableSpawnCard>("RoR2/DLC2/iscShrineHalcyoniteTier1.asset", shrine);

            Pickup("GenericPickup", "RoR2/Base/Common/GenericPickup.prefab");
            Pickup("CommandCube", "RoR2/Base/Command/CommandCube.prefab").isCommandCube = true;

            teleporterPrefab = new GameObject("Teleporter", true);
            var tp = teleporterPrefab.AddComponent<TeleporterInteraction>();
            tp.bossGroup = teleporterPrefab.AddComponent<BossGroup>();
            tp.bossGroup.combatSquad = teleporterPrefab.AddComponent<CombatSquad>();
            tp.bossDirector = teleporterPrefab.AddComponent<CombatDirector>();
            tp.bossDirector.combatSquad = tp.bossGroup.combatSquad;
            tp.bossDirector.monsterCardsSelection = new WeightedSelection<DirectorCard>();
            foreach (var b in new[] { "LemurianBody", "BeetleBody", "BeetleQueen2Body", "TitanBody" })
                tp.bossDirector.monsterCardsSelection.AddChoice(new DirectorCard { spawnCard = characterCards[b], selectionWeight = 1 }, 1f);
            bossGroupPrefab = new GameObject("BossGroup", true);
            bossGroupPrefab.AddComponent<BossGroup>().combatSquad = bossGroupPrefab.AddComponent<CombatSquad>();
            sacrificeSpawnerPrefab = new GameObject("DLC4SacrificeZoneSpawner", true);
            sacrificeSpawnerPrefab.AddComponent<DLC4SacrificeZoneSpawner>().spawnCard = interactableCards["iscShrineOfDescent"];
            brotherEncounterPrefab = new GameObject("BrotherEncounter", true);
            brotherEncounterPrefab.AddComponent<EntityStateMachine>().mainStateType = typeof(EntityStates.Missions.BrotherEncounter.Phase1);

            // Scenes and the stage pools: a pool's scenes lead into the next tier (5 into 1).
            var pools = new SceneCollection[6];
            var loopPools = new SceneCollection[6];
            for (var t = 1; t <= 5; t++)
            {
                pools[t] = Def<SceneCollection>("sgStage" + t);
                loopPools[t] = Def<SceneCollection>("loopSgStage" + t);
                Assets[$"RoR2/Base/SceneGroups/sgStage{t}.asset"] = pools[t];
                Assets[$"RoR2/Base/SceneGroups/loopSgStage{t}.asset"] = loopPools[t];
            }
            SceneDef AddScene(string name, int tier, bool teleporter, SceneType type = SceneType.Stage)
            {
                var def = scenes.FirstOrDefault(s => s.name == name);
                if (def) return def;
                def = Def<SceneDef>(name, d => d.sceneType = type);
                scenes.Add(def);
                if (teleporter) teleporterScenes.Add(name);
                if (tier > 0)
                {
                    def.destinationsGroup = pools[tier % 5 + 1];
                    def.loopedDestinationsGroup = loopPools[tier % 5 + 1];
                }
                folders.TryGetValue(name, out var folder);
                if (folder != null || !folders.ContainsKey(name)) Assets[$"RoR2/{folder ?? "Base"}/{name}/{name}.asset"] = def;
                return def;
            }
            SceneCollection.SceneEntry[] Entries(IEnumerable<string> names, int tier) =>
                names.Select(n => new SceneCollection.SceneEntry { sceneDef = AddScene(n, tier, true), weight = 1f }).ToArray();
            for (var t = 1; t <= 5; t++)
            {
                pools[t]._sceneEntries = Entries(stagePools[t - 1], t);
                loopPools[t]._sceneEntries = Entries(t == 1 ? new[] { "golemplains", "blackbeach", "snowyforest", "lakesnight", "villagenight" } : stagePools[t - 1], t);
            }
            AddScene("lemuriantemple", 2, true);
            AddScene("habitat", 3, true);
            AddScene("habitatfall", 3, true);
            AddScene("conduitcanyon", 4, true);
            foreach (var n in new[] { "repurposedcrater", "sunkentombs_wormsworms", "swampybog_winslow", "tropics_wormsworms", "tropicsnight_wormsworms" }) AddScene(n, 0, true);
            AddScene("moon2", 0, false);
            AddScene("sanctum", 0, false);
            foreach (var n in new[] { "bazaar", "sad1", "soul1", "surv2" }) AddScene(n, 0, false, SceneType.Intermission);
        }

        private static T Def<T>(string name, Action<T> setup = null) where T : ScriptableObject, new()
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            setup?.Invoke(def);
            return def;
        }

        private static T Card<T>(string path, GameObject prefab, int cost = 0) where T : SpawnCard, new()
        {
            var card = Def<T>(Path.GetFileNameWithoutExtension(path), c => { c.prefab = prefab; c.directorCreditCost = cost; });
            if (path.Contains('/')) Assets[path] = card;
            return card;
        }

        private static GameObject Body(string name, float health, float damage, bool champion, int cost, string cardPath = null, TeamIndex team = TeamIndex.Monster)
        {
            var body = new GameObject(name, true);
            var cb = body.AddComponent<CharacterBody>();
            cb.baseMaxHealth = health;
            cb.baseDamage = damage;
            cb.isChampion = champion;
            body.AddComponent<HealthComponent>();
            body.AddComponent<TeamComponent>();
            bodies.Add(body);
            var master = new GameObject(name.Replace("Body", "Master"), true);
            var cm = master.AddComponent<CharacterMaster>();
            cm.bodyPrefab = body;
            cm.teamIndex = team;
            master.AddComponent<Inventory>();
            characterCards[name] = Card<CharacterSpawnCard>(cardPath ?? "csc" + name.Replace("Body", ""), master, cost);
            return body;
        }

        private static InteractableSpawnCard Interactable(string cardName, string prefabName, CostTypeIndex costType, int cost, string path = null)
        {
            var prefab = new GameObject(prefabName, true);
            var purchase = prefab.AddComponent<PurchaseInteraction>();
            purchase.costType = costType;
            purchase.cost = cost;
            return interactableCards[cardName] = Card<InteractableSpawnCard>(path ?? cardName, prefab);
        }

        private static GenericPickupController Pickup(string name, string path)
        {
            var prefab = new GameObject(name, true);
            Assets[path] = prefab;
            return prefab.AddComponent<GenericPickupController>();
        }

        /// <summary>The catalogs, built once the game has loaded.</summary>
        internal static void BuildCatalogs()
        {
            foreach (var i in items) ItemCatalog.Register(i);
            foreach (var e in equipment) EquipmentCatalog.Register(e);
            foreach (var b in bodies) BodyCatalog.Register(b);
            SceneCatalog.sceneDefs.AddRange(scenes);
        }

        /// <summary>The scene's own objects, there before the stage starts.</summary>
        internal static void LoadSceneObjects(string scene)
        {
            if (teleporterScenes.Contains(scene))
            {
                // In the game the scene director places the teleporter through its spawn card at a
                // chosen spot on each stage; here every teleporter scene gets it at the same fixed
                // point.
                Object.Instantiate(teleporterPrefab, new Vector3(0f, 0f, 60f), Quaternion.identity);
                Object.Instantiate(sacrificeSpawnerPrefab);
            }
            if (scene == "moon2") Object.Instantiate(brotherEncounterPrefab);
        }

        /// <summary>The scene's interactables and map characters, spawned through the director.</summary>
        internal static void PopulateScene(string scene)
        {
            GameObject Spawn(SpawnCard card, Vector3? at = null, TeamIndex team = TeamIndex.Monster) =>
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule
                {
                    placementMode = at.HasValue ? DirectorPlacementRule.PlacementMode.Direct : DirectorPlacementRule.PlacementMode.Random,
                    position = at ?? Vector3.zero,
                }, Run.instance.stageRng) { teamIndexOverride = team });
            void Place(string card, params Vector3[] spots) { foreach (var spot in spots) Spawn(interactableCards[card], spot); }
            void Boss(string body, Vector3 at)
            {
                var master = Spawn(characterCards[body], at).GetComponent<CharacterMaster>();
                master.isBoss = true;
                var group = Object.Instantiate(bossGroupPrefab, at, Quaternion.identity).GetComponent<BossGroup>();
                group.dropTier = ItemTier.Tier3;
                group.combatSquad.AddMember(master);
            }

            if (teleporterScenes.Contains(scene))
            {
                // In the game a stage's interactables are bought with director credits from a
                // weighted card pool; here every teleporter scene always gets exactly one lunar
                // pod and one small chest, and nothing else is spawned except the scene cases
                // below.
                Spawn(interactableCards["iscLunarChest"]);
                Spawn(interactableCards["iscChest1"]);
            }
            switch (scene)
            {
                case "blackbeach": Spawn(Assets["RoR2/DLC2/iscShrineHalcyonite.asset"] as SpawnCard); break;
                case "shipgraveyard": Boss("SuperRoboBallBossBody", new Vector3(40f, 0f, 20f)); break;
                case "conduitcanyon": Spawn(characterCards["VultureHunterBody"], new Vector3(40f, 0f, 20f)); break;
                case "sanctum": Boss("ScavSanctum1Body", new Vector3(0f, 0f, 40f)); break;
                case "moon2": Boss("BrotherBody", new Vector3(0f, 0f, 40f)); break;
                case "bazaar":
                    Spawn(characterCards["ShopkeeperBody"], new Vector3(-80f, -24f, -50f), TeamIndex.Neutral);
                    Place("iscLunarShopTerminal", Enumerable.Range(0, 5).Select(i => new Vector3(-100f + 3f * i, -24f, -20f)).ToArray());
                    Place("iscLunarRecycler", new Vector3(-84f, -24f, -20f));
                    Place("iscSeerStation", new Vector3(-70f, -24f, -30f), new Vector3(-66f, -24f, -30f));
                    Place("iscCauldronWhiteToGreen", new Vector3(-88f, -24f, -40f));
                    Place("iscCauldronGreenToRed", new Vector3(-82f, -24f, -40f));
                    Place("iscCauldronRedToWhite", new Vector3(-60f, -24f, -62f));
                    break;
            }
        }
    }
}
