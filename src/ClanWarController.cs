/*
 * Keeps the app-wide clan war state current. After each server sync and clan change, it fetches
 * the player's current war, then both clans' contribution lists, and separately the war rewards.
 * Results go into App.ClanWar, App.ClanWarContributionsDict and App.ClanWarRewards. Having no
 * clan, or a failed request, sets the war or the rewards to null. The requests run as coroutines
 * on this object, so disabling it stops any request still in flight.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Framework;

public class ClanWarController : MonoBehaviour
{
    #region Unity
    private void Awake()
    {
        App.ServerSyncDone += App_ServerSyncDone;

        // With a profile already loaded, the refresh runs at once instead of waiting for the next
        // sync. Clan changes can only be subscribed here because the profile raises them.
        if(App.UserProfile != null)
        {
            App_ServerSyncDone();
            App.UserProfile.ClanChanged += App_ServerSyncDone;
        }
    }
    #endregion

    private void App_ServerSyncDone()
    {
        UpdateClanWar();
        CheckClanWarRewards();
    }

    #region Public interface
    public void UpdateClanWar()
    {
        StartCoroutine(GetClanWar());
    }

    public void CheckClanWarRewards()
    {
        StartCoroutine(CheckRewards());
    }
    #endregion

    #region Private methods
    private void OnDisable()
    {
        StopAllCoroutines();
    }

    private IEnumerator GetClanWar()
    {
        // Without a clan there is no war to fetch, so the stored war is cleared rather than kept
        // from a previous clan.
        if(App.UserProfile == null || App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
        {
            App.ClanWar = null;
            yield break;
        }

        Task<HandlerResponses.UserProfile.ClanWar> response = App.GetCurrentClanWar(App.UserProfile.ClanId);

        yield return response;

        if(response.IsFaulted || response.Result == null)
        {
            App.ClanWar = null;
            yield break;
        }

        // The war is stored before the contribution requests start, because each request stops
        // early when App.ClanWar is null. The two requests run side by side.
        App.ClanWar = response.Result;
        StartCoroutine(UpdateClanContributions(App.ClanWar.clanId));
        StartCoroutine(UpdateClanContributions(App.ClanWar.opponentId));
    }

    private IEnumerator UpdateClanContributions(UniqueId clanId)
    {
        if(App.ClanWar == null)
        {
            yield break;
        }

        Task<HandlerResponses.ClanWrapper.ClanWarContributions> response = App.GetClanWarContributions(clanId);

        yield return response;

        if (response.IsFaulted || response.Result == null)
        {
            yield break;
        }

        HandlerResponses.ClanWrapper.ClanWarContributions result = response.Result;

        // Assigning through the indexer replaces this clan's entry on each refresh instead of
        // adding a duplicate key.
        App.ClanWarContributionsDict[clanId] = result;
    }

    private IEnumerator CheckRewards()
    {
        if (App.UserProfile == null || App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
        {
            App.ClanWarRewards = null;
            yield break;
        }

        Task<HandlerResponses.ClanWrapper.ClanWarRewardsSummary> response = App.GetClanWarRewards();
        yield return response;

        if (!response.IsFaulted && response.Result != null)
        {
            App.ClanWarRewards = response.Result;
        }
        else
        {
            App.ClanWarRewards = null;
        }
    }
    #endregion

    #region Unity
    private void OnDestroy()
    {
        // Handlers are removed only while the App singleton is still valid.
        if (Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= App_ServerSyncDone;
            if(App.UserProfile != null)
            {
                App.UserProfile.ClanChanged -= App_ServerSyncDone;
            }
        }
    }
    #endregion
}
