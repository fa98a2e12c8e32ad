/*
 * Forwards its public call to the linked battle audio's UAV sound.
 */
using UnityEngine;

public class UavAudio : MonoBehaviour
{
    [SerializeField] private BattleAudio _battleAudio;

    public void PlayUavSound()
    {
        _battleAudio.PlayUavSound();
    }
}
