using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Base of the game's managers that create themselves on first use (see AutoCreateSingleton).
    /// </summary>
    public class AutoCreateManager<T> : AutoCreateSingleton<T> where T : MonoBehaviour
    {
    }
}
