/*
 * Relays bank instantiate, destroy and finish-open calls to the assigned PiggyBankWindow, and
 * plays the piggy reward sound when the bank is instantiated.
 */
using UnityEngine;
using BRIBEVEL.Modules;

public class PiggyBankOpenReward : MonoBehaviour
{
    [SerializeField] private PiggyBankWindow _window;
    [SerializeField] private GarageAudio _garageAudio;

    public void InstantiateBank()
    {
        _window.InstantiateBank();
        _garageAudio.PlayPiggyReward();
    }

    public void DestroyBank()
    {
        _window.DestroyBank();
    }

    public void FinishBankOpen()
    {
        _window.FinishBankOpen();
    }
}
