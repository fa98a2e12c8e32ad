/*
 * Holds a merged object reference and a tag string. Both are serialized but hidden from the
 * Inspector, and are exposed through plain get and set properties with no other logic.
 */
using UnityEngine;

namespace BRIBEVEL.Modules
{
    public class MergedGroup : MonoBehaviour
    {
        #region Serialized fields
        [SerializeField, HideInInspector]
        private GameObject _mergedObject;

        [SerializeField, HideInInspector]
        private string _originalTag;
        #endregion

        #region Public methods
        public GameObject MergedObject
        {
            get { return _mergedObject; }
            set { _mergedObject = value; }
        }

        public string OriginalTag
        {
            get { return _originalTag; }
            set { _originalTag = value; }
        }
        #endregion
    }
}
