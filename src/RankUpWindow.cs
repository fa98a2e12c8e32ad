/*
 * Shows the rank-up popup: Init fills the old and new rank names and sprites, the hard-currency
 * reward and thumbnails of everything unlocked at the new rank, then activates _content;
 * CloseWindow hides it again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class RankUpWindow : MonoBehaviour
{
    // UI
    [SerializeField]
    private Text _hardCurrencyReward;
    [SerializeField]
    private List<Image> _unlockThumbs;
    [SerializeField]
    private RectTransform _unlockPanel;
    [SerializeField]
    private GameObject _content;
    [SerializeField]
    private Text _oldRankName;
    [SerializeField]
    private Text _newRankName;
    [SerializeField]
    private Image _oldRankImage;
    [SerializeField]
    private Image _newRankImage;

    // REWARDS AND LOGIC
    private RankData _rank;
    /// <summary>
    /// Used only to build the reward label.
    /// </summary>
    private int _hardReward;


    public void Init(RankData rank)
    {
        this._rank = rank;
        var prev = App.UserProfileData.Ranks.GetPrev(rank);
        // When no previous rank is found, the first entry of Ranks is shown as the old rank.
        if (prev == null)
        {
            prev = App.UserProfileData.Ranks[0];
        }
        this._hardReward = rank.HardCurrencyReward;
        this._oldRankName.text = prev.Title;
        this._newRankName.text = rank.Title;
        this._oldRankImage.sprite = prev.Sprite;
        this._newRankImage.sprite = rank.Sprite;
        // Keeps unlockables whose UnlockedRank equals this rank, drops any that do not implement
        // IThumbnail, and collects their thumbnail sprites.
        var unlocks = App.AllRankUnlockablesDatas.Where(l => l.UnlockedRank == this._rank).OfType<IThumbnail>().Select(t => t.Thumbnail).ToList(); 
        for(int i = 0; i < _unlockThumbs.Count; i++)
        {
            // Slot i gets a sprite only while i is below unlocks.Count; with 2 unlocks and 4
            // slots, slots 0 and 1 are filled and 2 and 3 are hidden, and unlocks beyond the slot
            // count are not shown.
            if (unlocks.Count - 1 >= i)
            {
                this._unlockThumbs[i].sprite = unlocks[i];
            }
            else
            {
                this._unlockThumbs[i].gameObject.SetActive(false);
            }
        }
        // With nothing unlocked, the whole unlock panel is hidden rather than showing empty slots.
        if (unlocks.Count == 0)
        {
            this._unlockPanel.gameObject.SetActive(false);
        }
        // A reward of 50 reads "+ 50".
        this._hardCurrencyReward.text = "+ " + this._hardReward.ToString();
        _content.SetActive(true);
    }

    public void CloseWindow()
    {
        _content.SetActive(false);
    }
}
