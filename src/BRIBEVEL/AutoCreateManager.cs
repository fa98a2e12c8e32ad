using UnityEngine;

namespace BRIBEVEL
{
    /// <summary>
    /// The framework's AutoCreateManager under the name some BRIBEVEL code uses; it shares the instance of
    /// Framework.Singleton.
    /// </summary>
    public class AutoCreateManager<T> : Framework.AutoCreateManager<T> where T : MonoBehaviour
    {
    }
}
