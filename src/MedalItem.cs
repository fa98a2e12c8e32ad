/*
 * A medal tile that shows earned medals with a title and plain icon, and unearned ones with a
 * shadow material and a question mark. Setup caches its values so that SetupPopUp can later pass
 * them to the requirement window.
 */
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL;

public class MedalItem : MonoBehaviour
{
    #region Mark References
    [SerializeField]
    Image _icon;
    [SerializeField]
    Text _title;
    [SerializeField]
    Text _interrogation;
    [SerializeField]
    Material _shadow;
    [SerializeField]
    MedalRequirementWindow _medalRequirementWindow;
    #endregion

    #region Private

    bool _won;
    Sprite _sprite;
    TournamentData _data;
    int _from;
    #endregion

    #region Public
    /// <summary>
    /// When data and from are omitted they stay null and 0, which makes the requirement window use
    /// its top-finish text.
    /// </summary>
    public void Setup(Sprite icon, string title, bool won, TournamentData data = null, int from = 0)
    {
        _won = won;
        _sprite = icon;
        _data = data;
        _from = from;
        _icon.sprite = icon;

        if (_won)
        {
            _title.text = title;
            _interrogation.gameObject.SetActive(false);
            _title.gameObject.SetActive(true);
            _icon.material = null;
        }
        else
        {
            _icon.material = _shadow;
            _title.gameObject.SetActive(false);
            _interrogation.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Changes only the icon; the cached values that SetupPopUp uses are left as they were.
    /// </summary>
    public void Setup(Sprite icon)
    {
        _icon.sprite = icon;
    }

    public void SetupPopUp()
    {
        _medalRequirementWindow.Setup(_sprite, _won, _data, _from);
    }
    #endregion
}
