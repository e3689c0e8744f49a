/*
 * Builds the list of plug-in types the host loads and passes it to the chainloader in one call, so
 * every plug-in is registered before any of them is awakened.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;

namespace Example
{
    /// <summary>The plug-ins as the mod loader loads them: the Quality mod first when it is installed.</summary>
    public static class Plugins
    {
        public static readonly Type[] All =
        {
            typeof(AlloyEncounters.AlloyEncountersPlugin),
            typeof(BazaarOverhaul.BazaarOverhaulPlugin),
            typeof(BetterReincarnation.BetterReincarnation),
            typeof(BossSuperArmor.BossSuperArmorPlugin),
            typeof(GuaranteedHalcyonShrine.GuaranteedHalcyonShrinePlugin),
            typeof(HauntPortalOnStage4.HauntPortalPlugin),
            typeof(StageBosses.StageBossesPlugin),
            typeof(StageMountainShrines.StageMountainShrinesPlugin),
            typeof(UnifiedStagePool.UnifiedStagePoolPlugin),
        };

        /// <summary>
        /// Without the quality flag the prefix is Type.EmptyTypes, so exactly the nine types of All
        /// are loaded, in their listed order.
        /// </summary>
        public static void Load(bool quality) =>
            Chainloader.Load((quality ? new[] { typeof(ItemQualities.ItemQualitiesPlugin) } : Type.EmptyTypes).Concat(All).ToArray());
    }
}
