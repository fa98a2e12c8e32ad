/*
 * Shows one friendly-battle party entry, with the first member's name, flag and rank and one slot
 * per member, and lets the player join it. JoinPartyClicked starts a join request only when the
 * player has no current party and no request is already running. A successful join sets
 * CurrentParty and fires _joinedParty.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class BattleMessage : MonoBehaviour
{
    [SerializeField]
    private Text _name;

    [SerializeField]
    private Image _flag;

    [SerializeField]
    private Image _rank;

    [SerializeField]
    private Image[] _membersInParty;

    [SerializeField]
    private Button _button;

    [SerializeField]
    private GameObject _loading;

    [SerializeField]
    private UnityEvent _joinedParty;

    private FriendlyBattleParty.Party _partyInfo;

    private bool _joining;

    public FriendlyBattleParty.Party PartyInfo
    {
        get { return _partyInfo; }
        set { _partyInfo = value; }
    }

    public void SetUp(FriendlyBattleParty.Party info)
    {
        _partyInfo = info;

        Refresh();
    }

    public void Refresh()
    {
        _name.text = _partyInfo.members[0].name;

        _flag.sprite = App.Flags.Get(_partyInfo.members[0].countryFlagId, App.Flags[0]).Sprite;
        _rank.sprite = App.Ranks.Get(_partyInfo.members[0].rankId, App.Ranks[0]).Sprite;

        // The join button shows only when the player has no party and this party has fewer than 4
        // members. For example, 3 members shows it and 4 hides it.
        _button.gameObject.SetActive(App.UserProfile.CurrentParty == null && _partyInfo.members.Count < 4);

        for (int i = 0; i < _membersInParty.Length; i++)
        {
            // Slot i is lit for each existing member, and slots beyond the member count are
            // hidden.
            _membersInParty[i].gameObject.SetActive(i < _partyInfo.members.Count);
        }
    }

    public void JoinPartyClicked()
    {
        // Ignores repeated taps while a request is pending.
        if (_joining)
            return;

        if (App.UserProfile.CurrentParty == null)
            StartCoroutine(JoinParty());
    }

    private IEnumerator JoinParty()
    {
        _joining = true;

        _loading.SetActive(true);
        _button.gameObject.SetActive(false);

        var response = App.JoinFriendlyBattleParty(_partyInfo.party, App.UserProfile.ClanId);
        yield return response;

        _loading.SetActive(false);

        // On failure the button returns so the player can retry. On success with a null party
        // nothing is set and the button stays hidden.
        if (response.IsFaulted)
        {
            _button.gameObject.SetActive(true);
        }
        else
        {
            if (response.Result.party != null)
            {
                App.UserProfile.CurrentParty = response.Result.party;
                _joinedParty.Invoke();
            }
        }

        _joining = false;
    }
}
