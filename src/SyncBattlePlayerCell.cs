/*
 * Shows one lobby slot. An empty id shows the unset placeholder. Otherwise the slot shows the
 * player's rank badge and ??? until Reveal puts in the name. Name and rank come from the player's
 * entry in the clan's war contributions.
 */
using System.Collections.Generic;
using System.Linq;
using HandlerResponses.ClanWrapper;
using UnityEngine;
using UnityEngine.UI;


public class SyncBattlePlayerCell : MonoBehaviour
{
    [SerializeField] private GameObject _notSet;
    [SerializeField] private GameObject _set;
    [SerializeField] private Text _name;
    [SerializeField] private Image _badge;

    private string _playerName;
    private bool _empty;

    public void Setup(UniqueId playerId, UniqueId clanId, bool hideIdentity)
    {
        _empty = playerId == UniqueId.Empty;
        
        _notSet.SetActive(_empty);
        _set.SetActive(!_empty);

        if (_empty) return;
        // The name stays ??? when the player has no contribution entry or the identity is hidden.
        _name.text = "???";

        ClanWarContributions clanWarContributions;
        if (App.ClanWarContributionsDict.TryGetValue(clanId, out clanWarContributions))
        {
            List<ClanWarContribution> contributions = clanWarContributions.contributions;
            ClanWarContribution playerContribution = contributions.FirstOrDefault(x => x.publicId == playerId);
            if (playerContribution != null)
            {
                _playerName = playerContribution.name;
                if (!hideIdentity)
                {
                    Reveal();
                }
                
                // A rank id that is not found falls back to the first rank's sprite.
                _badge.sprite = App.Ranks.Get(playerContribution.rankId, App.Ranks[0]).Sprite;
            }
        }
    }

    public void Reveal()
    {
        if(!_empty)
            _name.text = _playerName;
    }
}
