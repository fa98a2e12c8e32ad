/*
 * Fills one leaderboard row with a name, a position, and either a country flag or a clan badge.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopPlayerBarItem : MonoBehaviour {

	[SerializeField]
    private Text _playerName;
    [SerializeField]
    private Image _flagSprite;
    [SerializeField]
    private BadgeItemUI _badge;
    [SerializeField]
    private Text _position;

    public void Init(string name, UniqueId flagId, int position, UniqueId background, UniqueId pattern)
    {
        // An empty background id means the flag is set. Otherwise the clan badge is set from the
        // background and pattern, with the first badge background and pattern also passed to the
        // lookups.
        if(background == UniqueId.Empty)
        {
            _flagSprite.sprite  = App.Flags.Get( flagId, App.UserProfileData.Flags[0] ).Sprite;
        }
        else
        {
            _badge.UpdateBadge( App.ClanBadgeBackgrounds.Get( background, App.ClanBadgeBackgrounds[0] ) , App.ClanBadgePatterns.Get( pattern, App.ClanBadgePatterns[0] ) );
        }

        _playerName.text    = name;
        _position.text      = position.ToString();
    }
}
