using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using UnityEngine.Events;

namespace GameScreen
{
    /// <summary>
    /// Events triggered on ScreenManager-related actions.
    /// </summary>
    [System.Serializable]
    public class ShowScreenEvent : UnityEvent< UIScreen >{}

    [System.Serializable]
    public class HideScreenEvent : UnityEvent< UIScreen >{}
    
    /// <summary>
    /// Class which manages the different active screens (and all their associated windows), displaying and hiding each one by request.
    /// The implicit stack approach for screen navigation is the simplest way to guarantee an easy navigation along the whole set of UI windows.
    /// </summary>
    public class ScreenManager : Framework.Singleton<ScreenManager>
    {
        [SerializeField]
        private UIScreen    _garageScreen;
        [SerializeField]
        private UIScreen    _storeScreen;
        [SerializeField]
        private UIScreen    _levelScreen;
        [SerializeField]
        private RatingPopUpScreen _ratingPopup;
        [SerializeField]
        private ClanWarPopUpScreen _clanWarPopUp;
        [SerializeField]
        private ClanWarRewardsPopUp _clanWarRewardsPopUp;
        [SerializeField]
        private ClanWarClaimRewardPopUp _clanWarClaimRewardsPopUp;
        [SerializeField]
        private Window _wantToLeaveGameWindow;
        [SerializeField]
        private Window _piggyPopUpWindow;
        [SerializeField]
        private ClanWarClaimRewardPopUp _clanWarXmasRewardsPopUp;
        [SerializeField]
        private ClanWarClaimRewardPopUp _clanWarCheckInRewardsPopUp;
        [SerializeField]
        private UIScreen _syncBattleLobby;

        [SerializeField]
        private ShowScreenEvent _showScreenEvent;
        [SerializeField]
        private HideScreenEvent _hideScreenEvent;

        /// <summary>
        /// Navigation stack; the bottom entry is the root screen and Back never pops it.
        /// </summary>
        private Stack< UIScreen >   _windowstack;

        private UIScreen            _dismissingScreen;
        /// <summary>
        /// Set from outside to block Back while some other flow is running; combined with
        /// CanDismissInternal.
        /// </summary>
        private bool                _canDismissExternal = true;

        public ShowScreenEvent      ShowScreenEvent     { get { return _showScreenEvent; } }
        public HideScreenEvent      HideScreenEvent     { get { return _hideScreenEvent; } }

        public UIScreen             BootScreen          { get { return _garageScreen; } }
        public App.MenusScreen      AwakeScreen         { get; set; }
        public UIScreen             SyncBattleLobbyScreen { get { return _syncBattleLobby; } }
        public RatingPopUpScreen    RatingPopup         { get { return _ratingPopup; } }
        public ClanWarClaimRewardPopUp ClanWarClaimRewardPopUp { get { return _clanWarClaimRewardsPopUp; } }
        public ClanWarClaimRewardPopUp XmasClaimRewardPopUp { get { return _clanWarXmasRewardsPopUp; } }
        public ClanWarClaimRewardPopUp CheckInClaimRewardPopUp { get { return _clanWarCheckInRewardsPopUp; } }
        public ClanWarPopUpScreen   ClanWarPopUp   { get { return _clanWarPopUp; } }
        public ClanWarRewardsPopUp  ClanWarRewardsPopUp  { get { return _clanWarRewardsPopUp; } }
        /// <summary>
        /// Returns the screen on top of the stack.
        /// </summary>
        /// <value>The top screen.</value>
        public UIScreen             Top                 { get{ return _windowstack.Count > 0 ? _windowstack.Peek() : null; } }

        /// <summary>
        /// Helper property which exposes a getter for accessing the stack as an IEnumerable.
        /// </summary>
        /// <value>The screens.</value>
        public IEnumerable< UIScreen > Screens         { get{ return _windowstack; } }

        public bool                 CanDismissExternal { get{ return _canDismissExternal; } set{ _canDismissExternal = value; } }

        void Awake()
        {
            _windowstack = new Stack< UIScreen >();
        }

        /// <summary>
        /// For deep-link starts the garage is pushed silently underneath, so Back from the store,
        /// level screen or piggy popup lands on the garage without animating it first.
        /// </summary>
        void Start()
        {
            switch (AwakeScreen)
            {
                case App.MenusScreen.PremiumStore:
                case App.MenusScreen.SubscriptionStore:
                    _windowstack.Push(_garageScreen);
                    StartCoroutine(ShowScreenCoroutine(_storeScreen, 0.0f));
                    break;
                case App.MenusScreen.TournamentScreen:
                    _windowstack.Push(_garageScreen);
                    StartCoroutine( ShowScreenCoroutine( _levelScreen, 0.0f ) );
                    break;
                case App.MenusScreen.PiggyBank:
                    _windowstack.Push(_garageScreen);
                    StartCoroutine(ShowWindowCoroutine(_piggyPopUpWindow, 0.0f));
                    break;     
                case App.MenusScreen.Garage:
                default:
                    StartCoroutine( ShowScreenCoroutine( _garageScreen, 0.0f ) );
                    break;
            }
        }

        IEnumerator ShowScreenCoroutine( UIScreen screen, float delay )
        {
            yield return new WaitForSeconds( delay );

            ShowScreen( screen );
        }

        IEnumerator ShowWindowCoroutine(Window window, float delay)
        {
            yield return new WaitForSeconds(delay);

            AppendWindow(window);
        }


