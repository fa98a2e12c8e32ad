/*
 * Marks its game object to survive scene loads as soon as it wakes.
 */
using UnityEngine;

namespace Framework
{
    [AddComponentMenu("Framework/Don't Destroy on Load")]
    public class DontDestroyOnLoad : MonoBehaviour
    {
        void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }
    }
}
