using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Top-bar banner for war definition day. It shows the clan badge, the war result against the
/// opponent's modified score, and a countdown to the next war.
/// </summary>
public class ClanWarJoinTopBarController : MonoBehaviour
{
    [SerializeField]
    private Text _clanWarStartingLabel;
    [SerializeField]
    private BadgeItemUI _clanBadge;

    [SerializeField]
    private GameObject _warButton;
    [SerializeField]
    private GameObject _victoryLabel;
    [SerializeField]
    private GameObject _defeatLabel;
    [SerializeField]
    private GameObject _drawLabel;

    private DateTime? _warStartingDate;

    private void Setup()
    {
        // if not in war day or don't have a legion turn off the component
        if (!App.ClanWarDate.isWarDefinitionDay || App.UserProfile.PlayerClan == null ||
                                                App.UserProfile.PlayerClan.Clan == null)
        {
            gameObject.SetActive(false);
            return;
        }

        bool hasClanOnWar = App.ClanWar != null && App.ClanWar.clanName != null;

        _warButton.SetActive(hasClanOnWar);

        if(hasClanOnWar)
        {
            _victoryLabel.SetActive(false);
            _drawLabel.SetActive(false);
            _defeatLabel.SetActive(false);

            if (App.ClanWar.ClanModifiedScore > App.ClanWar.OpponentModifiedScore)
            {
                _victoryLabel.SetActive(true);
            }
            else if (App.ClanWar.ClanModifiedScore < App.ClanWar.OpponentModifiedScore)
            {
                _defeatLabel.SetActive(true);
            }
            else
            {
                _drawLabel.SetActive(true);
            }
        }

        gameObject.SetActive(true);

        _warStartingDate = App.ClanWarDate.nextClanWarStartingDate;

        _clanBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(App.UserProfile.PlayerClan.Clan.background), App.ClanBadgePatterns.Get(App.UserProfile.PlayerClan.Clan.pattern));
    }

    private void Start()
    {
        if (App.UserProfile != null)
        {
            Setup();
        }

        App.ServerSyncDone += Setup;
        // The profile may not exist yet at Start, so the clan subscription is only made when it does.
        if (App.UserProfile != null)
        {
            App.UserProfile.ClanUpdated += Setup;
        }
    }

    private void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= Setup;
            if (App.UserProfile != null)
            {
                App.UserProfile.ClanUpdated -= Setup;
            }
        }
    }

    private void Update()
    {
        // if there is no exact date, there is nothing to count down
        if(!_warStartingDate.HasValue)
        {
            return;
        }

        // calculate time to start of the next clan war
        TimeSpan? timeToNextClanWar = _warStartingDate - App.ServerTime;

        // if the time counter is valid and positive, refresh the time label
        // otherwise turn off, and re-fetch data from the server
        if (timeToNextClanWar.HasValue && timeToNextClanWar.Value > TimeSpan.Zero)
        {
            _clanWarStartingLabel.text = Utils.FormatTimeSpanShorter(timeToNextClanWar.Value);
        }
        else
        {
            _clanWarStartingLabel.text = string.Empty;
            // When the countdown reaches zero, the banner hides and a resync is requested. The
            // next ServerSyncDone runs Setup, which decides whether it shows again.
            gameObject.SetActive(false);
            App.ResyncServer();
        }
    }
}
