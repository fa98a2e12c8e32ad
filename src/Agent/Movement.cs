/*
 * Movement components on one GameObject are mutually exclusive: each caches its siblings in Awake,
 * and enabling one disables every other, optionally at Start.
 */
using UnityEngine;

namespace Agent
{
    public abstract class Movement : MonoBehaviour
    {
        #region data

        [SerializeField] bool _moveOnStart;

        #endregion

        #region logic

        Movement[] _movements;

        protected virtual void Awake()
        {
            _movements = GetComponents<Movement>();
        }

        protected virtual void Start()
        {
            if (_moveOnStart)
                Enable();
        }

        public virtual void Enable()
        {
            // The cached array includes this component itself, so it is skipped here.
            foreach (var m in _movements)
            {
                if (m != this)
                    m.Disable();
            }
        }

        public abstract void Disable();

        #endregion
    }
}
