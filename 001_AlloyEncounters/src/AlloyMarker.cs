/*
 * Unity component that tags an object with one of four kinds and holds per-object state: three
 * flags that start false and a damage multiplier that starts at 1.
 */
namespace AlloyEncounters
{
    using UnityEngine;
    using UnityEngine.Networking;
    using UnityEngine.AddressableAssets;
    using HarmonyLib;
    using RoR2;
    using RoR2.CharacterAI;
    using RoR2.Navigation;

    public class AlloyMarker : MonoBehaviour
    {
        public enum Kind
        {
            Stage2Hunter,
            SirenHunter,
            ConduitHunter,
            WorshipUnit,
        }

        public Kind kind;
        public bool invulnerable = false;
        public bool statsApplied = false;
        public bool dropsGiven = false;
        public float damageMult = 1f;
    }
}
