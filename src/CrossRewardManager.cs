/*
 * Waits for a cross-promotion reward to become available, then holds it back until the player
 * finishes more battles. The check runs each time the menus finish loading. A battle-count target
 * stored in PlayerPrefs carries the wait across sessions and is deleted once the reward is given.
 */
using ModulesSniper.CrossRewards;
using UnityEngine;

public class CrossRewardManager : MonoBehaviour
{
	private const string kCrossRewardBattleTarget = "kCrossRewardBattleTarget";

    private void Start()
    {
        // Subscribing here and unsubscribing in OnDestroy stops the static event from calling into
        // a destroyed component.
        App.MenusLoaded += App_MenusLoaded;
    }

    private void OnDestroy()
    {
        App.MenusLoaded -= App_MenusLoaded;
    }

    private void App_MenusLoaded(App.MenusScreen screen)
    {
        DoCrossRewardCheck();
    }

	private void DoCrossRewardCheck()
    {
	    var rewardFactory = new CrossRewardAdvertisedFactory();
	    var crossReward = rewardFactory.Create();
        
	    if (!crossReward.CheckHasReward())
        {
            Debug.Log("[Cross Reward] CheckHasReward is false");
            return; // no rewards to give
	    }

        Debug.Log("[Cross Reward] CheckHasReward is true");

        Analytics.CrossRewardHasReward();

	    // On the first check with a reward, the target becomes current battles plus this; e.g. 10
	    // battles stores 12, and the reward is given once Battles reaches 12.
	    int requiredBattles = 2;
	    int battlesCount = App.UserProfile.Stats.Battles;
	    if (!PlayerPrefs.HasKey(kCrossRewardBattleTarget))
	    {
	        Debug.LogError("[CrossReward] missing battles: " + requiredBattles);
	        PlayerPrefs.SetInt(kCrossRewardBattleTarget, battlesCount + requiredBattles);
            PlayerPrefs.Save();
            return; // we have to wait
	    }

	    int battleTarget = PlayerPrefs.GetInt(kCrossRewardBattleTarget);
	    if (battlesCount < battleTarget)
	    {
	        Debug.LogError("[CrossReward] missing battles: " + (battleTarget - battlesCount));
	        return; // we have to wait
	    }

	    // continue to give the reward
	    crossReward.GiveReward();
	    var gameEventsController = FindObjectOfType<GameEventsController>();
	    gameEventsController.Sniper3dCrossReward();
	    // Deleting the target makes a later reward start a fresh wait.
	    PlayerPrefs.DeleteKey(kCrossRewardBattleTarget);
        PlayerPrefs.Save();

        Analytics.CrossRewardCollectReward();
	}
}
