/*
 * Fills one clan's side of the sync battle lobby. Badge and name come from the current clan war,
 * chosen by whether the given id is the player's own clan. Then each cell gets one lobby player of
 * that clan. Cells on the other clan's side start hidden until RevealPlayers is called.
 */
using System.Linq;
using HandlerResponses.ClanWrapper;
using static HandlerResponses.UserProfile;
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

public class SyncBattleLobbyClan : MonoBehaviour
{
    [SerializeField] private BadgeItemUI _badge;
    [SerializeField] private Text _name;
    [SerializeField] private List<SyncBattlePlayerCell> _players;

    public void Setup(UniqueId clanId)
    {
        ClanWar clanWar = App.ClanWar;
        if (clanWar == null)
            return;

        bool isMyClan = clanId == clanWar.clanId;
        if (isMyClan)
        {
            _badge.UpdateBadge(App.ClanBadgeBackgrounds.Get(clanWar.clanBadgeBg), App.ClanBadgePatterns.Get(clanWar.clanBadgePattern));
            _name.text = clanWar.clanName;
        }
        else
        {
            _badge.UpdateBadge(App.ClanBadgeBackgrounds.Get(clanWar.opponentBadgeBg), App.ClanBadgePatterns.Get(clanWar.opponentBadgePattern));
            _name.text = clanWar.opponentName;
        }
        
        IEnumerable<SyncBattleLobbyMember> players = Enumerable.Empty<SyncBattleLobbyMember>();
        if (App.ClanWar.syncBattle != null 
            && App.ClanWar.syncBattle.lobby != null
            && App.ClanWar.syncBattle.lobby.players != null)
        {
            // This query is deferred, so Count and ElementAt in the loop each enumerate it again.
            players = App.ClanWar.syncBattle.lobby.players.Where(x => x.clanId == clanId);
        }
        for (int i = 0; i < _players.Count; i++)
        {
            // Cells past the clan's player count get UniqueId.Empty and show as unset. With 5
            // cells and 3 matching players, cells 3 and 4 stay empty.
            _players[i].Setup((i < players.Count()) ? players.ElementAt(i).publicId : UniqueId.Empty, clanId, !isMyClan);
        }
    }

    public void RevealPlayers()
    {
        foreach (var player in _players)
        {
            player.Reveal();
        }
    }
}
