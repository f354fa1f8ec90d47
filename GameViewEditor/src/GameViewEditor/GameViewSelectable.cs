using UnityEngine;

namespace GameViewEditor
{
    /// <summary>Marks an object as selectable in the game view editor.</summary>
    public class GameViewSelectable : MonoBehaviour
    {
        /// <summary>
        /// Stored for readers of this marker; this class itself never reads it.
        /// </summary>
        public bool includeChildren = true;
    }
}
