using UnityEngine;

namespace BRIBEVEL
{
    /// <summary>
    /// The framework's Singleton under the name some BRIBEVEL code uses; it shares the instance of Framework.Singleton.
    /// </summary>
    public class Singleton<T> : Framework.Singleton<T> where T : MonoBehaviour
    {
    }
}
