/*
 * Tests the StageBosses plugin by loading stages, starting or playing out the teleporter, and
 * reading the boss squad, the pickups on the ground and the plugin's log lines. Stage rules force
 * a boss card, raise the boss credit, and replace teleporter drops with rule items for each
 * player. Quality and config variants are covered as well. Counts and names are parsed out of
 * exact log messages with regular expressions.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using Xunit;

namespace Tests
{
    public class StageBossesTests
    {
        private const string Guid = "custom.StageBosses";
        /// <summary>
        /// Reads the body names of the current squad members, so it is called right after the
        /// teleporter starts.
        /// </summary>
        private static string[] Bosses(TeleporterInteraction tp) =>
            tp.bossGroup.combatSquad.readOnlyMembersList.Select(m => BodyCatalog.GetBodyName(m.GetBody().bodyIndex)).ToArray();

        [Fact]
        public void G1_StageRuleForcesItsBossAndRaisesTheCredit()
        {
            // No mountain-shrine stacks are added on this stage.
            using var _ = Host.Set("custom.StageMountainShrines", "Stacks", "Stage2", 0);
            Host.Stage("dampcavesimple", 1);
            var tp = Host.UseTeleporter();
            Assert.Contains("Teleporter boss forced to cscMagmaWorm", Host.Log);
            // 600 × 1.1 = 660.
            Assert.Contains("Boss director credit raised from 600 to 660", Host.Log);
            Assert.Equal(new[] { "MagmaWormBody" }, Bosses(tp));
        }

        /// <summary>
        /// Takes the first logged drop count. int.Parse throws if the line is absent.
        /// </summary>
        private static int Dropped() => int.Parse(Regex.Match(Host.Log, @"Teleporter dropped (\d+) guaranteed").Groups[1].Value);

        [Fact]
        public void G2_TeleporterDropsOnlyTheRuleItemsForEveryPlayer()
        {
            Host.Stage("dampcavesimple", 1, players: 2);
            GameHost.PlayStage();
            // Two players get two drops, one FireballsOnHit each.
            Assert.Equal(2, Dropped());
            Assert.Equal(Enumerable.Repeat("FireballsOnHit", 2), Host.Pickups());
        }

        [Fact]
        public void G2_AlternatingRuleCyclesItsItemsAndWinslowKeepsItsDrops()
        {
            Host.Stage("repurposedcrater", 0);
            GameHost.PlayStage();
            var drops = Host.Pickups();
            Assert.Equal(Dropped(), drops.Count);
            // No two consecutive drops are equal, and the Subset check allows only the two
            // alternating items.
            for (var i = 1; i < drops.Count; i++) Assert.NotEqual(drops[i - 1], drops[i]);
            Assert.Subset(new[] { "ExtraEquipment", "RoboBallBuddy" }.ToHashSet(), drops.ToHashSet());
            Host.Stage("swampybog_winslow", 1);
            var tp = Host.UseTeleporter();
            Assert.All(Bosses(tp), b => Assert.Equal("ScavBody", b));
            GameHost.PlayStage();
            // On the Winslow stage the bosses are all ScavBody, and every drop stays Tier2.
            Assert.All(Host.Pickups(), p => Assert.Equal(ItemTier.Tier2, ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(p)).tier));
        }

        [Fact]
        public void G2_WithQualityGenesisLoopsComeAsUncommon()
        {
            using var q = Host.Quality();
            Host.Stage("rootjungle", 3);
            GameHost.PlayStage();
            // NotEmpty is needed because Assert.All passes on no pickups.
            Assert.NotEmpty(Host.Pickups());
            Assert.All(Host.Pickups(), p => Assert.Equal("NovaOnLowHealth (Uncommon)", p));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void G3_HordeOfManyIsReplacedWithAChampion(bool disableHordes)
        {
            using var _ = Host.Set(Guid, "General", "DisableHordeOfMany", disableHordes);
            Host.Stage("golemplains", 0, seed: 1);
            var tp = Host.UseTeleporter();
            // Seed 1 rolls a Horde of Many here. Squad members are champions exactly when the
            // option is on.
            Assert.Equal(disableHordes, Host.Log.Contains("Horde of Many replaced with"));
            Assert.All(tp.bossGroup.combatSquad.readOnlyMembersList, m => Assert.Equal(disableHordes, m.GetBody().isChampion));
        }

        [Theory]
        [InlineData(true, 4)]
        [InlineData(false, 2)]
        public void G4_LuridBasilicaScavengerDropsTwiceTheReds(bool doubled, int reds)
        {
            using var _ = Host.Set(Guid, "LuridBasilica", "DoubleRedDrops", doubled);
            Host.Stage("sanctum", 4, players: 2);
            GameHost.Advance(1f);
            Host.Kill(Host.Bodies("ScavSanctum1Body")[0]);
            // With two players, the red count goes from 2 to 4 when doubling is on.
            Assert.Equal(reds, Host.Pickups().Count(p => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(p)).tier == ItemTier.Tier3));
        }
    }
}
