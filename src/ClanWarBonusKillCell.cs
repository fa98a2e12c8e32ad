/*
 * Fills one scroller row with a clan's score, name and badge, with the badge looked up from its
 * two ids in App's badge background and pattern tables.
 */
using UnityEngine;
using UnityEngine.UI;
using EnhancedUI;
using EnhancedUI.EnhancedScroller;

public class ClanWarBonusKillCell : EnhancedScrollerCellView
{
  [SerializeField]
  private Text _score;

  [SerializeField]
  private Text _clanName;

  [SerializeField]
  private BadgeItemUI _clanBadge;

  public void Setup(long score, string clanName, UniqueId clanBadgeBg, UniqueId clanBadgePattern)
  {
    _score.text = score.ToString();
    _clanName.text = clanName;
    _clanBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(clanBadgeBg), App.ClanBadgePatterns.Get(clanBadgePattern));
  }
}
