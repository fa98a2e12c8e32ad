/*
 * Popup describing how a medal is earned. Setup shows the icon, shaded with a question mark when
 * the medal is not yet won, and chooses the requirement text by whether a tournament was given.
 */
using UnityEngine.UI;
using UnityEngine;
using BRIBEVEL;
using BRIBEVEL.Modules;

public class MedalRequirementWindow : GameScreen.Window
{
    #region Mark References

    [SerializeField]
    Text _medalRequirement;
    [SerializeField]
    LocalizationKey _winChallengekey;
    [SerializeField]
    LocalizationKey _finishTopTournament;
    [SerializeField]
    Image _icon;
    [SerializeField]
    Text _interrogation;
    [SerializeField]
    Material _inLineShadow;
    #endregion

    protected override void Awake()
    {
        base.Awake();
    }

    #region Public

    public void Setup(Sprite icon, bool won, TournamentData tournament = null, int minPosition = 0)
    {
        _icon.sprite = icon;
        _icon.material = won ? null : _inLineShadow;
        _interrogation.gameObject.SetActive(!won);

        if (tournament != null)
        {
            // With a tournament, the challenge text takes its title; otherwise the top-finish text
            // takes minPosition, so 3 fills the placeholder with 3.
            _medalRequirement.text = string.Format(_winChallengekey.GetLocalized(), tournament.Title);
        }
        else
        {
            _medalRequirement.text = string.Format(_finishTopTournament.GetLocalized(), minPosition);
        }
    }
    #endregion
}
