/*
 * Drives several stage plugins through scenes: page drops in trials, the guaranteed Shrine of
 * Halcyon and its Halcyonites, a haunt portal after a charged teleporter, and mountain-shrine
 * stacks. Host.Stage starts a scene afresh, while GameHost.EnterScene moves on within the same
 * run. The trial-count test depends on that difference.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>BetterReincarnation (C1), GuaranteedHalcyonShrine (E1, E2), HauntPortalOnStage4 (F1), StageMountainShrines (H1).</summary>
    public class StageTests
    {
        /// <summary>
        /// Config section name of the page plugin.
        /// </summary>
        private const string Page = "Better Reincarnation";

        [Fact]
        public void C1_EveryTrialFromTheFirstDropsAPage()
        {
            Host.Stage("sad1", 3);
            Assert.Equal("PageDie", Assert.Single(Host.Pickups()));
            Assert.Equal("(-4768.42, 0.00, -5173.27)", Host.All<GenericPickupController>()[0].transform.position.ToString());
            Assert.Contains("Page Spawned! (trial 1)", Host.Log);
            // Non-trial scenes drop nothing, and soul1 counts as trial 2.
            GameHost.EnterScene("golemplains");
            Assert.Empty(Host.Pickups());
            GameHost.EnterScene("soul1");
            Assert.Contains("Page Spawned! (trial 2)", Host.Log);
        }

        [Fact]
        public void C1_WithEveryTrialOffOnlyTheNthTrialOfTheRunDropsAPage()
        {
            using var a = Host.Set("com.Renvirix.BetterReincarnation", Page, "Every Trial", false);
            using var b = Host.Set("com.Renvirix.BetterReincarnation", Page, "Trial Requirement", 2);
            // sad1 is trial 1 of this run, so no page drops. soul1 is trial 2 and drops one;
            // surv2, as trial 3, drops none.
            Host.Stage("sad1", 3);
            Assert.Empty(Host.Pickups());
            GameHost.EnterScene("soul1");
            Assert.Single(Host.Pickups());
            GameHost.EnterScene("surv2");
            Assert.Empty(Host.Pickups());
            // A fresh Host.Stage restarts the trial count, so sad1 becomes trial 2 and drops a
            // page.
            Host.Stage("surv2", 3);
            Assert.Empty(Host.Pickups());
            GameHost.EnterScene("sad1");
            Assert.Single(Host.Pickups());
        }

        /// <summary>
        /// blackbeach already has its own shrine, so nothing is added. Frozenwall at 2 clears,
        /// golemplains at 5 and the bazaar get no shrine.
        /// </summary>
        [Theory]
        [InlineData("golemplains", 0, 1, true)]
        [InlineData("goolake", 1, 1, true)]
        [InlineData("frozenwall", 2, 0, false)]
        [InlineData("golemplains", 5, 0, false)]
        [InlineData("blackbeach", 0, 1, false)]
        [InlineData("bazaar", 0, 0, false)]
        public void E1_ShrineOfHalcyonOnTheFirstTwoStages(string scene, int clears, int shrines, bool added)
        {
            Host.Stage(scene, clears);
            Assert.Equal(shrines, Host.All<HalcyoniteShrineInteractable>().Length);
            Assert.Equal(added, Host.Log.Contains("Spawned guaranteed Shrine of Halcyon."));
        }

        /// <summary>
        /// Unbuffed Halcyonites keep 300 health and 15 damage. Doubled health gives 300 × 2 = 600,
        /// and damage always triples to 45.
        /// </summary>
        [Theory]
        [InlineData(true, 2f, 600f)]
        [InlineData(false, 2f, 600f)]
        [InlineData(true, 1.05f, 330f)]
        public void E2_GildedHalcyonitesGetDoubleHealthAndTripleDamage(bool gildedOnly, float healthMultiplier, float buffedHealth)
        {
            using var _ = Host.Set("custom.GuaranteedHalcyonShrine", "Halcyonite", "GildedOnly", gildedOnly);
            using var m = Host.Set("custom.GuaranteedHalcyonShrine", "Halcyonite", "HealthMultiplier", healthMultiplier);
            Host.Stage("golemplains", 0);
            GameHost.Advance(0.2f);
            Host.Player.GetComponent<Interactor>().AttemptInteraction(Host.All<HalcyoniteShrineInteractable>()[0].gameObject);
            GameHost.Advance(1f);
            var halcyonites = Host.Bodies("HalcyoniteBody");
            // Exactly one summoned Halcyonite is gilded.
            Assert.Single(halcyonites, h => h.HasBuff(DLC2Content.Buffs.EliteAurelionite));
            foreach (var h in Host.Bodies("HalcyoniteBody"))
            {
                // With GildedOnly off, every Halcyonite is buffed.
                var buffed = !gildedOnly || h.HasBuff(DLC2Content.Buffs.EliteAurelionite);
                Assert.Equal(buffed ? buffedHealth : 300f, h.maxHealth);
                Assert.Equal(buffed ? 45f : 15f, h.damage);
            }
        }

        /// <summary>
        /// Three clears put the run on its fourth stage. Eight clears do the same on the next loop,
        /// which applies only with ApplyOnLoops on.
        /// </summary>
        [Theory]
        [InlineData(3, false, true)]
        [InlineData(2, false, false)]
        [InlineData(8, true, true)]
        [InlineData(8, false, false)]
        public void F1_HauntPortalOpensWhenTheFourthTeleporterIsCharged(int clears, bool loops, bool portal)
        {
            using var _ = Host.Set("custom.HauntPortalOnStage4", "General", "ApplyOnLoops", loops);
            Host.Stage("goolake", clears);
            var tp = Host.UseTeleporter();
            Transform[] Portals() => Host.All<Transform>().Where(t => t.name.StartsWith("PortalHardwareProgHaunt")).ToArray();
            // The portal must not exist 29 s after activation but must exist at 30 s.
            GameHost.Advance(29f);
            Assert.Empty(Portals());
            GameHost.Advance(1f);
            Assert.Equal(portal ? 1 : 0, Portals().Length);
            Assert.Equal(portal, Chat.log.Contains("<style=cIsUtility>An Encrypted Portal has opened...</style>"));
            // The portal must open 10 to 40 units from the teleporter.
            if (portal) Assert.InRange(Vector3.Distance(Portals()[0].position, tp.transform.position), 10f, 40f);
        }

        /// <summary>
        /// With two players, ExtraRewards raises the drops from 2 to 6, which is 2 × (1 + 2
        /// stacks). Looped stages get stacks only with ApplyOnLoops.
        /// </summary>
        [Theory]
        [InlineData(0, false, false, 2, 2)]
        [InlineData(0, true, false, 2, 6)]
        [InlineData(5, false, false, 0, 2)]
        [InlineData(5, false, true, 2, 2)]
        public void H1_MountainStacksAddBossesButNoDropsUnlessExtraRewards(int clears, bool extraRewards, bool loops, int stacks, int drops)
        {
            using var a = Host.Set("custom.StageMountainShrines", "General", "ExtraRewards", extraRewards);
            using var b = Host.Set("custom.StageMountainShrines", "General", "ApplyOnLoops", loops);
            Host.Stage("golemplains", clears, players: 2);
            GameHost.PlayStage();
            // When no stacks are expected, the log must have no "Applied" line.
            Assert.Equal(stacks > 0, Host.Log.Contains($"Applied {stacks} Mountain Shrine stack(s) to teleporter."));
            Assert.Equal(drops, Host.Pickups().Count);
        }
    }
}
