/*
 * Fills a seven-row tutorial leaderboard with made-up rivals around the player at a fixed rank,
 * then starts an animation. Start launches two independent coroutines. One builds every row at
 * once and enables the animator after one second. The other shows the continue button and makes
 * the panel clickable after 4.5 seconds. Row 0 sits above the player, row 1 is the player, and
 * rows 2 to 6 go into _belowPlayerList, which must hold at least five items.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

public class LeaderboardTutorial : MonoBehaviour
{
    [SerializeField]
    NameDatabase _fakeNames;
    [SerializeField]
    PlayerLeaderboardItem _abovePlayer;
    [SerializeField]
    List<PlayerLeaderboardItem> _belowPlayerList;
    [SerializeField]
    PlayerLeaderboardItem _player;
    [SerializeField]
    GameObject _loadingPane;
    [SerializeField]
    GameObject _visualMask;
    [SerializeField]
    Animator _animator;
    [SerializeField]
    GameObject _continueButton;
    [SerializeField]
    Button _panelButton;

    // quantity of slots in leaderboard
    const int _slots = 7;
    // player`s static position in leaderboard
    const int _playerFakePosition = 34;

    void Start ()
    {
        StartCoroutine (LeagueFakeScrollingOffline());
        StartCoroutine (EnableContinueButton ());
    }

    IEnumerator LeagueFakeScrollingOffline ()
    {
        // Starting one above the player's rank makes row 0 read 33 and the player's row read 34.
        int position = _playerFakePosition - 1;
        int score = App.UserProfile.Stats.Score;
        var flags = App.Flags.OfContinent (FlagData.Continent.Europe).Randomize ();
        for (int i = 0; i < _slots; i++) {
            var info = new PlayerLeaderboardItem.PlayerLeaderboardInfo ();
            // If the shuffled European flags run out before this row, the first flag in App.Flags
            // is used instead.
            info.flag = flags.Count () > i ? flags.ElementAt (i).Sprite : App.Flags [0].Sprite;
            info.name = _fakeNames.GetNameNoNPC ();
            info.position = position.ToString ();
            info.rank = App.Ranks [0].Sprite;
            // With a player score of 100, the rows read 125, 100, 95, 85, 70, 65 and 50; the
            // player's row keeps its own unchanged score.
            info.score = Score (i, score).ToString ();

            // set static player
            if (i == 1) {
                info.flag = App.UserProfile.CountryFlag.Sprite;
                info.name = App.UserProfile.Nickname;
                info.rank = App.UserProfile.Rank.Sprite;
            }

            if (i == 0)
                _abovePlayer.SetUp (info);
            else if (i == 1)
                _player.SetUp (info);
            else
                _belowPlayerList [i - 2].SetUp (info);
            
            position++;
        }

        yield return new WaitForSeconds (1f);
        _animator.enabled = true;
    }

    int Score (int index, int score)
    {
        switch (index) {
        case 0:
            score += 25;
            break;
        case 2:
            score -= 5;
            break;
        case 3:
            score -= 15;
            break;
        case 4:
            score -= 30;
            break;
        case 5:
            score -= 35;
            break;
        case 6:
            score -= 50;
            break;
        default:
            break;
        }
        // With a player score of 20, row 6 would be -30 and shows 0 instead.
        if (score < 0)
            score = 0;
        return score;
    }

    IEnumerator EnableContinueButton ()
    {
        // This runs alongside the row-filling coroutine, so the 4.5 seconds count from Start.
        yield return new WaitForSeconds (4.5f);
        _continueButton.SetActive (true);
        _panelButton.interactable = true;
    }
}
