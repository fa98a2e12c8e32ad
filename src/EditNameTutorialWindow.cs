/*
 * Edits the nickname and flag, both on the first-run step and later. On enable it prefills the
 * name, loads the free-change count and the IAP price. Update validates the text every frame and
 * swaps in the IAP button when no free change is left but the name differs. PressedOk may first
 * show a one-time advice balloon, and a later press applies the name and flag and goes back.
 */
using UnityEngine;
using System.Collections;
using Framework;
using UnityEngine.SocialPlatforms;
using GooglePlayGames;
using UnityEngine.UI;
using BRIBEVEL.Modules;

public class EditNameTutorialWindow : GameScreen.Window
{
    [SerializeField] InputField _inputField;
    [SerializeField] Text _messageWarning;
    [SerializeField] LocalizationKey _nameToShort;
    [SerializeField] LocalizationKey _needToChangeName;
    [SerializeField] Color _warningColor;
    [SerializeField] Button _cancelButton;

    [SerializeField] Button _okButton;
    [SerializeField] Button _iapOkButton;
    [SerializeField] Text _iapPrice;

    [SerializeField] GameObject _adviceBalloon;
    [SerializeField] LocalizationKey _adviceString;
    [SerializeField] Text _adviceText;

    [SerializeField] PackItemData _nicknameChangeBuyable;

    [SerializeField] Image _flag;
    [SerializeField] LocalizationKey _getItText;

    FlagData _flagData;
    int _nicknameChangesAvaiable;
    bool _showedNicknameChangePopUp, _nameChanged;
    string _iapCost;

    void OnEnable()
    {
        SetFlag(App.UserProfile.CountryFlag);
        _messageWarning.gameObject.SetActive(false);
        if (!App.UserProfile.EditUserTutorialDone)
        {
            var text = string.Empty;
            ISocialPlatform platform = null;
            platform = AccountManager<GooglePlayLinkAccount>.AccountInstance.Platform;
            // Facebook is tried only when Google Play exists with a local user who is not
            // authenticated, and a random Player name is set only when Facebook is likewise
            // unauthenticated.
            if (platform != null && platform.localUser != null && !platform.localUser.authenticated)
            {
                platform = AccountManager<FacebookLinkAccount>.AccountInstance.Platform;
                if (platform != null && platform.localUser != null && !platform.localUser.authenticated)
                {
                    // The int overload excludes the maximum, so the suffix runs from 1000000 to
                    // 9999998.
                    string random = Random.Range(1000000, 9999999).ToString();
                    text = string.Format("{0}{1}", "Player", random);
                }
            }

            // The last platform kept wins if authenticated, replacing any random name; when a
            // platform or its user is null, the text stays empty.
            if (platform != null && platform.localUser != null && platform.localUser.authenticated)
                text = platform.localUser.userName.ToString();


            _inputField.text = text;
            _cancelButton.gameObject.SetActive(false);
        }
        else
        {
            _inputField.text = App.UserProfile.Nickname;
            _cancelButton.gameObject.SetActive(true);
        }

        _nicknameChangesAvaiable = App.UserProfile.AvaiableNicknameChanges;
        _adviceBalloon.SetActive(false);

        var buyResult = App.Store.GetBuyableInfo(_nicknameChangeBuyable.CreatePackItem());
        var price = App.Store.GetPrice(buyResult.IapId);
        // Falls back to the localized get-it text when the store returns no price.
        _iapCost = string.IsNullOrEmpty(price) ? _getItText.GetLocalized(null) : price;
        _showedNicknameChangePopUp = false;
        _nameChanged = false;
    }

    void Start()
    {
        // Hooks future syncs and also runs the handler now if the app and profile already exist.
        App.ServerSyncDone += ServerSyncDone;
        if (Singleton<App>.IsValid && App.UserProfile != null)
            ServerSyncDone();
    }

    void OnDestroy()
    {
        if (Singleton<App>.IsValid && App.UserProfile != null)
            App.UserProfile.AvaiableNicknameChanged -= AvaiableNicknameChanged;
    }

    void ServerSyncDone()
    {
        // Removing before adding keeps a single subscription however many syncs occur.
        App.UserProfile.AvaiableNicknameChanged -= AvaiableNicknameChanged;
        App.UserProfile.AvaiableNicknameChanged += AvaiableNicknameChanged;
    }

    void Update()
    {
        // Collects a warning for names under 3 characters and another for the reserved "Rookie".
        string messageText = string.Empty;
        if (_inputField.text.Length < 3)
            messageText += _nameToShort.GetLocalized(null);
        if (_inputField.text == "Rookie")
        {
            if (messageText.Length > 0)
                messageText += "\n";
            messageText += _needToChangeName.GetLocalized(null);
        }

        _messageWarning.text = messageText;

        _nameChanged = _inputField.text != App.UserProfile.Nickname;

        // A paid change is needed only when no free change is left and the name differs, so
        // keeping the current name stays free.
        if (_nicknameChangesAvaiable == 0 && _nameChanged)
        {
            _okButton.gameObject.SetActive(false);
            _iapOkButton.gameObject.SetActive(true);
            _iapPrice.text = _iapCost;
        }
        else
        {
            _okButton.gameObject.SetActive(true);
            _iapOkButton.gameObject.SetActive(false);
        }
    }

    void ApplyName()
    {
        App.UserProfile.Nickname = _inputField.text;
    }

    public void SetFlag(FlagData flagData)
    {
        _flagData = flagData;
        _flag.sprite = _flagData.Sprite;
    }

    public void PressedOk()
    {
        if (_inputField.text.Length < 3 || _inputField.text == "Rookie")
        {
            _messageWarning.gameObject.SetActive(true);
            StartCoroutine(FlashErrorMessage());
        }
        else
        {
            // With at most one free change left, the first OK on a changed name only shows the
            // advice balloon, and the next press applies the name.
            if (!_showedNicknameChangePopUp && _nicknameChangesAvaiable <= 1 && _nameChanged)
            {
                //show message Name will change from now on. 
                _adviceText.text = string.Format(_adviceString.GetLocalized(null));
                _adviceBalloon.SetActive(true);
                _showedNicknameChangePopUp = true;
            }
            else
            {
                ApplyName();
                App.UserProfile.CountryFlag = _flagData;
                if (!App.UserProfile.EditUserTutorialDone)
                {
                    App.UserProfile.EditUserTutorialDone = true;
                }

                Utils.FindTypeTag<GameScreen.ScreenManager>().Back();
            }
        }
    }

    public void PressedBuyNicknameIap()
    {
        StartCoroutine(BuyNicknameIap());
    }

    IEnumerator BuyNicknameIap()
    {
        // Waits for the store order, and only a failed order is reported to analytics here.
        var order = App.Store.Buy(_nicknameChangeBuyable.CreatePackItem(), Store.Currency.Iap, null);
        yield return order;
        if (order.IsFaulted)
            Analytics.ItemPurchased(order, false, order.Exception.Message);
    }

    IEnumerator FlashErrorMessage()
    {
        float timer = 0;
        // Runs for 0.1 seconds while sin(timer * 20) climbs from 0 to about 0.91, pulling the
        // warning colour toward white, then restores the colour.
        while (timer < 0.1f)
        {
            _messageWarning.color = Color.Lerp(_warningColor, Color.white, Mathf.Sin(timer * 20));
            timer += Time.deltaTime;
            yield return null;
        }
        _messageWarning.color = _warningColor;
    }

    void AvaiableNicknameChanged()
    {
        _nicknameChangesAvaiable = App.UserProfile.AvaiableNicknameChanges;
    }
}
