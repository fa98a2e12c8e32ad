/*
 * Shows a chest being bought from the store. Init spawns its 3D model under a spawn point on the
 * "BoxLight" layer, turns on the dedicated camera, and fills in contents and the hard currency
 * price. BuyItem hides the details and back controls while _item.Buy runs. ItemBought plays the
 * model's opening coroutine before revealing the rewards container, and Failed restores the
 * details. ShowRewards fills prizes and cards and re-enables closing, and OnDisable removes the
 * model and turns the camera off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ChestRewardsPopUp : GameScreen.Window
{
	[SerializeField] private Text _title;
	[SerializeField] private GameObject _rewardsContainer;
	[SerializeField] private RectTransform _rewardCardsContainer;
	[SerializeField] private GameObject _cardItem;
	[SerializeField] private Text _softPrize;
	[SerializeField] private GameObject _softPanel;
	[SerializeField] private GameObject _hardPanel;
	[SerializeField] private Text _hardPrize;

	[SerializeField] private GameObject _loadingRewards;

	[SerializeField] private Transform _spawnBoxPosition;
	[SerializeField] private Camera _chestOpeningCamera;

	[SerializeField] private GameObject _closeButton;
	[SerializeField] private Button _backgroungBackButton;

	[SerializeField] private GameObject _openingContainer;
	[SerializeField] private Text _cards;
	[SerializeField] private Text _minRareCards;
	[SerializeField] private Text _minLegendaryCards;
	[SerializeField] private Text _soft;
	[SerializeField] private Text _hard;
	[SerializeField] private Text _price;

	private ChestData _slotData;
	private int _priceValue;
	private List<GameObject> _rewards;
	private TimeSpan _timeSpan;
	private StoreListItem _item;
	private ChestOpener _chestOpener;

	private void Start()
	{
		// Back controls are re-enabled on every server sync; OnDestroy unsubscribes so a destroyed
		// popup is not called.
		App.ServerSyncDone += EnableBacks;
	}

	private void OnDestroy()
	{
		App.ServerSyncDone -= EnableBacks;
	}

	public void EnableBacks()
	{
		_closeButton.SetActive(true);
		_backgroungBackButton.interactable = true;
	}

	/// <summary>
	/// Closing is blocked and a loading indicator shown until rewards, failure or a server sync
	/// arrive.
	/// </summary>
	public void BuyItem()
	{
		_openingContainer.SetActive(false);
		_closeButton.SetActive(false);
		_backgroungBackButton.interactable = false;
		_loadingRewards.SetActive(true);
		_softPrize.text = String.Empty;
		_hardPrize.text = String.Empty;
		_item.Buy();
	}

	public void ItemBought()
	{
		StartCoroutine(WaitChestOpener());
	}

	public void Failed()
	{
		EnableBacks();
		_loadingRewards.SetActive(false);
		_openingContainer.SetActive(true);
	}

	/// <summary>
	/// Sets the layer on the object and every descendant, since Unity layers are not inherited.
	/// </summary>
	void SetLayerRecursively(GameObject obj, int newLayer)
	{
		obj.layer = newLayer;
		foreach (Transform child in obj.transform)
		{
			SetLayerRecursively(child.gameObject, newLayer);
		}
	}

	/// <summary>
	/// Description of how to open the current kind of chest
	/// </summary>
	public void Init(ChestStoreListItem listItem)
	{
		_item = listItem;

		_rewardsContainer.SetActive(false);
		this._openingContainer.SetActive(true);

		// Takes the first ChestFactoryData among the item's claimables factories as the source of
		// chest data.
		var itemConfigId = listItem.Item.Data.ClaimablesFactories.OfType<ChestFactoryData>().FirstOrDefault();
		_slotData = itemConfigId.ChestData;

		var newThumbnail = Instantiate(_slotData.Thumbnail3D, _spawnBoxPosition.position, _spawnBoxPosition.rotation);
		SetLayerRecursively(newThumbnail, LayerMask.NameToLayer("BoxLight"));
		// Parenting to the spawn point keeps the model in place there, and OnDisable later
		// destroys it.
		newThumbnail.transform.SetParent(_spawnBoxPosition);
		_chestOpener = newThumbnail.GetComponent<ChestOpener>();

		_title.text = _slotData.Title;

		_priceValue = listItem.Item.BaseStoreInfo.HardCurrencyCost.Value;
		_chestOpeningCamera.enabled = true;
		_cards.text = _slotData.NCards.ToString();
		_minRareCards.text = _slotData.MinRareCards.ToString();
		_minLegendaryCards.text = _slotData.MinLegendaryCards.ToString();
		_soft.text = String.Format("{0} - {1}", _slotData.SoftReward.Min, _slotData.SoftReward.Max);
		_price.text = listItem.Item.BaseStoreInfo.HardCurrencyCost.Value.ToString();

		if (_rewards != null)
		{
			foreach (GameObject reward in _rewards)
			{
				Destroy(reward);
			}
		}
	}

	IEnumerator WaitChestOpener()
	{
		// The rewards container appears only after the opener's coroutine finishes.
		yield return _chestOpener.StartOpening();
		_rewardsContainer.SetActive(true);
	}

	private void OnDisable()
	{
		if (_chestOpener != null)
		{
			// DestroyImmediate removes the model at once, so a following Init never finds two
			// models under the spawn point.
			DestroyImmediate(_chestOpener.gameObject);
		}
		if (_chestOpeningCamera != null)
		{
			_chestOpeningCamera.enabled = false;
		}
	}

	public void ShowRewards(HandlerResponses.ChestRewards rewards)
	{
		_softPanel.SetActive(rewards.softCurrency > 0);
		_softPrize.text = rewards.softCurrency.ToString();
		_hardPanel.SetActive(rewards.hardCurrency > 0);
		_hardPrize.text = rewards.hardCurrency.ToString();
		if (_rewards != null)
		{
			foreach (GameObject reward in _rewards)
			{
				Destroy(reward);
			}
		}
		// Cards are rebuilt from scratch and shown from the largest CardRarity value down.
		_rewards = new List<GameObject>();
		var orderedCards = rewards.cards.OrderByDescending(x => App.NetworkManager.GetPowerUpCardData(x.Key).CardRarity);
		foreach (var card in orderedCards)
		{
			var cardItem = Instantiate(_cardItem).GetComponent<PowerUpCardRewardItem>();
			cardItem.SetUp(App.NetworkManager.GetPowerUpCardData(card.Key), card.Value.amount);
			cardItem.transform.SetParent(_rewardCardsContainer);
			cardItem.transform.position = Vector3.zero;
			cardItem.transform.localScale = Vector3.one;
			cardItem.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 0.5f);
			cardItem.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0.5f);
			cardItem.gameObject.SetActive(true);
			_rewards.Add(cardItem.gameObject);
		}

		_closeButton.SetActive(true);
		_backgroungBackButton.interactable = true;
		_loadingRewards.SetActive(false);
	}
}
