/*
 * Keeps one tab visible at a time. Opening a tab hides every other listed tab and shows the given
 * one, and the starting tab opens at start. A null tab changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TabManager : MonoBehaviour
{
    [SerializeField] private List<GameObject> _allTabs;
    [SerializeField] private GameObject _startingTab;

    private void Start()
    {
        OpenTab(_startingTab);
    }

    public void OpenTab(GameObject tab)
    {
        if(tab == null)
            return;
        
        _allTabs.Where(x => x != tab).ToList().ForEach(x => { x.SetActive(false);});
        
        tab.SetActive(true);
    }
}
