/*
 * Runs the rating popup. Init resets it to the first panel with no stars and the OK button
 * disabled; ChooseRating stores the star count and enables OK. PressedOk sets Result true and goes
 * back only for five stars, otherwise it switches to the comment panel with Result false.
 * PressedSend reports the sanitized comment with the star count to Analytics, and PressedClose
 * sets Result false and goes back.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

using BRIBEVEL.Modules;

public class RatingPopUpScreen : GameScreen.Window
{
    [SerializeField]
    private LocalizationKey _softMessageKey;
    [SerializeField]
    private LocalizationKey _hardMessageKey;

    [SerializeField]
    private Text _message;

    [SerializeField]
    private Image[] _stars;

    [SerializeField]
    private InputField _inputField;

    [SerializeField]
    private GameObject _firstPanel;
    [SerializeField]
    private GameObject _secondPanel;

    [SerializeField]
    private Button _okButton;

    public bool Result { get; set; }

    private int _nStars;

    public void Init(bool hardMessage)
    {
        _message.text = hardMessage ? _hardMessageKey.GetLocalized(null) : _softMessageKey.GetLocalized(null);
        _firstPanel.SetActive(true);
        _secondPanel.SetActive(false);
        SelectStars(0);
        EnableButtons(false);
    }

    public void ChooseRating(int nStars)
    {
        this._nStars = nStars;
        SelectStars(nStars);
        EnableButtons(true);
    }

    private void EnableButtons(bool enable)
    {
        this._okButton.interactable = enable;
    }

    public void PressedOk()
    {
        // Only exactly five stars counts as a positive rating; any other count leads to the
        // comment panel.
        if(this._nStars == 5) {
            ShowRating();
            GameObject.FindObjectOfType<GameScreen.ScreenManager>().Back();
        }
        else
        {
            _firstPanel.SetActive(false);
            _secondPanel.SetActive(true);
            DontShowRating();
        }
    }

	private void SelectStars(int nStars)
	{
        // Star i is shown when nStars is at least i + 1; with 3 of 5 images, 0 to 2 show and 3 and
        // 4 hide, and 0 hides all of them.
        for(int i = 0; i < _stars.Length; i++)
        {
            _stars[i].gameObject.SetActive(nStars >= i + 1);
        }
	}

    public void ShowRating()
    {
        Result = true;
    }

    public void DontShowRating()
    {
        Result = false;
    }

    public void PressedSend()
    {
        string text_commment = _inputField.text;
        // Removes every character that is not an ASCII letter, digit, space or hyphen, so
        // "Great!!" becomes "Great" and accented letters are dropped.
        Regex rgx = new Regex("[^a-zA-Z0-9 -]");
        text_commment = rgx.Replace(text_commment, string.Empty); ;
        Analytics.ReviewComment(text_commment, this._nStars);
    }

    public void PressedClose()
    {
        DontShowRating();
		GameObject.FindObjectOfType<GameScreen.ScreenManager>().Back();
	}
}
