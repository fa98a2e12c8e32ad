/*
 * Shows clan war progress for a kill count: the highest reward tier reached, the next tier's
 * threshold, a progress bar between the two and both chests of the reached tier.
 * App.ClanWarChestRewards must be sorted by ascending minScore, because the scan stops at the
 * first tier the kills do not reach.
 */
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class ClanWarRewardsPopUp : GameScreen.Window
{
    [SerializeField]
    private Text _currentWarTitle;

    [SerializeField]
    private Text _nextWarTitle;

    [SerializeField]
    private Text _nextWarKills;

    [SerializeField]
    private Text _currentWarKills;

    [SerializeField]
    private Slider _progressBar;

    [SerializeField]
    private LocalizationKey _warLevel;

    [SerializeField]
    private LocalizationKey _killAmount;

    [SerializeField]
    private ClanWarChestDetails _bigChest;

    [SerializeField]
    private ClanWarChestDetails _smallChest;

    public void Init(long nKills)
    {
        HandlerResponses.Metagame.ClanWarChestReward currentChestReward = null;
        HandlerResponses.Metagame.ClanWarChestReward nextChestReward = null;

        // Example: with thresholds of 0, 100 and 300, 150 kills select the 100 tier as current and
        // the 300 tier as next.
        for (int i = 0; i < App.ClanWarChestRewards.Length; i++)
        {
            var chestReward = App.ClanWarChestRewards[i];

            if (nKills < chestReward.minScore)
            {
                break;
            }

            currentChestReward = App.ClanWarChestRewards[i];

            if ((i + 1) < App.ClanWarChestRewards.Length)
            {
                nextChestReward = App.ClanWarChestRewards[i + 1];
            }
        }

        _currentWarKills.text = _killAmount.GetLocalized(nKills.ToString());
        // The kill count must reach the first tier's minScore, because currentChestReward is read
        // here.
        _currentWarTitle.text = _warLevel.GetLocalized(currentChestReward.level.ToString());

        if (nextChestReward != null)
        {
            _nextWarKills.text = _killAmount.GetLocalized(nextChestReward.minScore.ToString());
            _nextWarTitle.text = _warLevel.GetLocalized(nextChestReward.level.ToString());

            // With the example above, (150 - 100) / (300 - 100) gives 0.5. The cast keeps the
            // division in floating point.
            _progressBar.value = (float)(nKills - currentChestReward.minScore) / (nextChestReward.minScore - currentChestReward.minScore);
        }
        else
        {
            // At the last tier the next-tier texts are blank and the bar is full.
            _nextWarKills.text = string.Empty;
            _nextWarTitle.text = string.Empty;
            _progressBar.value = 1.0f;
        }

        _bigChest.Setup(App.Chests.Get(currentChestReward.bigChestId), currentChestReward.level);
		_smallChest.Setup(App.Chests.Get(currentChestReward.smallChestId), currentChestReward.level);
		
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
