using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Base of the game's managers that are placed in a scene (see Singleton).
    /// </summary>
    public class Manager<T> : Singleton<T> where T : MonoBehaviour
    {
    }
}
