/*
 * Runs scenario tests against a hosted run. Each test sets mod options through Host.Set, and the
 * using declaration keeps the returned object alive until the test ends. Each test then loads a
 * stage by scene name and stage-clear count, advances time, kills bodies, and checks the chat log,
 * Host.Log, spawned bodies and dropped pickups. Together the assertions cover an ambush hunter on
 * the second stage, and a hunter that joins the Solus bosses on shipgraveyard at three clears.
 * They also cover a Worship Unit that charges the teleporter, the absent Shrine of Descent there,
 * and the conduitcanyon hunter's drops, plain or at a quality.
 */
using System.Linq;
using RoR2;
using Xunit;
using static RoR2.TeleporterInteraction.ActivationState;

namespace Tests
{
    public class AlloyEncountersTests
    {
        private const string Guid = "custom.AlloyEncounters";
        /// <summary>
        /// Chat.log holds the finished strings, so this must match character for character, markup
        /// included.
        /// </summary>
        private const string Ambush = "<color=#c6d5ff><size=120%>Siren: Awooooo</color></size>";

        [Fact]
        public void A1_Stage2AmbushHunterIsUntouchableAndLeavesWithoutDrops()
        {
            // One stage clear makes goolake the second stage of the run.
            Host.Stage("goolake", 1, players: 2);
            var tp = Host.UseTeleporter();
            Assert.Contains(Ambush, Chat.log);
            var hunter = Assert.Single(Host.Bodies("VultureHunterBody"));
            Assert.Equal("AffixBlue", EquipmentCatalog.GetEquipmentDef(hunter.inventory.currentEquipmentIndex).name);
            Assert.Equal(30, hunter.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp));
            Assert.Equal(10, hunter.inventory.GetItemCountPermanent(RoR2Content.Items.BoostDamage));
            Assert.Equal(CharacterBody.BodyFlags.ImmuneToExecutes | CharacterBody.BodyFlags.ImmuneToVoidDeath, hunter.bodyFlags);
            // A hit, a Suicide and a TrueKill all leave the hunter at full health.
            GameHost.Hit(Host.Player, hunter);
            hunter.healthComponent.Suicide();
            hunter.master.TrueKill();
            Assert.Equal(hunter.maxHealth, hunter.healthComponent.health);
            GameHost.PlayStage();
            Assert.Equal(Finished, tp.activationState);
            Assert.Empty(Host.Bodies("VultureHunterBody"));
            // Two pickups match the two players, and the hunter adds none of its own.
            Assert.Equal(2, Host.Pickups().Count);
        }

        [Theory]
        [InlineData("shipgraveyard", 1, true, false)]
        [InlineData("goolake", 6, true, true)]
        [InlineData("goolake", 6, false, false)]
        [InlineData("goolake", 2, true, false)]
        public void A1_AmbushOnlyOnStage2OutsideSirensCall(string scene, int clears, bool loops, bool ambush)
        {
            using var _ = Host.Set(Guid, "Stage2", "ApplyOnLoops", loops);
            Host.Stage(scene, clears);
            Host.UseTeleporter();
            Assert.Equal(ambush, Chat.log.Contains(Ambush));
        }

        [Fact]
        public void A2_SirensCallHunterJoinsTheSolusBossesAndHoldsTheTeleporter()
        {
            using var _ = Host.Set(Guid, "SirensCall", "HunterInvulnerableUntilSolusDead", true);
            Host.Stage("shipgraveyard", 3);
            GameHost.Advance(1f);
            var tp = TeleporterInteraction.instance;
            Assert.Contains("<color=#c6d5ff><size=120%>Siren: Awoooooooooo</color></size>", Chat.log);
            var hunter = Assert.Single(Host.Bodies("VultureHunterBody"));
            Assert.Equal(8000f, hunter.maxHealth);
            Assert.Contains("Siren hunter added to teleporter boss group.", Host.Log);
            // The hunter's own master is left out, so only the teleporter's boss members are
            // checked as Solus Control Units.
            var bosses = tp.bossGroup.combatSquad.readOnlyMembersList.Where(m => m != hunter.master).Select(m => m.GetBody()).ToArray();
            Assert.NotEmpty(bosses);
            Assert.All(bosses, b => Assert.Equal("RoboBallBossBody", BodyCatalog.GetBodyName(b.bodyIndex)));
            GameHost.Hit(Host.Player, hunter);
            Assert.Equal(hunter.maxHealth, hunter.healthComponent.health);
            foreach (var b in bosses) Host.Kill(b);
            Host.Kill(Host.Bodies("SuperRoboBallBossBody")[0]);
            Assert.DoesNotContain("Siren hunter is now vulnerable.", Host.Log);
            // Vulnerability comes only after these 31 seconds, which also pass the default
            // 30-second chargeDuration. So the teleporter reaches Charged but not Finished while
            // the hunter is still alive.
            GameHost.Advance(31f);
            Assert.Contains("Siren hunter is now vulnerable.", Host.Log);
            Assert.Equal(Charged, tp.activationState);
            Host.Kill(hunter);
            GameHost.Advance(0.5f);
            Assert.Equal(Finished, tp.activationState);
            // Every pickup must be one of these four names.
            Assert.Subset(Host.Pickups().ToHashSet(), new[] { "ShockDamageAura", "ChainLightningVoid", "ShockNearby", "AffixBlue" }.ToHashSet());
        }

