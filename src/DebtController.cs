/*
 * Appends the debt popup at most once per component lifetime, and only when at most one screen is
 * open and the profile reports debt.
 */
using System.Linq;
using UnityEngine;

public class DebtController : MonoBehaviour
{
    [SerializeField] DebtPopUpWindow _debtPopup;
    [SerializeField] GameScreen.ScreenManager _screenManager;

    bool _shown;

    public void Check()
    {
        if (!_shown && _screenManager.Screens.Count() <= 1 && App.UserProfile.HasDebt)
        {
            _screenManager.AppendWindow(_debtPopup);
            _shown = true;
        }
    }
}
