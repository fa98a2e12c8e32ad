/*
 * Draws one day's cell in the check-in rewards list. Setup picks the background and overlay panels
 * from the collected and highlighted flags, and shows a thumbnail for every reward field with a
 * positive value. It also numbers the cell from 1 and titles it with the highest-ranked crate's
 * localized name, or else the currency amount.
 */
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class CheckInRewardCell : MonoBehaviour
{
    [SerializeField]
    private Image _bgDefault, _bgCollected, _bgHighlighted;
    [SerializeField]
    private GameObject _collectedPanel, _darkPanel;
    [SerializeField]
    private Text _titleLabel;
    [SerializeField]
    private Text _indexLabel;
    [SerializeField]
    private GameObject _coinsThumbnail;
    [SerializeField]
    private GameObject _diamondsThumbnail;
    [SerializeField]
    private GameObject _bronzeChestThumbnail;
    [SerializeField]
    private GameObject _silverChestThumbnail;
    [SerializeField]
    private GameObject _goldChestThumbnail;
    [SerializeField]
    private GameObject _platinumChestThumbnail;
    [SerializeField]
    private GameObject _diamondChestThumbnail;
    [SerializeField]
    private LocalizationKey _bronzeKey;
    [SerializeField]
    private LocalizationKey _silverKey;
    [SerializeField]
    private LocalizationKey _goldKey;
    [SerializeField]
    private LocalizationKey _platinumKey;
    [SerializeField]
    private LocalizationKey _diamondKey;
    [SerializeField]
    private GameObject _basePanel;


    void Start()
    {
    }

    void Update()
    {

    }

    public void Setup(HandlerResponses.CheckInReward reward, int index, bool collected, bool highlighted, bool hasNewReward)
    {
        // Today's cell, while its reward is still pending, looks like an ordinary uncollected day;
        // the collected and highlighted styling stays hidden until the reward is applied.
        if (hasNewReward && highlighted)
        {
            // hide bgs and fill panels til the chec kin reward is collected
            _bgDefault.gameObject.SetActive(true);
            _bgCollected.gameObject.SetActive(false);
            _bgHighlighted.gameObject.SetActive(false);
            _darkPanel.SetActive(false);
            _collectedPanel.SetActive(false);
        }
        else
        {
            // Otherwise, today's cell uses the highlight background. Past collected days show the
            // collected background and the dark overlay over the default one, and future days show
            // only the default background.
            _bgDefault.gameObject.SetActive(!highlighted);
            _bgCollected.gameObject.SetActive(collected);
            _bgHighlighted.gameObject.SetActive(highlighted);
            _darkPanel.SetActive(collected && !highlighted);
            _collectedPanel.SetActive(collected);
        }


        // Each field is nullable, and a thumbnail shows only for a positive value, so a reward
        // with several positive fields shows several thumbnails.
        bool coins = reward.softCurrency != null && reward.softCurrency.Value > 0;

        bool diamonds = reward.hardCurrency != null && reward.hardCurrency.Value > 0;

        bool goldBox = reward.goldCrate != null && reward.goldCrate.Value > 0;

        bool platinumBox = reward.platinumCrate != null && reward.platinumCrate.Value > 0;

        bool diamodBox = reward.diamondCrate != null && reward.diamondCrate.Value > 0;

        bool silverbox = reward.silverCrate != null && reward.silverCrate.Value > 0;

        bool bronzebox = reward.bronzeCrate != null && reward.bronzeCrate.Value > 0;

        _coinsThumbnail.SetActive(coins);
        _diamondsThumbnail.SetActive(diamonds);
        _goldChestThumbnail.SetActive(goldBox);
        _platinumChestThumbnail.SetActive(platinumBox);
        _diamondChestThumbnail.SetActive(diamodBox);
        _silverChestThumbnail.SetActive(silverbox);
        _bronzeChestThumbnail.SetActive(bronzebox);

        // Displayed day numbers start at 1: index 0 shows "1".
        _indexLabel.text = (index + 1).ToString();

        // Title priority runs diamond, platinum, gold, silver, then bronze crate, then hard
        // currency, then soft currency. For example, a reward with hard currency 50 and no crates
        // reads "x50".
        if (diamodBox)
        {
            _titleLabel.text = _diamondKey.GetLocalized();
        }
        else if (platinumBox)
        {
            _titleLabel.text = _platinumKey.GetLocalized();
        }
        else if (goldBox)
        {
            _titleLabel.text = _goldKey.GetLocalized();
        }
        else if (silverbox)
        {
            _titleLabel.text = _silverKey.GetLocalized();
        }
        else if (bronzebox)
        {
            _titleLabel.text = _bronzeKey.GetLocalized();
        }
        else if (diamonds)
        {
            _titleLabel.text = string.Format("x{0}", reward.hardCurrency.Value);
        }
        else
        {
            _titleLabel.text = string.Format("x{0}", reward.softCurrency.Value);
        }
    }
}
