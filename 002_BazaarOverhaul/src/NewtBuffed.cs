using UnityEngine;

namespace BazaarOverhaul
{
    /// <summary>
    /// Marks a Newt master whose health boost has been given, so a later body start on the same
    /// master does not stack it again.
    /// </summary>
    public class NewtBuffed : MonoBehaviour
    {
    }
}
