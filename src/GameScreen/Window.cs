/*
 * Opens and closes one view element through an Animator bool named "Open" and reports when each
 * transition ends through two callbacks. Show activates the object, sets the bool and starts a
 * coroutine. That coroutine waits until layer 0 has played the "Open" state through once, then
 * clears Appearing, disables the Animator and fires the open callback. Dismiss re-enables the
 * Animator, clears the bool and waits for the "Close" state in the same way. It then deactivates
 * the object unless _keepActiveOnClose is set, and fires the close callback. Without an Animator,
 * both callbacks fire at once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace GameScreen
{
    /// <summary>
    /// Class which manages the animation of each individual window in the game. A window is the most primitive view element.
    /// Windows usually are specific parts of a whole screen.
    /// </summary>
    public class Window : MonoBehaviour
    {   
        public bool                         Appearing           { get; private set; }
        public bool                         Dismissing          { get; private set; }

        /// <summary>
        /// Counts a window as active while a transition is still in flight, even if its object is
        /// already inactive.
        /// </summary>
        public bool            				Active      		{
            get{
                return this.gameObject.activeInHierarchy || Dismissing || Appearing;
            }
        }

        /// <summary>
        /// When set, the object stays active after a close finishes instead of being deactivated.
        /// </summary>
        [SerializeField]
        private bool _keepActiveOnClose;

        //Subscribe to this event in order to be notified when the Show transition is completed
        public Action< Window > EventOnOpenTransitionFinished;
        public Action< Window > EventOnCloseTransitionFinished;
        
        protected Animator 		_animator;

        private int 			_openParameterId;

        private const string 	OpenTransitionName = "Open";
        private const string 	CloseStateName = "Close";

        protected virtual void Awake()
        {
            _animator = GetComponent<Animator>();
            // The parameter id is computed once so later SetBool calls skip the string lookup.
            _openParameterId = Animator.StringToHash(OpenTransitionName);

            CheckAnimatorRequirements();
        }

        void CheckAnimatorRequirements()
        {
        }

        public void ShowAtFront()
        {
            MoveToFront();
            Show();
        }

        public virtual void Show()
        {
            // Stops a close check that is still pending, so it cannot deactivate the window after
            // it has been reopened.
            StopAllCoroutines();
            gameObject.SetActive(true);
            if(_animator != null)
            {
                Dismissing = false;
                Appearing = true;
                _animator.SetBool(_openParameterId, true);
                // Coroutines need an object that is active in the hierarchy. Under an inactive
                // parent, no check starts and the open callback does not fire from here.
                if(this.gameObject.activeInHierarchy)
                {
                    StartCoroutine(CheckOpenFinished());
                }
            }
            else
            {
                if( EventOnOpenTransitionFinished != null )
                {
                    EventOnOpenTransitionFinished(this);
                }
            }
        }

        public virtual void Dismiss()
        {                  
            // Dismissing an inactive window returns early, so no close callback fires and the
            // flags are left unchanged.
            if(!this.gameObject.activeInHierarchy )
            {
                return;
            }
            StopAllCoroutines();

            if ( _animator != null )
            {
                Dismissing = true;
                Appearing = false;
                // The Animator is turned back on here because CheckOpenFinished turns it off once
                // the window has opened.
                _animator.enabled = true;
                _animator.SetBool( _openParameterId, false );
                if(this.gameObject.activeInHierarchy)
                {
                    StartCoroutine( CheckCloseFinished() );
                }
            }
            else
            {
                gameObject.SetActive(_keepActiveOnClose);
                if( EventOnCloseTransitionFinished != null )
                {
                    EventOnCloseTransitionFinished(this);
                }            
            }
        }

        public virtual void MoveToFront()
        {
            //template method
        }
    
        private IEnumerator CheckCloseFinished()
        {
            // Yielding a nested StartCoroutine suspends this routine until the wait loop ends.
            yield return StartCoroutine( WaitTransition( CloseStateName ) );
            Dismissing = false;
            Appearing = false;
            gameObject.SetActive(_keepActiveOnClose);
            
            if( EventOnCloseTransitionFinished != null )
            {
                EventOnCloseTransitionFinished(this);
            }
        }
        
        private IEnumerator CheckOpenFinished()
        {
            yield return StartCoroutine( WaitTransition( OpenTransitionName ) );
            Appearing = false;
            // Disabling the Animator stops it evaluating each frame once the window has opened.
            _animator.enabled = false;

            if( EventOnOpenTransitionFinished != null )
            {
                EventOnOpenTransitionFinished(this);
            }
        }

        protected IEnumerator WaitTransition( string name )
        {
            bool stateReached = false;
            while ( !stateReached )
            {
                if( _animator.GetCurrentAnimatorStateInfo( 0 ).IsName( name ) )
                {
                    // A normalizedTime above 1 means at least one full play of the state. For
                    // example, a 0.5-second clip passes 1 after just over 0.5 seconds in that
                    // state.
                    stateReached = _animator.GetCurrentAnimatorStateInfo( 0 ).normalizedTime > 1.0f;
                }

                // The state is checked once per frame, at the end of the frame.
                yield return new WaitForEndOfFrame();
            }
        }
    }
}
