/*
 * Sends a loaded profile to the garage screen once the tutorial is done, and otherwise starts the
 * tutorial battle. Nothing happens while no profile is loaded.
 */
using Framework;
using GameScreen;
using UnityEngine;

public class HomeBottonBarWindow : Window
{
    [SerializeField]
    private StartBattleController _startBattleController;
    [SerializeField]
    private ScreenManager _screenManager;
    [SerializeField]
    private UIScreen _garageScreen;
	
	public void Next()
    {
       if(App.UserProfile != null)
        {
            if(App.UserProfile.TutorialDone)
            {
                _screenManager.ShowScreen(_garageScreen);
            }
            else
            {
                _startBattleController.StartTutorial();
            }
        }
    }
}
