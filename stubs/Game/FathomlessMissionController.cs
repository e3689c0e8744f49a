// Stand-in for the Fathomless voidling mod's mission controller, which BossSuperArmor looks up by
// name: the running encounter and its 0-based phase.
using UnityEngine;

namespace FathomlessVoidling.Controllers
{
    public class FathomlessMissionController : MonoBehaviour
    {
        public static FathomlessMissionController instance { get; private set; }
        public int phase;
        private void Awake() => instance = this;
        public int GetCurrentPhase() => phase;
    }
}
