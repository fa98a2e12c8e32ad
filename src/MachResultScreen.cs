/*
 * Fills in and shows the end-of-match panel from the final scores. Show sets the chest tip for the
 * mode and copies the score rows into the result board. It then picks the headline: team matches
 * compare allies with enemies and show both numbers, while free-for-all matches hide the team
 * score panels and show a generic scores heading. The panel turns itself on only after all text is
 * set.
 */
using BRIBEVEL;
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL.Modules;

public class MachResultScreen : MonoBehaviour {

    #region Mark References

    [SerializeField]
    Text _finalMessage;
    [SerializeField]
    GameObject _scoresBoard;
    [SerializeField]
    GameObject _resultBoard;
    [SerializeField]
    Text _alliesScore;
    [SerializeField]
    Text _enemiesScore;
    [SerializeField]
    Text _chestTip;

    [SerializeField]
    LocalizationKey _victoryString;
    [SerializeField]
    LocalizationKey _loseString;
    [SerializeField]
    LocalizationKey _drawString;
    [SerializeField]
    LocalizationKey _scoresString;
    [SerializeField]
    LocalizationKey _teamChestString;
    [SerializeField]
    LocalizationKey _ffaChestString;

    #endregion Mark References

    #region Public

    public void Show(int allies, int enemies, bool isTeams)
    {
        _chestTip.text = isTeams ? _teamChestString.GetLocalized(null) : _ffaChestString.GetLocalized(null);
        // The tip is visible only once the chests tutorial is done, in either mode.
        _chestTip.gameObject.SetActive(App.UserProfile.ChestsTutorialDone);

        //CLONING MATCH RESULT
        for (int i = 0; i < _scoresBoard.transform.childCount; i++)
        {
            // Passing false to SetParent keeps each copy's local layout under the result board
            // instead of its world position.
            GameObject instance = Instantiate(_scoresBoard.transform.GetChild(i).gameObject);
            instance.transform.SetParent(_resultBoard.transform, false);
        }

        // Toggling the parents hides labels and numbers together in free-for-all.
        _alliesScore.transform.parent.gameObject.SetActive(isTeams);
        _enemiesScore.transform.parent.gameObject.SetActive(isTeams);

        if (isTeams)
        {
            // For example, 3 to 2 gives victory, 2 to 3 a loss and 2 to 2 a draw.
            if (allies > enemies)
            {
                _finalMessage.text = _victoryString.GetLocalized(null);
            }
            else if (allies < enemies)
            {
                _finalMessage.text = _loseString.GetLocalized(null);
            }
            else
            {
                _finalMessage.text = _drawString.GetLocalized(null);
            }
            _alliesScore.text = allies.ToString();
            _enemiesScore.text = enemies.ToString();
        }
        else
        {
            _finalMessage.text = _scoresString.GetLocalized(null);
        }
        gameObject.SetActive(true);
    }
    #endregion Public
}
