/*
 * Fills one rank row from RankData and reports whether it is the player's current rank.
 */
using UnityEngine;
using UnityEngine.UI;

public class RankListItem : MonoBehaviour
{
    [SerializeField]
    private Image _rankImage;
    [SerializeField]
    private Image _rankSelected;
    [SerializeField]
    private Text _rankAbbreviation;
    [SerializeField]
    private Text _rankTitle;

    private bool _selected;
    public bool Selected
    {
        get { return _selected; }
    }

    /// <summary>
    /// A row counts as selected when its UniqueId equals the profile's rank; only then is its own
    /// RectTransform returned, otherwise null, so the window can find the row to scroll to.
    /// </summary>
    public RectTransform SetUp(RankData data)
    {
        _rankImage.sprite = data.Sprite;
        _rankAbbreviation.text = data.Abbreviation;
        _rankTitle.text = data.Title;
        _selected = App.UserProfile.Rank.UniqueId == data.UniqueId;
        _rankSelected.gameObject.SetActive(_selected);
        return _selected ? GetComponent<RectTransform>() : null;
    }
}
