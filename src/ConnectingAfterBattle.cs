/*
 * Same connecting panel, but on step 1 it fills in the mode and map of the last battle when
 * PlayData has been set.
 */
using UnityEngine;

public class ConnectingAfterBattle : Connecting
{
    PlayData _lastBattlePlayData;
    public PlayData LastBattlePlayData
    {
        get { return _lastBattlePlayData; }
        set { _lastBattlePlayData = value; }
    }

    public override void Show(int step, bool showBg, bool silent)
    {
        base.Show(step, showBg, silent);

        int maxStepIndex = _stepMessages.Length - 1;
        int stepIndex = Mathf.Clamp(step - 1, 0, maxStepIndex);
        // Runs after base.Show and overwrites its label. The step-1 message is used as a format
        // string, with {0} as the mode title and {1} as the map name.
        if (_lastBattlePlayData && step == 1)
        {
            _messageLabel.text = string.Format(_stepMessages[stepIndex].GetLocalized(), _lastBattlePlayData.Mode.Title, _lastBattlePlayData.MapSceneData.Name);
        }
    }
}
