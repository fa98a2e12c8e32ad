/*
 * Keeps the list of clan friendly-battle party messages in step with the server. A full reload
 * (GetParties, run after server sync, menu load or a clan change) clears every message and
 * rebuilds the list from the clan's parties. Single updates from App.PartyUpdated add, refresh or
 * remove one message, and they wait while a reload runs. Both paths keep
 * App.UserProfile.CurrentParty set to the party that contains the player. They also raise the
 * new-message markers while the battle tab is hidden.
 */
using System.Collections;
using System.Collections.Generic;
using BRIBEVEL;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class BattleInvitesMessageController : MonoBehaviour
{
    [SerializeField]
    private BattleMessage _messageItem;

    [SerializeField]
    private GameObject _messagesPanel;

    [SerializeField]
    private GameObject _newMessagesTopBar;

    [SerializeField]
    private GameObject _newMessagesTab;

    [SerializeField]
    private GameObject _battleTab;

    [SerializeField]
    private GameEventsController _gameEvents;

    private List<BattleMessage> _battleItems;

    /// <summary>
    /// True while GetPartiesForClan runs. It stops further reloads from server sync and makes party
    /// updates wait.
    /// </summary>
    private bool _gettingParties;

    void Awake()
    {
        _battleItems = new List<BattleMessage>();
        App.MenusLoaded += MenusLoaded;
        App.PartyUpdated += UpdateParty;
        App.ServerSyncDone += App_ServerSyncDone;
    }

    private void MenusLoaded(App.MenusScreen screen)
    {
        App_ServerSyncDone();
    }

    private void App_ServerSyncDone()
    {
        if (!_gettingParties &&
            Framework.Singleton<App>.IsValid &&
            App.UserProfile != null)
        {
            // Removing the handler before adding it leaves this instance with one ClanChanged
            // subscription across repeated syncs.
            App.UserProfile.ClanChanged -= GetParties;
            App.UserProfile.ClanChanged += GetParties;

            if (App.UserProfile.PlayerClan != null &&
                App.UserProfile.PlayerClan.Clan != null)
                GetParties();
        }
    }

    void OnDestroy()
    {
        App.MenusLoaded -= MenusLoaded;
        App.PartyUpdated -= UpdateParty;
        App.ServerSyncDone -= App_ServerSyncDone;

        if (Framework.Singleton<App>.IsValid && App.UserProfile != null)
        {
            App.UserProfile.ClanChanged -= GetParties;
        }
    }

    private void UpdateParty(SimpleJson.JsonObject json)
    {
        var newParty = FriendlyBattleParty.DeserializeParty(json);
        StartCoroutine(UpdatePartyTask(newParty));
    }

    private IEnumerator UpdatePartyTask(FriendlyBattleParty.Party newParty)
    {
        // Waits frame by frame so the update lands after the reload rebuilds the list, rather than
        // being wiped by it.
        while (_gettingParties)
            yield return null;

        // A party with no members counts as gone. Its message is removed, and the player's current
        // party is cleared if it was this party.
        if (newParty.members.Count == 0)
        {
            var existingParty = _battleItems.Find(x => x.PartyInfo.party == newParty.party);
            if (existingParty != null)
            {
                _battleItems.Remove(existingParty);
                Destroy(existingParty.gameObject);

                if (App.UserProfile.CurrentParty != null && App.UserProfile.CurrentParty.party == newParty.party)
                    App.UserProfile.CurrentParty = null;
            }
        }
        else
        {
            // A party that lists the player becomes the current party. If the player's current
            // party no longer lists them, it is cleared.
            if (newParty.members.Find(x => x.publicId == App.UserProfile.PublicId) != null)
            {
                App.UserProfile.CurrentParty = newParty;
            }
            else if (App.UserProfile.CurrentParty != null && App.UserProfile.CurrentParty.party == newParty.party)
            {
                App.UserProfile.CurrentParty = null;
            }

            var existingParty = _battleItems.Find(x => x.PartyInfo.party == newParty.party);
            if (existingParty != null)
                existingParty.SetUp(newParty);
            else
            {
                AddNewBattleMessage(newParty);

                // The new-message markers are raised only while the battle tab is hidden.
                if (!_battleTab.activeInHierarchy)
                {
                    _newMessagesTopBar.SetActive(true);
                    _newMessagesTab.SetActive(true);
                }
            }
        }

        // Refreshes every message, because a change to CurrentParty changes which join buttons are
        // shown.
        RefreshAllMessages();
    }

    private void AddNewBattleMessage(FriendlyBattleParty.Party party)
    {
        // Clones the template, puts it first under the panel and resets its scale to one after
        // reparenting.
        BattleMessage temp = Instantiate(_messageItem);
        temp.SetUp(party);
        temp.transform.SetParent(_messagesPanel.transform);
        temp.transform.SetAsFirstSibling();
        temp.transform.localScale = Vector3.one;
        temp.gameObject.SetActive(true);
        _battleItems.Add(temp);

        // Reports the first member's name as the creator, so the party needs at least one member
        // here.
        _gameEvents.PartyCreated(party.members[0].name);
    }

    public void GetParties()
    {
        Debug.Log("GetParties");
        // Without a clan, existing messages are removed and nothing is fetched.
        if (App.UserProfile.PlayerClan != null && App.UserProfile.PlayerClan.Clan != null)
            StartCoroutine(GetPartiesForClan());
        else if (_battleItems != null)
        {
            foreach (var item in _battleItems)
            {
                Destroy(item.gameObject);
            }
            _battleItems.Clear();
        }
    }

    private IEnumerator GetPartiesForClan()
    {
        _gettingParties = true;

        // Messages are destroyed before the request, so the panel stays empty while waiting for
        // the response.
        foreach (var item in _battleItems)
        {
            Destroy(item.gameObject);
        }
        _battleItems.Clear();

        var response = App.GetPartiesForClan(App.UserProfile.PlayerClan.Clan.publicId);
        yield return response;

        // On a failure or a null result the list stays empty, and _gettingParties is still reset
        // afterwards.
        if (!response.IsFaulted && response.Result != null)
        {
            // CurrentParty is cleared when the server no longer lists it.
            if (App.UserProfile.CurrentParty != null)
            {
                if (response.Result.parties.Find(x => x.party == App.UserProfile.CurrentParty.party) == null)
                    App.UserProfile.CurrentParty = null;
            }

            foreach (var party in response.Result.parties)
            {
                // Party ids that repeat within the response are added only once.
                if (_battleItems.Find(x => x.PartyInfo.party == party.party) == null)
                {
                    if (party.members.Find(x => x.publicId == App.UserProfile.PublicId) != null)
                        App.UserProfile.CurrentParty = party;

                    AddNewBattleMessage(party);

                    if (!_battleTab.activeInHierarchy)
                    {
                        _newMessagesTopBar.SetActive(true);
                        _newMessagesTab.SetActive(true);
                    }
                }
            }
        }

        _gettingParties = false;
    }

    private void RefreshAllMessages()
    {
        foreach (var item in _battleItems)
        {
            item.Refresh();
        }
    }
}
