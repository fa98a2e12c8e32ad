/*
 * Finish tells the battle results window which reward window has ended, checking _level, then
 * _rank, then _chest, so only the first true flag is used and none set does nothing; PlaySound
 * raises _soundEvent.
 */
using UnityEngine;
using Framework; using BRIBEVEL.Modules;

public class LevelUpReward : MonoBehaviour
{
    [SerializeField] private BattleResultsWindow _battleResultsWindow;
    [SerializeField] private UnityEngine.Events.UnityEvent _soundEvent;

    [SerializeField] private bool _level;
    [SerializeField] private bool _rank;
    [SerializeField] private bool _chest;

    public void Finish()
    {
        if (_level)
            _battleResultsWindow.FinishLevelUpWindow();
        else if(_rank)
            _battleResultsWindow.FinishRankUpWindow();
        else if(_chest)
            _battleResultsWindow.FinishChestWindow();
    }

    public void PlaySound()
    {
        _soundEvent.Invoke();
    }
}
