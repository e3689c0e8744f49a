/*
 * Tests the BossSuperArmor plugin by hitting bosses with the player and checking whether a
 * BrotherSuperArmor buff is active. Helpers load the moon2 fight at a chosen karma and apply
 * repeated hits. Later tests toggle per-phase rules with Host.Set and mark a phase as active by
 * creating an encounter state machine or a FathomlessMissionController. The expectations are
 * counted in hits, not damage, so they depend on how much each GameHost.Hit takes off a body.
 */
using System.Linq;
using EntityStates;
using FathomlessVoidling.Controllers;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BossSuperArmorTests
    {
        private const string Guid = "custom.BossSuperArmor";
        /// <summary>
        /// Matches the buff by name, so any active buff named BrotherSuperArmor counts.
        /// </summary>
        private static bool Armored(CharacterBody b) => b.activeBuffs.Any(x => x.name == "BrotherSuperArmor");

        /// <summary>
        /// Hits add up on the same body across calls, so 2 hits then 1 hit is three hits in total.
        /// </summary>
        private static bool ArmoredAfter(CharacterBody b, int hits)
        {
            for (var i = 0; i < hits; i++) GameHost.Hit(Host.Player, b);
            return Armored(b);
        }

        /// <summary>
        /// Loads moon2 at 4 clears with the given karma and waits 0.2 s so that BrotherBody exists
        /// before it is looked up.
        /// </summary>
        private static CharacterBody Mithrix(int karma)
        {
            Host.Stage("moon2", 4, karma: karma);
            GameHost.Advance(0.2f);
            return Host.Bodies("BrotherBody")[0];
        }

        [Fact]
        public void D1_MithrixIsArmoredEachTimeHeLosesTenPercent()
        {
            var mithrix = Mithrix(1);
            Assert.False(ArmoredAfter(mithrix, 2));
            Assert.True(ArmoredAfter(mithrix, 1));
            Assert.Contains("[Effect] BrotherSuperArmorEffect", Host.Log);
            // Hits four to six, then 5.1 s in which the armor lapses. Hits seven and eight leave
            // him bare, and the ninth arms him again, so the threshold recurs every three hits.
            ArmoredAfter(mithrix, 3);
            GameHost.Advance(5.1f);
            Assert.False(Armored(mithrix));
            Assert.False(ArmoredAfter(mithrix, 2));
            Assert.True(ArmoredAfter(mithrix, 1));
        }

        [Theory]
        [InlineData(0, true, false)]
        [InlineData(0, false, true)]
        public void D1_KarmaGatesTheArmor(int karma, bool requireKarma, bool armored)
        {
            // At karma 0, the armor appears only when RequireKarma is off.
            using var _ = Host.Set(Guid, "General", "RequireKarma", requireKarma);
            Assert.Equal(armored, ArmoredAfter(Mithrix(karma), 3));
        }

        [Fact]
        public void D1_ExtraBodiesGetTheArmorByTheirRule()
        {
            // The TitanBody teleporter boss follows the same three-hit pattern under its own rule.
            Host.Stage("golemplains", 0, seed: 3, karma: 1);
            Host.UseTeleporter();
            var titan = Host.Bodies("TitanBody")[0];
            Assert.False(ArmoredAfter(titan, 2));
            Assert.True(ArmoredAfter(titan, 1));
        }

        [Theory]
        [InlineData("False Son Phase 2", typeof(EntityStates.MeridianEvent.Phase2), "FalseSonBossBody", "FalseSonBossBodyLunarShard")]
        [InlineData("Echo of Providence Phase 3", typeof(EntityStates.Missions.ProvidenceBossEncounter.Phase3), "ProvBody", "ProvDesperationBody")]
        public void D2_TheRuleFollowsThePhaseStateAndResetsEachStage(string phaseRule, System.Type phaseState, string body, string phaseBody)
        {
            using var _ = Host.Set(Guid, phaseRule, "Enabled", false);
            Host.Stage("golemplains", 0, karma: 1);
            Assert.True(ArmoredAfter(GameHost.SpawnCharacter(body, Vector3.zero), 2));
            // A bare EntityStateMachine in the phase state is enough to make the phase count as
            // active.
            new GameObject("Encounter").AddComponent<EntityStateMachine>().SetState((EntityState)System.Activator.CreateInstance(phaseState));
            Assert.False(ArmoredAfter(GameHost.SpawnCharacter(body, Vector3.zero), 2));
            // Entering a scene clears the tracked phase. The base body is armored again, while the
            // phase body stays unarmored.
            GameHost.EnterScene("golemplains");
            Assert.False(ArmoredAfter(GameHost.SpawnCharacter(phaseBody, Vector3.zero), 2));
            Assert.True(ArmoredAfter(GameHost.SpawnCharacter(body, Vector3.zero), 2));
        }

        [Fact]
        public void D2_VoidlingPhaseComesFromTheFathomlessMissionController()
        {
            using var _ = Host.Set(Guid, "Voidling Phase 2", "Enabled", false);
            Host.Stage("golemplains", 0, karma: 1);
            var mission = new GameObject("FathomlessMission").AddComponent<FathomlessMissionController>();
            Assert.True(ArmoredAfter(GameHost.SpawnCharacter("MiniVoidRaidCrabBodyBase", Vector3.zero), 1));
            // Setting phase to 1 switches on the disabled "Voidling Phase 2" rule for the base
            // body. The Phase1 body keeps its armor.
            mission.phase = 1;
            Assert.False(ArmoredAfter(GameHost.SpawnCharacter("MiniVoidRaidCrabBodyBase", Vector3.zero), 1));
            Assert.True(ArmoredAfter(GameHost.SpawnCharacter("MiniVoidRaidCrabBodyPhase1", Vector3.zero), 1));
        }

        [Fact]
        public void D3_MithrixUsesHisOwnBuffAndKarmaAndHisVanillaArmorStaysOff()
        {
            // Start-up must report the buff and karma 1 that were picked for Mithrix.
            Assert.Contains("Using Mithrix super armor buff=BrotherSuperArmor karma=1", Host.LoadLog);
            var mithrix = Mithrix(1);
            Assert.False(ArmoredAfter(mithrix, 1));
            // The override is set while Mithrix is alive, and his next hit leaves him armored.
            using var _ = Host.Set(Guid, "Mithrix Phase 1", "Enabled", false);
            Assert.True(ArmoredAfter(mithrix, 1));
        }
    }
}
