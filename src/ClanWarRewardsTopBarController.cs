/*
 * Shows the victory or defeat label, with a tie counting as victory, only while a war and
 * claimable chest rewards exist; otherwise it hides the whole object.
 */
using UnityEngine;

public class ClanWarRewardsTopBarController : MonoBehaviour
{
  [SerializeField]
  private GameObject _victoryLabel = null;

  [SerializeField]
  private GameObject _defeatLabel = null;

  private void Setup()
  {
    if ((App.ClanWar == null) || (App.ClanWarRewards == null) || !App.ClanWarRewards.enoughContribution || (App.ClanWarRewards.chests.Count == 0))
    {
      gameObject.SetActive(false);
      return;
    }
    gameObject.SetActive(true);

    bool isVictory = (App.ClanWar.ClanModifiedScore >= App.ClanWar.OpponentModifiedScore);
    _victoryLabel.SetActive(isVictory);
    _defeatLabel.SetActive(!isVictory);
  }

  private void Start()
  {
    Setup();

    // Setup re-runs on each ClanWarRewardsUpdated; OnDestroy unsubscribes unless the App singleton
    // is no longer valid.
    App.ClanWarRewardsUpdated += Setup;
  }

  private void OnDestroy()
  {
    if (!Framework.Singleton<App>.IsValid)
    {
      return;
    }

    App.ClanWarRewardsUpdated -= Setup;
  }

  private void Update()
  {
  }
}
