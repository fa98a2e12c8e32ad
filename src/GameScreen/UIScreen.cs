/*
 * Groups a list of Window objects into one screen that ScreenManager pushes, shows and dismisses
 * as a unit. Show opens every window and counts down as each one reports that its open transition
 * has finished. When the count reaches zero, a full-screen screen turns off the main camera, and
 * Dismiss turns it back on. Append builds a screen at runtime around a single window, and that
 * screen destroys itself after it is dismissed. Two screens are equal when their GameObject names
 * hash the same and they hold the same set of windows, which is what the stack search in
 * ScreenManager relies on.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;

namespace GameScreen
{
    /// <summary>
    /// Class which manages how a given screen should show and dismiss by its own
    /// </summary>
    public class UIScreen : MonoBehaviour
    {   
        [SerializeField]
        private bool                    _fullScreen;
        [SerializeField]
        private List< Window >          _windows;
        [SerializeField]
        private UnityEvent              _willShow;
        [SerializeField]
        private UnityEvent              _willDismiss;
    
        /// <summary>
        /// Only Append sets this, so screens set up in the editor are never destroyed by Dismiss.
        /// </summary>
        private bool                    _destroyOnDismiss;
        private bool                    _isAppended;   
        private int                     _windowCount;
        /// <summary>
        /// Keeps the camera that was turned off, because Camera.main does not return a disabled
        /// camera and could not be used to find it again.
        /// </summary>
        private Camera                  _currentCam;
        private int                     _hash;

        public List< Window >           Windows         { get { return _windows; } }
        public bool                     IsAppended      { get{ return _isAppended; } set{_isAppended = value; }}

        void Awake()
        {
            // The hash is taken from the name once, in Awake, so renaming the object later does
            // not change it.
            _hash = this.gameObject.name.GetHashCode();
        }

        public virtual void Show( )
        {
            // With three windows, Opened runs three times and the camera is hidden on the third
            // call. With no windows, Opened never runs and the camera stays on.
            _windowCount = _windows.Count;
            //Prepare tabs collection by polling every tab into its initialized state.
            foreach ( Window window in _windows )
            {
                // Removing the handler before adding it keeps a repeated Show from subscribing
                // twice and counting the same window down twice.
                window.EventOnOpenTransitionFinished -= Opened;
                window.EventOnOpenTransitionFinished += Opened;
                window.Show();
                window.MoveToFront();
            }

            if( _willShow != null )
            {
                _willShow.Invoke();
            }
        }

        private void Opened (Window win)
        {
            win.EventOnOpenTransitionFinished -= Opened;
            _windowCount--;
            if(_windowCount == 0)
            {
                HideMainCamera();
            }
        }

        private void HideMainCamera()
        {
            if(_fullScreen && Camera.main != null)
            {
                _currentCam = Camera.main;
                _currentCam.enabled = false;
            }
        }

        private void ShowMainCamera()
        {
            if(_fullScreen && _currentCam != null)
            {
                _currentCam.enabled = true;
            }
        }

        public virtual void Dismiss()
        {
            foreach ( Window window in _windows )
            {
                window.EventOnOpenTransitionFinished -= Opened;
                window.Dismiss();
            }

            // Unity's bool check on gameObject is false once the object has been destroyed. The
            // one-second delay gives the window closes started above time to run before the object
            // goes away.
            if(_destroyOnDismiss && this.gameObject)
            {
                GameObject.Destroy(this.gameObject, 1.0f);
            }

            if( _willDismiss != null )
            {
                _willDismiss.Invoke();
            }

            ShowMainCamera();
        }

        public void Append(Window window)
        {
            _isAppended = true;
            _destroyOnDismiss = true;

            if(_windows == null)
            {
                _windows = new List< Window >(1);
            }

            _windows.Add(window);
        }

        /// <summary>
        /// True if at least one window is active, appearing or dismissing, as defined by
        /// Window.Active.
        /// </summary>
        public bool IsActive()
        {
            return Windows.FindAll( w => w.Active ).Count > 0;
        }

        /// <summary>
        /// ScreenManager checks this to block Back while any window of the last dismissed screen is
        /// still closing.
        /// </summary>
        public bool IsDimissing()
        {
            return Windows.FindAll( w => w.Dismissing ).Count > 0;
        }

        public override bool Equals(object obj)
        {
            if(obj == null)
            {
                return false;
            }

            UIScreen param = obj as UIScreen;

            // Unity's bool check makes a destroyed screen unequal to everything, including itself.
            if(!param || !this)
            {
                return false; 
            }

            if (this.GetHashCode() != obj.GetHashCode())
            {
                return false;
            }

            // The comparison ignores order and duplicates, so windows [A, B] equal [B, A].
            return new HashSet<Window>(this.Windows).SetEquals(param.Windows);
        }

        public override int GetHashCode()
        {
            return _hash;
        }
    }
}
