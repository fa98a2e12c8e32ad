/*
 * Fills one reward cell of a check-in event grid from an XmasEventReward. It sets the day label,
 * background color, the state panel shown, the check-in progress bar, and which reward thumbnails
 * and title appear. Setup is the only public method and can be called again to refresh the cell.
 * The day label, collect panel, not-collected panel and highlight image are touched only when
 * assigned.
 */
using UnityEngine;
using UnityEngine.UI;

using BRIBEVEL.Modules;

using HandlerResponses;

public class XmasEventCell : MonoBehaviour
{
    [SerializeField] private Image _bgImage;
    [SerializeField] private Image _bgHighLightImage;
    [SerializeField] private Color _activeColor;
    [SerializeField] private Color _inactiveColor;

    [SerializeField] private GameObject _collectedPanel;
    [SerializeField] private GameObject _notCollectedPanel;

    [SerializeField] private Text _dayLabel;
    [SerializeField] private Text _titleLabel;

    [SerializeField] private LocalizationKey _dayX;

    [SerializeField] private GameObject _coinsThumbnail;
    [SerializeField] private GameObject _diamondsThumbnail;
    [SerializeField] private GameObject _bronzeChestThumbnail;
    [SerializeField] private GameObject _silverChestThumbnail;
    [SerializeField] private GameObject _goldChestThumbnail;
    [SerializeField] private GameObject _platinumChestThumbnail;
    [SerializeField] private GameObject _diamondChestThumbnail;

    [SerializeField] private LocalizationKey _bronzeKey;
    [SerializeField] private LocalizationKey _silverKey;
    [SerializeField] private LocalizationKey _goldKey;
    [SerializeField] private LocalizationKey _platinumKey;
    [SerializeField] private LocalizationKey _diamondKey;

    [SerializeField] private LocalizationKey _checkinsNeededKey;
    [SerializeField] private Text _checkinsNeededLabel;
    [SerializeField] private Slider _progressBar;

    [SerializeField] private GameObject _collectPanel;
    [SerializeField] private GameObject _basePanel;

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// index is zero-based; nCheckins is the player's check-in count, compared with the reward's
    /// own nCheckins requirement.
    /// </summary>
    public void Setup(XmasEventReward reward, int index, bool active, bool collected, bool isReward, int nCheckins)
    {
        if (_dayLabel)
        {
            // The label number is one-based: index 0 is shown as day 1.
            _dayLabel.text = _dayX.GetLocalized((index + 1).ToString());
        }

        _bgImage.color = active ? _activeColor : _inactiveColor;

        // Collectable when not yet collected and the player's count reaches the requirement; for
        // example, a requirement of 5 with 5 check-ins is available. A reward without a
        // requirement is never available here.
        bool available = !collected && reward.nCheckins.HasValue && nCheckins >= reward.nCheckins.Value;
        if (available)
        {
            _basePanel.SetActive(false);
            _collectedPanel.SetActive(false);
            if (_collectPanel)
            {
                _collectPanel.SetActive(true);
            }
            if (_notCollectedPanel)
            {
                _notCollectedPanel.SetActive(false);
            }
        }
        else
        {
            // Active but not collectable: only the base panel shows.
            if( active )
            {
                _basePanel.SetActive(true);
                if(_collectPanel)
                {
                    _collectPanel.SetActive(false);
                }
                _collectedPanel.SetActive(false);
                if (_notCollectedPanel)
                {
                    _notCollectedPanel.SetActive(false);
                }
            }
            else
            {
                // Inactive: either the collected or the not-collected panel shows.
                _basePanel.SetActive(false);
                if (_collectPanel)
                {
                    _collectPanel.SetActive(false);
                }
                _collectedPanel.SetActive(collected);
                if (_notCollectedPanel)
                {
                    _notCollectedPanel.SetActive(!collected);
                }
            }
        }
        
        // isReward swaps the plain background for the highlight image.
        _bgImage.gameObject.SetActive(!isReward);
        if (_bgHighLightImage)
        {
            _bgHighLightImage.gameObject.SetActive(isReward);
        }

        // Label and bar are updated only for a positive requirement; otherwise they keep earlier
        // values. The ratio is clamped, so 7 of 5 fills the bar.
        if (reward.nCheckins.HasValue && reward.nCheckins.Value > 0)
        {
            _checkinsNeededLabel.text = string.Format(_checkinsNeededKey.GetLocalized(), reward.nCheckins.Value);
            _progressBar.value = Mathf.Clamp01((float)nCheckins / (float)reward.nCheckins.Value);
        }

        bool hasSoft = reward.softCurrency.HasValue && reward.softCurrency.Value > 0;
        bool hasHard = reward.hardCurrency.HasValue && reward.hardCurrency.Value > 0;
        bool hasGoldCrate = reward.goldCrate.HasValue && reward.goldCrate.Value > 0;
        bool hasPlatinumCrate = reward.platinumCrate.HasValue && reward.platinumCrate.Value > 0;
        bool hasDiamondCrate = reward.diamondCrate.HasValue && reward.diamondCrate.Value > 0;
        bool hasSilverCrate = reward.silverCrate.HasValue && reward.silverCrate.Value > 0;
        bool hasBronzeCrate = reward.bronzeCrate.HasValue && reward.bronzeCrate.Value > 0;

        _coinsThumbnail.SetActive(hasSoft);
        _diamondsThumbnail.SetActive(hasHard);
        _goldChestThumbnail.SetActive(hasGoldCrate);
        _platinumChestThumbnail.SetActive(hasPlatinumCrate);
        _diamondChestThumbnail.SetActive(hasDiamondCrate);
        _silverChestThumbnail.SetActive(hasSilverCrate);
        _bronzeChestThumbnail.SetActive(hasBronzeCrate);

        // Several thumbnails can show at once. The title names the best crate in the order
        // diamond, platinum, gold, silver, bronze, and falls back to the hard, then the soft,
        // currency amount.
        if (hasDiamondCrate)
        {
            _titleLabel.text = _diamondKey.GetLocalized();
        }
        else if (hasPlatinumCrate)
        {
            _titleLabel.text = _platinumKey.GetLocalized();
        }
        else if (hasGoldCrate)
        {
            _titleLabel.text = _goldKey.GetLocalized();
        }
        else if (hasSilverCrate)
        {
            _titleLabel.text = _silverKey.GetLocalized();
        }
        else if (hasBronzeCrate)
        {
            _titleLabel.text = _bronzeKey.GetLocalized();
        }
        else if (hasHard)
        {
            _titleLabel.text = string.Format("x{0}", reward.hardCurrency.Value);
        }
        else
        {
            // A soft currency only reward is titled with its amount; for example, 500 gives
            // "x500".
            _titleLabel.text = string.Format("x{0}", reward.softCurrency.Value);
        }
    }
}
