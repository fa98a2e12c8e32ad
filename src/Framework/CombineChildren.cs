/*
 * An empty component listed in the component menu, with no behaviour.
 */
using UnityEngine;

namespace Framework
{
    [AddComponentMenu("Framework/Combine Children")]
    public class CombineChildren : MonoBehaviour
    {
    }
}
