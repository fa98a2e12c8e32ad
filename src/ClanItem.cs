/*
 * A scroller cell for one clan row in a list or a ranking. SetUp either blanks the cell as a
 * spacer row or fills it in: name, member count or position, formatted score, badge, own-clan
 * marker and rank-change arrow. ItemClicked raises the clan's public id.
 */
using System;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

public class ClanItem : EnhancedScrollerCellView
{
    [SerializeField]
    private Text _members;
    [SerializeField]
    private Text _name;
    [SerializeField]
    private Text _score;
    
    [SerializeField]
    private BadgeItemUI _clanBadge;
    [SerializeField]
    private GameObject _playerClan;
    [SerializeField]
    private Image _itemBg;
    [SerializeField]
    private GameObject[] _allChildren;
    [SerializeField]
    private Image _lastResultImg;
    [SerializeField]
    private Color _winColor, _lossColor;


    private ClanInfo _info;
    public Action<UniqueId> EventItemClicked;

    public class ClanInfo
    {
        public UniqueId publicId;
        public string members;
        public string name;
        public string score;
        public string position;
        
        public UniqueId patternId;
        public UniqueId backgroundId;
        
        public bool isOffsetItem;
        public bool isRank;
        public bool isPlayer;

        public int lastWarResult;
        public int currentRank;
        public int previousRank;
    }
    
    public void SetUp(ClanInfo info)
    {
        _info = info;

        // A reused cell that was once an offset row is turned back on in the else branch, because
        // this branch only switches things off.
        if(_info.isOffsetItem)
        {
            _itemBg.enabled = false;
            foreach(GameObject go in _allChildren)
                go.SetActive(false);
        }
        else
        {
            _itemBg.enabled = true;
            foreach(GameObject go in _allChildren)
                go.SetActive(true);

            // Ranking rows show the position string in the members label. Other rows show members
            // against App.Clan.MaxMembers, so 12 members with a maximum of 30 reads "12/30".
            if(info.isRank)
            {
                _members.text = _info.position;
            }
            else
            {
                _members.text = string.Format("{0}/{1}", _info.members, App.Clan.MaxMembers);
            }
        
            _name.text = _info.name;
            // The score string is parsed as a long and printed with group separators; under an
            // English culture, "1234567" becomes "1,234,567". A non-numeric score makes long.Parse
            // throw.
            _score.text = string.Format("{0:N0}", long.Parse(_info.score));
            _clanBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(_info.backgroundId), App.ClanBadgePatterns.Get(_info.patternId));
        
            // Both optional references are null-checked, so a prefab may leave them unset.
            if(_playerClan != null)
                _playerClan.SetActive(_info.isPlayer);

            if(_lastResultImg != null)
            {
                // A negative previous rank, or an unchanged rank, hides the arrow. A smaller
                // number than before, such as 5 to 3, is a rise and shows the win colour
                // unrotated. A larger number, such as 3 to 5, shows the loss colour rotated 180
                // degrees.
                if(info.previousRank < 0 || info.previousRank == info.currentRank)
                {
                    _lastResultImg.gameObject.SetActive(false);
                }
                else if(info.previousRank > info.currentRank)
                {
                    _lastResultImg.gameObject.SetActive(true);
                    _lastResultImg.color = _winColor;
                    _lastResultImg.rectTransform.rotation = Quaternion.Euler(new Vector3(0, 0, 0));
                }
                else if(info.previousRank < info.currentRank)
                {
                    _lastResultImg.gameObject.SetActive(true);
                    _lastResultImg.color = _lossColor;
                    _lastResultImg.rectTransform.rotation = Quaternion.Euler(new Vector3(0, 0, 180));
                }
            }
        }
    }
    public void ItemClicked()
    {
        if(EventItemClicked != null)
            EventItemClicked(_info.publicId);
    }
}
