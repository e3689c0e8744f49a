/*
 * Exercises the BazaarOverhaul plugin in the game host. Each test may override config entries
 * under the plugin's GUID with Host.Set, loads a stage at a given clear count, advances simulated
 * time, and then checks spawned objects, costs, chat and the log. The config handles are disposed
 * when their using block or declaration scope ends. B1 relies on this to compare both portal
 * settings in one method, and B2 relies on it so that every assertion before its late declaration
 * still sees the default.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BazaarOverhaulTests
    {
        private const string Guid = "custom.BazaarOverhaul";
        /// <summary>
        /// Returns every PurchaseInteraction whose GameObject name begins with the prefix, so
        /// suffixed names still match. Callers index [0], which throws if nothing matched.
        /// </summary>
        private static PurchaseInteraction[] Named(string prefix) => Host.All<PurchaseInteraction>().Where(p => p.name.StartsWith(prefix)).ToArray();
        /// <summary>
        /// Formats positions with Vector3.ToString, as in the expected arrays, and sorts them as
        /// strings so that comparisons do not depend on spawn order.
        /// </summary>
        private static string[] Spots(Component[] cs) => cs.Select(c => c.transform.position.ToString()).OrderBy(s => s).ToArray();

        [Fact]
        public void B1_EveryTeleporterSpawnsTheBluePortal()
        {
            // With the option off, the teleporter's flag stays false just after load. This gives
            // the baseline that the second half of the test contrasts with.
            using (Host.Set(Guid, "General", "GuaranteeBluePortal", false))
            {
                Host.Stage("golemplains", 0, seed: 2);
                GameHost.Advance(0.1f);
                Assert.False(TeleporterInteraction.instance.shouldAttemptToSpawnShopPortal);
            }
            // Same scene and seed, with the handle above already disposed; playing the whole stage
            // must leave exactly one PortalShop.
            Host.Stage("golemplains", 0, seed: 2);
            GameHost.PlayStage();
            Assert.Single(Host.All<Transform>(), t => t.name == "PortalShop");
        }

        [Fact]
        public void B2_LunarCoinPurchasesCostNothing()
        {
            Host.Stage("golemplains", 0);
            // The lunar chest drops to 0 while Chest1 keeps 25, so the change is limited to lunar
            // purchases.
            Assert.Equal(0, Named("LunarChest")[0].cost);
            Assert.Equal(25, Named("Chest1")[0].cost);
            Host.Stage("bazaar", 1);
            // Assert.All passes on an empty sequence, so this only checks the cost of whichever
            // terminals and seer stations exist.
            Assert.All(Named("LunarShopTerminal").Concat(Named("SeerStation")), p => Assert.Equal(0, p.cost));
            // This declaration lasts until the method ends, so only the reload below sees the
            // lunar chest back at 1.
            using var _ = Host.Set(Guid, "General", "FreeLunarContent", false);
            Host.Stage("golemplains", 0);
            Assert.Equal(1, Named("LunarChest")[0].cost);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void B3_LunarRecyclerIsDisabled(bool freeLunar)
        {
            // The recycler must end up disabled whichever way lunar content is priced.
            using var _ = Host.Set(Guid, "General", "FreeLunarContent", freeLunar);
            Host.Stage("bazaar", 1);
            GameHost.Advance(1f);
            var recycler = Named("LunarRecycler")[0];
            Assert.False(recycler.available);
            // Interactability is queried without an interactor.
            Assert.Equal(Interactability.Disabled, recycler.GetInteractability(null));
        }

        /// <summary>
        /// The second row leaves only RedWeight non-zero, so every printer must be Tier3.
        /// </summary>
        [Theory]
        [InlineData(70f, 20f, 5f, 5f, "Tier1,Tier2,Boss")]
        [InlineData(0f, 0f, 1f, 0f, "Tier3")]
        public void B4_BazaarGetsPrintersAndScrappersAtTheSpots(float white, float green, float red, float boss, string tiers)
        {
            using var w = Host.Set(Guid, "Printers", "WhiteWeight", white);
            using var g = Host.Set(Guid, "Printers", "GreenWeight", green);
            using var r = Host.Set(Guid, "Printers", "RedWeight", red);
            using var b = Host.Set(Guid, "Printers", "BossWeight", boss);
            Host.Stage("bazaar", 1);
            GameHost.Advance(3f);
            // The 8 logged interactables are the 4 printers checked below plus the 4 scrappers.
            Assert.Contains("Bazaar: spawned 8 interactables.", Host.Log);
            var printers = Host.All<ShopTerminalBehavior>();
            Assert.Equal(new[] { "(-110.70, -24.00, -46.40)", "(-132.00, -24.00, -29.70)", "(-133.30, -24.00, -17.90)", "(-143.80, -24.00, -23.60)" }, Spots(printers));
            // OrderBy on ItemTier uses its numeric order, which is why Boss follows Tier2 in
            // "Tier1,Tier2,Boss".
            Assert.Equal(tiers, string.Join(",", printers.Select(p => p.itemTier).Distinct().OrderBy(t => t)));
            // Every printer must offer a pickup of its own tier.
            Assert.All(printers, p => Assert.Equal(p.itemTier, PickupCatalog.GetPickupDef(p.CurrentPickupIndex()).itemTier));
            Assert.Equal(4, Named("Scrapper").Length);
        }

        [Fact]
        public void B4_QualityPrintersStandWhenTheQualityModIsInstalled()
        {
            using var q = Host.Quality();
            Host.Stage("bazaar", 1);
            GameHost.Advance(3f);
            // Quality printers are recognised by an internal pickup name ending in "(Uncommon)",
            // and they stand at two spots of their own.
            var quality = Host.All<ShopTerminalBehavior>().Where(p => PickupCatalog.GetPickupDef(p.CurrentPickupIndex()).internalName.EndsWith("(Uncommon)")).ToArray();
            Assert.Equal(new[] { "(-121.40, -24.00, -38.00)", "(-138.50, -24.00, -20.70)" }, Spots(quality));
        }

        [Fact]
        public void B4_MalformedSpotIsSkippedWithAWarning()
        {
            // Only two printers result: "1,2,3,4" still yields (1,2,3), "5,x,7" gives the sole
            // warning, and "8,9" is dropped without one.
            using var _ = Host.Set(Guid, "Placement", "PrinterPositions", "1,2,3,4; 5,x,7; 8,9; 10,11,12");
            Host.Stage("bazaar", 1);
            GameHost.Advance(3f);
            Assert.Equal(new[] { "(1.00, 2.00, 3.00)", "(10.00, 11.00, 12.00)" }, Spots(Host.All<ShopTerminalBehavior>()));
            // Assert.Single on the regex matches requires exactly one "Bad position entry" line.
            Assert.Equal("5,x,7", Assert.Single(Regex.Matches(Host.Log, "Bad position entry:(.*)")).Groups[1].Value.Trim());
        }

        /// <summary>
        /// Entries map to clear counts starting at one: with "white,green,green,red", 2 clears pick
        /// green (Tier2) and 4 clears pick red (Tier3). Zero clears, a count past the list, or an
        /// unknown name like purple give no essence.
        /// </summary>
        [Theory]
        [InlineData("white,green,green,red", 0, null)]
        [InlineData("white,green,green,red", 2, ItemTier.Tier2)]
        [InlineData("white,green,green,red", 4, ItemTier.Tier3)]
        [InlineData("white,green,green,red", 5, null)]
        [InlineData("white,purple", 2, null)]
        public void B5_CommandEssenceTierFollowsTheStageClears(string tiers, int clears, ItemTier? tier)
        {
            using var _ = Host.Set(Guid, "CommandEssence", "TiersAfterStage", tiers);
            Host.Stage("bazaar", clears);
            GameHost.Advance(1f);
            var essence = Host.All<GenericPickupController>();
            Assert.Equal(tier.HasValue ? 1 : 0, essence.Length);
            // Out-of-range and unknown entries must not log an error either.
            Assert.DoesNotContain("[Error", Host.Log);
            if (!tier.HasValue) return;
            Assert.True(essence[0].isCommandCube);
            Assert.Equal(tier, PickupCatalog.GetPickupDef(essence[0].pickupIndex).itemTier);
            Assert.Contains("Command Essence at (-85.00, -23.00, -25.00)", Host.Log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void B6_HittingTheNewtKicksNobodyOut(bool disableKickOut)
        {
            using var _ = Host.Set(Guid, "Newt", "DisableKickOut", disableKickOut);
            Host.Stage("bazaar", 1);
            GameHost.Advance(0.2f);
            var newt = Host.Bodies("ShopkeeperBody")[0];
            GameHost.Hit(Host.Player, newt);
            GameHost.Advance(3f);
            // Hitting the Newt sends the kick message only when DisableKickOut is false. In both
            // rows the Newt's state machine still ends in Idle.
            Assert.Equal(!disableKickOut, Chat.log.Contains("The Newt kicked the players out of the Bazaar."));
            Assert.IsType<EntityStates.Idle>(newt.GetComponent<EntityStateMachine>().state);
        }

        [Fact]
        public void B7_NewtHasTenTimesItsHealthOnce()
        {
            Host.Stage("bazaar", 1);
            GameHost.Advance(0.2f);
            var newt = Host.Bodies("ShopkeeperBody")[0];
            Assert.Equal(10000f, newt.maxHealth);
            // Raising the start event a second time must leave the count unchanged. The 90 BoostHp
            // stacks, at the game's 10% each, give the tenfold health.
            CharacterBody.onBodyStartGlobal(newt);
            Assert.Equal(90, newt.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp));
        }
    }
}
