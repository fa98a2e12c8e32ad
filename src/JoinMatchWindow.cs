/*
 * Lists the maps a match can use and plays a "wheel of fortune" highlight over the unlocked ones
 * until it lands on the chosen map. OnEnable rebuilds the map items from the level list selection,
 * the active tournament or the full network map list. Show starts the sort coroutine, and outside
 * code sets ChosenMap and polls FinishedSorting. DownloadNeeded switches to a download view with a
 * progress bar and stops the spin, and DownloadFinished restarts the spin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Framework;
using GameScreen;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class JoinMatchWindow : Window
{
    [SerializeField] private GameObject _join;
    [SerializeField] private GameObject _mapItem;
    [SerializeField] private GameObject _content;
    [SerializeField] private GameObject _download;
    [SerializeField] private Text _downloadStatus;
    [SerializeField] private Slider _progressBar;
    [SerializeField] private Text _title;
    [SerializeField] private LocalizationKey _downloadingMapKey;
    [SerializeField] private LocalizationKey _findingMatchKey;

    [SerializeField] private LevelListWindow _levelListWindow;
    [SerializeField] private TournamentPanel _tournamentPanel;

    private List<MapListItem> _maps;
    /// <summary>
    /// UniqueId.Empty means no map has been picked yet, so the wheel keeps spinning.
    /// </summary>
    private UniqueId _chosenMap;

    /// <summary>
    /// Becomes true half a second after the wheel stops on the chosen map.
    /// </summary>
    private bool _finishedSorting;

    private Coroutine _sortMapsCoroutine;

    public UniqueId ChosenMap
    {
        get { return _chosenMap; }
        set { _chosenMap = value; }
    }

    public bool FinishedSorting
    {
        get { return _finishedSorting; }
    }

    protected void OnEnable()
    {
        if (_maps != null)
        {
            // The old items are destroyed immediately so they are gone before the new items are
            // added in the same frame.
            foreach (var map in _maps)
            {
                DestroyImmediate(map.gameObject);
            }
        }

        _maps = new List<MapListItem>();

        List<MapSceneData> maps;

        // The level list's selected map wins only while that list is visible. A tournament is used
        // next, then all network maps when nothing is selected, and otherwise the selected mode's
        // possible maps.
        if (_levelListWindow.Selected != null && _levelListWindow.Selected.PlayData != null &&
            _levelListWindow.gameObject.activeInHierarchy)
        {
            maps = new List<MapSceneData>();
            maps.Add(_levelListWindow.Selected.PlayData.MapSceneData);
        }
        else if (_tournamentPanel.gameObject.activeInHierarchy)
        {
            var tournamentData = App.Tournaments.Get(_tournamentPanel.GetCurrentTournament);

            // Picks the first network mode whose tournament matches the one shown in the panel.
            var modeData =
                App.NetworkManager.Modes.FirstOrDefault(x => x.Tournament == tournamentData)
                ;

            maps = modeData.PossibleMaps;
        }
        else if (_levelListWindow.Selected == null)
        {
            maps = App.NetworkManager.Maps.ToList();
        }
        else
        {
            maps = _levelListWindow.Selected.ModeData.PossibleMaps;
        }

        foreach (var map in maps)
        {
            var item = InstantiateListItem(_mapItem, _content.transform);
            var mapItem = item.GetComponent<MapListItem>();

            mapItem.Setup(map);

            _maps.Add(mapItem);
        }

        // Select the first one also if the selected one is empty
        _maps[0].SetSelected(true);
    }

    public override void Show()
    {
        base.Show();

        _download.SetActive(false);
        _join.SetActive(true);

        _title.text = _findingMatchKey.GetLocalized();

        SortMaps(true);
    }

    public void SortMaps(bool start)
    {
        if (start)
        {
            _finishedSorting = false;
            // Clears the previous choice so the new spin cannot stop at once on a stale map.
            _chosenMap = UniqueId.Empty;

            _sortMapsCoroutine = StartCoroutine(SortMaps());
        }
        else if (_sortMapsCoroutine != null)
        {
            StopCoroutine(_sortMapsCoroutine);
            _sortMapsCoroutine = null;
        }
    }

    private IEnumerator SortMaps()
    {
        // Waits frame by frame until OnEnable has built the map list.
        while (_maps == null)
        {
            yield return null;
        }

        int currentSelected = 0;
        bool _selectedChosen = false;

        // With no unlocked map the inner search below would never end, so the window goes back
        // instead.
        if (!_maps.Any(map => App.UserProfile.IsPlayerLevelUnlocked(map.MapData)))
        {
            Utils.FindTypeTag<ScreenManager>().Back();

            yield break;
        }

        // Spin the wheel of fortune!
        while (!_selectedChosen)
        {
            yield return new WaitForSeconds(0.1f);

            // Moves to the next unlocked map, wrapping to 0 after the last one. Because the index
            // starts at 0 and increments first, the first highlight is the first unlocked map
            // after index 0.
            while (true)
            {
                currentSelected++;
                currentSelected = (currentSelected >= _maps.Count) ? 0 : currentSelected;

                if (App.UserProfile.IsPlayerLevelUnlocked(_maps[currentSelected].MapData))
                {
                    break;
                }
            }

            for (var i = 0; i < _maps.Count; i++)
            {
                _maps[i].SetSelected(i == currentSelected);
            }

            // The spin stops only when the highlight sits on the chosen map. While nothing is
            // chosen, or the chosen map is not in the list, it keeps cycling at about 0.1 s plus
            // one frame per step.
            if (_chosenMap != UniqueId.Empty)
            {
                var index = _maps.FindIndex(x => x.MapData.UniqueId == _chosenMap);

                if (index == currentSelected)
                {
                    _selectedChosen = true;
                }
            }

            yield return null;
        }

        // The pause keeps the final highlight on screen before callers see FinishedSorting.
        yield return new WaitForSeconds(0.5f);
        _finishedSorting = true;
    }

    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        var obj = Instantiate(item);
        // Local position and scale are reset after parenting so the item sits at the container's
        // origin at unit scale, whatever the container's transform.
        obj.transform.SetParent(parent);
        obj.transform.localPosition = Vector3.zero;
        obj.transform.localScale = Vector3.one;
        obj.SetActive(true);

        return obj;
    }

    public override void Dismiss()
    {
        base.Dismiss();

        _download.SetActive(false);
        _join.SetActive(false);
    }

    public void DownloadNeeded()
    {
        // This also stops the map spin, so the sorting flag stays false until DownloadFinished
        // restarts it.
        StopAllCoroutines();

        UpdateProgress(0, 0);

        _animator.enabled = true;

        _animator.SetBool("Download", true);

        // Unity cannot start a coroutine on an inactive object, so the download view is revealed
        // only when the window is active.
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(CheckTransitionFinished());
        }
    }

    public void DownloadFinished()
    {
        _download.SetActive(false);
        _join.SetActive(true);

        _title.text = _findingMatchKey.GetLocalized();

        SortMaps(true);
    }

    public void UpdateProgress(long downloaded, long toDownload)
    {
        _downloadStatus.text = Utils.FormatBytes(downloaded, toDownload);

        // A total of zero shows a full bar. Otherwise the value is the downloaded fraction, for
        // example 512 of 2048 bytes gives 0.25.
        var value = toDownload > 0 ? ((float) downloaded / toDownload) : 1f;

        _progressBar.value = value;
    }

    private IEnumerator CheckTransitionFinished()
    {
        // The download panel and title appear only after the ConnectingDownload transition ends,
        // and the animator is then disabled.
        yield return StartCoroutine(WaitTransition("ConnectingDownload"));

        _animator.enabled = false;

        _download.SetActive(true);
        _title.text = _downloadingMapKey.GetLocalized();
    }
}
