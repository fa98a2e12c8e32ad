/*
 * A row in the clan mission contribution list. It shows a member's position, localized seniority,
 * name and kill count. Position and kills are hidden for members who are not contributing, and an
 * overlay marks the local player. Clicking opens that member's profile through the missions
 * window.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClanMissionContributionItem : MonoBehaviour
{
    [SerializeField]
    private Text _position;
    [SerializeField]
    private Text _seniority;
    [SerializeField]
    private Text _name;
    [SerializeField]
    private Text _kills;

    [SerializeField]
    private MissionsWindow _missionsWindow;

    [SerializeField]
    private GameObject _killsPanel;
    [SerializeField]
    private GameObject _playerProfileOverlay;

    private UniqueId _publicId;

    public void Setup(int position, PlayerClanData.PlayerClan.Member member, bool contributing)
    {
        _position.text = position.ToString();
        _seniority.text = App.Clan.Memberships[member.level].GetLocalized();
        _kills.text = member.missionContribution.ToString();
        _name.text = member.name;

        _position.gameObject.SetActive(contributing);
        _killsPanel.SetActive(contributing);
        _publicId = member.publicId;
        _playerProfileOverlay.SetActive(App.UserProfile.PublicId == member.publicId);
    }
    
    public void OnClick()
    {
        // Clicks are ignored while the stored id equals UniqueId.Empty.
        if(_publicId != UniqueId.Empty)
            _missionsWindow.OpenProfileWindow(_publicId);
    }
}