        /// <summary>
        /// Back is refused while the last screen popped by Back still has a window in its closing
        /// animation, which prevents double pops from rapid presses.
        /// </summary>
        private bool CanDismissInternal
        {
            get
            {
                if( _dismissingScreen == null )
                {
                    return true;
                }
                return !_dismissingScreen.IsDimissing();
            }
        } 

        /// <summary>
        /// Does nothing on an empty stack or while either dismiss guard is false.
        /// </summary>
        public void Back()
        {
            //We always have a "root" screen.
            //First, if the stack has just one screen, the back button asks whether to leave the game.
            if ( _windowstack.Count == 1 && CanDismissInternal && CanDismissExternal )
            {
                // With only the root left, the leave-game prompt is pushed as an appended screen,
                // so a second Back removes the prompt instead of quitting.
                AppendWindow(_wantToLeaveGameWindow);
            }
            //Standard behaviour. When more than one screen is active, the topmost one is deactivated/popped and the previous one is shown back
            else if ( _windowstack.Count > 1 && CanDismissInternal && CanDismissExternal)
            {
                _dismissingScreen = _windowstack.Pop();

                // Read before dismissing because an appended popup never hid the screen below it,
                // so that screen must not be shown again.
                bool wasAppended = _dismissingScreen.IsAppended;

                _hideScreenEvent.Invoke(_dismissingScreen);
                _dismissingScreen.Dismiss();   

                // Removes entries whose objects were destroyed (for example by a scene change);
                // Unity's == null is true for destroyed objects.
                while( _windowstack.Count > 0 && _windowstack.Peek() == null )
                {
                    _windowstack.Pop();
                }

                if ( _windowstack.Count > 0 )
                {
                    UIScreen previousScreen = _windowstack.Peek();
                    if(previousScreen != null && !wasAppended) 
                    { 
                        previousScreen.Show();
                        _showScreenEvent.Invoke(previousScreen);
                    }
                }
            }
        }

        /// <summary>
        /// Appends special windows (confirmations and popups). Said windows are not inserted into the windows stack, but they are effectively designed
        /// to show up on top of the other windows, with no further consequences.
        /// </summary>
        /// <param name="window">Window.</param>
        public void AppendWindow( Window window, out UIScreen appended )
        {
            if ( _windowstack.Count > 0 )
            {
                // Wraps the window in a throwaway UIScreen under this object. Append marks it to
                // destroy itself on dismiss, so each call makes a new wrapper.
                GameObject auxGo = new GameObject("AppendedScreen"+window.name);
                auxGo.transform.parent = this.gameObject.transform;

                UIScreen newScreen = auxGo.AddComponent<UIScreen>();
                newScreen.Append(window);
                ShowScreen(newScreen);
                appended = newScreen;
            }  
            else
            {
                // Without a root screen nothing is shown and the caller gets null.
                appended = null;        
            }
        }

        public void AppendWindow(Window window)
        {
            UIScreen aux = null;
            AppendWindow(window,out aux);
        }

        public void AppendScreen(UIScreen screen)
        {
            // Ignored on an empty stack; the flag set here keeps the screen below visible.
            if( _windowstack.Count > 0 )
            {
                screen.IsAppended = true;  
                ShowScreen(screen);
            }
        }
        
        /// <summary>
        /// Pushes a screen. Any appended popups on top are closed first, and a screen already in
        /// the stack is popped back to, so the stack never holds it twice.
        /// </summary>
        public void ShowScreen( UIScreen screen )
        {
            UIScreen hidingScreen = null;

            if( _windowstack.Count > 0 )
            {
                hidingScreen =  _windowstack.Peek();
            }

            //If theres is top screen and the new one is not an Appended popup then we should pop all previous appended popups.
            if(hidingScreen != null && !screen.IsAppended)
            {
                // Continues with the first non-appended screen so that screen, not a popup, gets
                // hidden.
                hidingScreen = PopAllAppended();
            }
            
            //If top screen is null then could exists any screen removed from previous navigation 
            //(either manually or from a scene change), so we clean the stack up to the screen passed as param
            PopScreenInStack(screen);

            //Normal stack push
            _windowstack.Push(screen);

            // Appended screens overlay the current one, so it stays shown and no hide event fires.
            if(hidingScreen != null && !screen.IsAppended) 
            { 
                _hideScreenEvent.Invoke(hidingScreen);
                hidingScreen.Dismiss( );
            }
            _showScreenEvent.Invoke(screen);
            screen.Show();
        }

        /// <summary>
        /// Peek throws on an empty stack; this relies on the caller having checked Count &gt; 0 and
        /// on a non-appended screen being below the popups.
        /// </summary>
        private UIScreen PopAllAppended()
        {
            UIScreen hidingScreen = _windowstack.Peek();
            while(hidingScreen != null && hidingScreen.IsAppended)
            {
                _windowstack.Pop();
                hidingScreen.Dismiss();
                hidingScreen = _windowstack.Peek();
            }

            return hidingScreen;
        }

        /// <summary>
        /// Pops and dismisses every screen above the matching one, including the match, and stops
        /// early at a destroyed entry. Contains uses UIScreen.Equals.
        /// </summary>
        private bool PopScreenInStack(UIScreen screen)
        {
            if(_windowstack.Contains(screen))
            {
                while(true)
                {
                    UIScreen aux = _windowstack.Pop();
                    if(!aux)
                    {
                        break;
                    }
                    aux.Dismiss();
                    if(aux.Equals(screen))
                    {
                        break;
                    }
                }
                return true;
            }

            return false;
        }       
    }
}
