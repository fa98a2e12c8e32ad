/*
 * Displays one user profile in a panel by copying its nickname, level title, rank sprite and rank
 * title into UI elements assigned in the inspector.
 */
using UnityEngine;
using UnityEngine.UI;

public class LinkAccountProfile : MonoBehaviour
{
    [SerializeField]
    private Text _userName;
    
    [SerializeField]
    private Text _userLevel;
    
    [SerializeField]
    private Image _rankBadge;
    
    [SerializeField]
    private Text _rankName;
    
    public void Setup( User.Profile userProfile )
    {
        _userName.text = userProfile.Nickname;
        _userLevel.text = userProfile.PlayerLevel.Title;
        _rankBadge.sprite = userProfile.Rank.Sprite;
        _rankName.text = userProfile.Rank.Title;
    }
}