        [Fact]
        public void A2_HunterTurnsVulnerableAfterTheFallbackWhenNoSolusCame()
        {
            using var a = Host.Set(Guid, "SirensCall", "HunterInvulnerableUntilSolusDead", true);
            using var b = Host.Set(Guid, "SirensCall", "ForceSolusControlUnitBoss", false);
            using var c = Host.Set(Guid, "SirensCall", "HunterVulnerableFallbackSeconds", 5f);
            Host.Stage("shipgraveyard", 3);
            // With a 5-second fallback and no Solus present, the hunter is still protected at 4
            // seconds and vulnerable by 6.
            GameHost.Advance(4f);
            Assert.Empty(Host.Bodies("RoboBallBossBody"));
            Assert.DoesNotContain("Siren hunter is now vulnerable.", Host.Log);
            GameHost.Advance(2f);
            Assert.Contains("Siren hunter is now vulnerable.", Host.Log);
        }

        [Fact]
        public void A3_WorshipUnitHitsTwiceAsHardStartsAndHoldsTheTeleporter()
        {
            using var _ = Host.Set(Guid, "SirensCall", "OverloadingHunterBoss", false);
            Host.Stage("shipgraveyard", 3);
            GameHost.Advance(0.3f);
            var worship = Host.Bodies("SuperRoboBallBossBody")[0];
            Assert.Equal(80f, worship.damage);
            var tp = TeleporterInteraction.instance;
            // The teleporter is charging without any UseTeleporter call, so the Worship Unit's
            // spawn started it.
            Assert.Equal(Charging, tp.activationState);
            foreach (var solus in Host.Bodies("RoboBallBossBody")) Host.Kill(solus);
            GameHost.Advance(31f);
            Assert.Equal(Charged, tp.activationState);
            Host.Kill(worship);
            GameHost.Advance(0.3f);
            Assert.Equal(Finished, tp.activationState);
            Assert.Contains("RoboBallBuddy", Host.Pickups());
        }

        [Fact]
        public void A3_WorshipUnitKilledBeforeTheTeleporterLeavesItsBossesToBeat()
        {
            using var a = Host.Set(Guid, "SirensCall", "OverloadingHunterBoss", false);
            using var b = Host.Set(Guid, "SirensCall", "WorshipUnitActivatesTeleporter", false);
            Host.Stage("shipgraveyard", 3);
            GameHost.Advance(0.3f);
            Host.Kill(Host.Bodies("SuperRoboBallBossBody")[0]);
            GameHost.Advance(0.3f);
            // With WorshipUnitActivatesTeleporter off, the teleporter is used by hand. Killing the
            // Worship Unit first leaves the Solus bosses, and Finished comes only after they die.
            var tp = Host.UseTeleporter();
            GameHost.Advance(31f);
            Assert.Equal(Charged, tp.activationState);
            foreach (var solus in Host.Bodies("RoboBallBossBody")) Host.Kill(solus);
            GameHost.Advance(0.3f);
            Assert.Equal(Finished, tp.activationState);
        }

        private static int DescentShrines() => Host.All<PurchaseInteraction>().Count(p => p.name.StartsWith("ShrineOfDescent"));

        [Fact]
        public void A4_NoShrineOfDescentOnSirensCall()
        {
            Host.Stage("shipgraveyard", 3);
            Assert.Equal(0, DescentShrines());
            var card = Host.All<DLC4SacrificeZoneSpawner>()[0].spawnCard;
            // A direct request with the spawner's own card also gives null, so the shrine is
            // blocked at the spawn itself and not only at pre-population.
            Assert.Null(DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule(), Run.instance.stageRng)));
            Host.Stage("golemplains", 0);
            Assert.Equal(1, DescentShrines());
            using var _ = Host.Set(Guid, "SirensCall", "DisableShrineOfDescent", false);
            Host.Stage("shipgraveyard", 3);
            // With DisableShrineOfDescent off, the same stage gets its one shrine back.
            Assert.Equal(1, DescentShrines());
        }

        [Fact]
        public void A5_ConduitHunterHasDoubleHealthAndDropsConductorAndPolylute()
        {
            Host.Stage("conduitcanyon", 3);
            GameHost.Advance(0.2f);
            var hunter = Host.Bodies("VultureHunterBody")[0];
            // 2000 is the doubled health named in the test.
            Assert.Equal(2000f, hunter.maxHealth);
            Host.Kill(hunter);
            Assert.Equal(new[] { "ChainLightningVoid", "ShockDamageAura" }, Host.Pickups().OrderBy(p => p));
        }

        [Fact]
        public void A5_WithQualityTheDropsComeAtTheirQuality()
        {
            using var q = Host.Quality();
            Host.Stage("conduitcanyon", 3);
            GameHost.Advance(0.2f);
            Host.Kill(Host.Bodies("VultureHunterBody")[0]);
            Assert.Equal(new[] { "ChainLightningVoid", "ShockDamageAura (Epic)" }, Host.Pickups().OrderBy(p => p));

            Host.Stage("shipgraveyard", 3, players: 2);
            GameHost.Advance(1f);
            Host.Kill(Host.Bodies("SuperRoboBallBossBody")[0]);
            var worshipDrops = Host.Pickups();
            // Three Worship Unit drops with two players, all at Legendary.
            Assert.Equal(3, worshipDrops.Count);
            Assert.Contains("RoboBallBuddy (Legendary)", worshipDrops);
            Assert.All(worshipDrops, p => Assert.EndsWith("(Legendary)", p));
            Host.Kill(Host.Bodies("VultureHunterBody")[0]);
            // Skip(3) passes over the three Worship Unit pickups still on the ground, leaving the
            // hunter's drops.
            var hunterDrops = Host.Pickups().Skip(3).ToList();
            Assert.Contains("ShockDamageAura (Legendary)", hunterDrops);
            Assert.Contains("ShockNearby", hunterDrops);
        }
    }
}
