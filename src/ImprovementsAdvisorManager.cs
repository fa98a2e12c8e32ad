/*
 * Chooses an advice popup to show before a battle. TankAdvisor supplies the advice, the window
 * registered for its type receives the suggestion if it is IAdvisable, and the screen manager
 * appends that window. The after-battle path, run when the garage menu loads, returns false
 * without showing anything.
 */
using System.Collections.Generic;
using UnityEngine;

public class ImprovementsAdvisorManager : MonoBehaviour
{
    [SerializeField]
    private GameScreen.ScreenManager _screenManager;

    [SerializeField]
    private List<PopupWrapper> _beforeBattleWindows;

    [SerializeField]
    private List<PopupWrapper> _afterBattleWindows;

    [System.Serializable]
    public class PopupWrapper
    {
        public AdviseType Type;
        public GameScreen.Window Window;
    }

    /// <summary>
    /// Returns false when there is no advice, no window is listed for the advice type or the listed
    /// window is null. Otherwise it shows the first matching window and returns true.
    /// </summary>
    private bool AdviseInternal(List<PopupWrapper> list, OutFunc<TankAdvisor.AdviseWrapper> advise)
    {
        TankAdvisor.AdviseWrapper wrapper;
        if (advise(out wrapper))
        {
            var index = list.FindIndex(w => w.Type == wrapper.Type);

            if (index == -1 || list[index].Window == null)
                return false;

            if (list[index].Window is IAdvisable)
            {
                (list[index].Window as IAdvisable).TakeAdvise(wrapper.Suggestion);
            }

            _screenManager.AppendWindow(list[index].Window);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Lets a method with one out parameter, such as TankAdvisor.AdviseBeforeBattle, be passed in
    /// as the advice source.
    /// </summary>
    delegate bool OutFunc<T>(out T a);

    void Awake()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.MenusLoaded += OnMenusLoaded;
        }
    }

    void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.MenusLoaded -= OnMenusLoaded;
        }
    }

    public bool AdviseBeforeBattle()
    {
        return AdviseInternal(_beforeBattleWindows, TankAdvisor.AdviseBeforeBattle);
    }

    private bool AdviseAfterBattle()
    {
        return false;
    }

    private void OnMenusLoaded(App.MenusScreen menu)
    {
        if (menu == App.MenusScreen.Garage)
        {
            AdviseAfterBattle();
        }
    }
}
