/*
 * Shows a sequence of clan-war chest rewards, one chest at a time. Setup must run before the
 * pop-up is enabled, since OnEnable reads _chestRewards at _rewardIndex and PrepareReward spawns
 * that chest's 3D model and reward cards while showing the opening view. OpenChest waits for the
 * opener's animation, switches to the rewards view, credits currencies and cards to the local
 * profile, and shows Next while more rewards remain. PressedNext advances the index and prepares
 * the next chest. Back controls stay disabled until the last reward opens, and OnDisable destroys
 * what was spawned.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using GameScreen;

public class ClanWarClaimRewardPopUp : Window
{
    #region Inspector members
    [SerializeField]
    private Text _chestTitle;
    [SerializeField]
    private Transform _spawnBoxPosition;
    [SerializeField]
    private Camera _chestOpeningCamera;
    [SerializeField]
    private GameObject _closeButton;
    [SerializeField]
    private GameObject _openingContainer;
    [SerializeField]
    private GameObject _rewardsContainer;
    [SerializeField]
    private Button _backgroungBackButton;
    [SerializeField]
    private Text _softCurrencyLabel;
    [SerializeField]
    private Text _hardCurrencyLabel;
    [SerializeField]
    private Button _nextButton;
    [SerializeField]
    private RectTransform _rewardCardsContainer;
    [SerializeField]
    private GameObject _cardItem;
    #endregion

    #region Private members
    /// <summary>
    /// Card items spawned for the current reward; destroyed when the next reward is prepared or the
    /// pop-up is disabled.
    /// </summary>
    private List<GameObject> _rewards;
    private List<HandlerResponses.ChestRewards> _chestRewards;
    private ChestOpener _chestOpener;
    /// <summary>
    /// Index into _chestRewards of the chest being shown; Setup resets it to 0.
    /// </summary>
    private int _rewardIndex;
    /// <summary>
    /// A negative value leaves the level out of the chest title.
    /// </summary>
    private long _warLevel;
    #endregion

    public void Setup(HandlerResponses.ClanWrapper.ClanWarRewards rewards, long warLevel)
    {
        _chestRewards = rewards.rewards;
        _rewardIndex = 0;
        _warLevel = warLevel ;
    }

    public void EnableBacks(bool enable)
    {
        _closeButton.SetActive(enable);
        _backgroungBackButton.interactable = enable;
    }

    public void OpenChest()
    {
        StartCoroutine(WaitChestOpener());
    }

    public void PressedNext()
    {
        _rewardIndex++;
        // The index is not bounds-checked here; this relies on the Next button being shown only
        // while hasNext held.
        PrepareReward(_chestRewards[_rewardIndex]);
    }

    private IEnumerator WaitChestOpener()
    {
        yield return _chestOpener.StartOpening();

        _openingContainer.SetActive(false);
        _rewardsContainer.SetActive(true);
        // Rewards are added to the local profile only after the opening animation finishes.
        App.UserProfile.SoftCurrency += _chestRewards[_rewardIndex].softCurrency;
        App.UserProfile.HardCurrency += _chestRewards[_rewardIndex].hardCurrency;

        foreach (KeyValuePair<UniqueId, HandlerResponses.Amount> item in _chestRewards[_rewardIndex].cards)
        {       
            App.UserProfile.Inventory.Add(App.NetworkManager.GetPowerUpCardData(item.Key).CreateItem(), item.Value.amount);
        }

        // For example, with three rewards, index 1 gives 1 < 2 so Next shows, while index 2 gives
        // false.
        bool hasNext = _rewardIndex < _chestRewards.Count - 1;

        _nextButton.gameObject.SetActive(hasNext);

        // Back controls return one second after the last reward is shown.
        yield return new WaitForSeconds(1.0f);
        if (!hasNext)
        {
            EnableBacks(true);
        }
    }

    private void OnDisable()
    {
        if (_chestOpeningCamera != null)
        {
            _chestOpeningCamera.enabled = false;
        }

        if (_chestOpener != null)
        {
            DestroyImmediate(_chestOpener.gameObject);
        }

        if (_rewards != null)
        {
            foreach (var reward in _rewards)
            {
                Destroy(reward);
            }
        }
    }

    private void OnEnable()
    {
        // Requires Setup first; back controls start disabled until the last chest is opened.
        _chestOpeningCamera.enabled = true;
        EnableBacks(false);
        PrepareReward(_chestRewards[_rewardIndex]);
    }

    private void PrepareReward(HandlerResponses.ChestRewards reward)
    {
        // The previous chest model is removed at once, before the next one is spawned.
        if (_chestOpener != null)
        {
            DestroyImmediate(_chestOpener.gameObject);
        }

        if (_rewards != null)
        {
            foreach (var reward_ in _rewards)
            {
                Destroy(reward_);
            }
        }

        var data = App.Chests.Get(reward.chestId);
        GameObject chestModel = Instantiate(data.Thumbnail3D, _spawnBoxPosition.position, _spawnBoxPosition.rotation);
        chestModel.transform.SetParent(_spawnBoxPosition);
        _chestOpener = chestModel.GetComponent<ChestOpener>();

        _softCurrencyLabel.text = reward.softCurrency.ToString();
        _hardCurrencyLabel.text = reward.hardCurrency.ToString();

        _rewards = new List<GameObject>();

        // Cards are shown highest rarity first.
        var orderList = reward.cards.OrderByDescending(x => App.NetworkManager.GetPowerUpCardData(x.Key).CardRarity);

        foreach (KeyValuePair<UniqueId, HandlerResponses.Amount> item in orderList)
        {
            PowerUpCardRewardItem card = Instantiate(_cardItem).GetComponent<PowerUpCardRewardItem>();
            card.SetUp(App.NetworkManager.GetPowerUpCardData(item.Key), item.Value.amount);
            card.transform.SetParent(_rewardCardsContainer);
            card.transform.position = Vector3.zero;
            card.transform.localScale = Vector3.one;
            card.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 0.5f);
            card.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0.5f);
            card.gameObject.SetActive(true);
            _rewards.Add(card.gameObject);
        }

        // The level is formatted with two digits, so 7 becomes 07; a negative level gives an empty
        // string.
        _chestTitle.text = string.Format(data.Title, _warLevel >= 0 ? _warLevel.ToString("00") : string.Empty);
        _openingContainer.SetActive(true);
        _rewardsContainer.SetActive(false);
    }

    private void Update()
    {

    }
}
