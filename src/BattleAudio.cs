/*
 * Plays the battle's sound effects and blends the in-game mixer between four snapshots, depending
 * on whether the view is scoped and whether a shot was just fired. Start must run before any Play
 * method. It creates the two 2D sources that most of them use and looks up the snapshots by name.
 * Interface and pickup-style sounds share the created sources, while the flag, UAV and EMP sounds
 * go to sources assigned in the inspector. ToggleScope and TankFiredEffect only change two flags,
 * and UpdateSnapshots turns that pair into one full-weight snapshot.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

using Framework;


public class BattleAudio : MonoBehaviour
{
    [SerializeField]
    private AudioClipInfo _reloadCompletedClip;

    [SerializeField]
    private AudioClipInfo _pickUpItemClip;

    [SerializeField]
    private AudioClipInfo _buttonPressedClip;

    [SerializeField]
    private AudioClipInfo _countdownClip;

    [SerializeField]
    private AudioClipInfo _respawnClip;

    [SerializeField]
    private AudioClipInfo _popUpOpen;

    [SerializeField]
    private AudioClipInfo _closePopUp;

    [SerializeField]
    private AudioClipInfo _rewardClip;

    [SerializeField]
    private AudioClipInfo _coinsClip;

    [SerializeField]
    private AudioClipInfo _flagClip;

    [SerializeField]
    private AudioClipInfo _flagEnemyClip;   

    [SerializeField]
    private AudioLowPassFilter _scopeUpLowPass;
    
    [SerializeField]
    private AudioMixer _inGameMixer;   

    [SerializeField]
    private AudioSource _uavSource;

    [SerializeField]
    private AudioSource _empSource;
    [SerializeField]
    private AudioSource _flagSource;


    /// <summary>
    /// Both sources are created in Start and stay null until then; interface clicks and popups use
    /// the first, game events the second.
    /// </summary>
    private AudioSource _buttonPressAudioSource;
    private AudioSource _gameEventsAudioSource;


    /// <summary>
    /// Together these two flags select exactly one of the four snapshots below.
    /// </summary>
    private bool _scoped;
    private bool _firing;


    private AudioMixerSnapshot _snapshot;
    private AudioMixerSnapshot _fireSnapshot;
    private AudioMixerSnapshot _scopedSnapshot;
    private AudioMixerSnapshot _scopedFireSnapshot;



    private void Start()
    {        
        // spatialBlend 0 makes each created source fully 2D, so these sounds do not fade with the
        // listener's distance from this object.
        _buttonPressAudioSource = gameObject.CreateAudioSource(_buttonPressedClip.Clip, 1.0f, _buttonPressedClip.OutputAudioMixerGroup, false);
        _buttonPressAudioSource.spatialBlend = 0;

        _gameEventsAudioSource = gameObject.CreateAudioSource(_pickUpItemClip.Clip, 1.0f, _pickUpItemClip.OutputAudioMixerGroup, false);
        _gameEventsAudioSource.spatialBlend = 0;

        // These names must match snapshots defined in _inGameMixer.
        _snapshot = _inGameMixer.FindSnapshot("Snapshot");
        _scopedSnapshot = _inGameMixer.FindSnapshot("SnapshotScoped");        
        _fireSnapshot = _inGameMixer.FindSnapshot("SnapshotFire");
        _scopedFireSnapshot = _inGameMixer.FindSnapshot("SnapshotScopedFire");
    }


    public void PlayReloadSound()
    {
        _gameEventsAudioSource.PlayOneShot(_reloadCompletedClip);
    }


    public void PlayPickUpItem()
    {
        _gameEventsAudioSource.PlayOneShot(_pickUpItemClip);
    }


    public void PlayCountdownTime()
    {
        _gameEventsAudioSource.PlayOneShot(_countdownClip);
    }


    public void PlayRespawn()
    {
        _gameEventsAudioSource.PlayOneShot(_respawnClip);
    }


    public void PlayButtonPressed()
    {        
        _buttonPressAudioSource.PlayOneShot(_buttonPressedClip);
    }

    public void PlayPopUpOpen()
    {
        _buttonPressAudioSource.PlayOneShot(_popUpOpen);
    }

    public void PlayPopUpClose()
    {
        _buttonPressAudioSource.PlayOneShot(_closePopUp);
    }

    public void PlayRewardSound()
    {
        _gameEventsAudioSource.PlayOneShot(_rewardClip);
    }

    public void PlayCoinsSound()
    {
        _gameEventsAudioSource.PlayOneShot(_coinsClip);
    }

    /// <summary>
    /// true picks the own-team clip, false the enemy clip.
    /// </summary>
    public void PlayFlagSound(bool team)
    {
        _flagSource.PlayOneShot( team ? _flagClip : _flagEnemyClip);
    }


    public void PlayUavSound()
    {
        _uavSource.Play();
    }


    /// <summary>
    /// Unlike the one-shot methods, this starts or stops the EMP source's own assigned clip, so
    /// play=false cuts it off at once.
    /// </summary>
    public void PlayEmp(bool play)
    {
        if (play)
        {
            _empSource.Play();
        }
        else
        {
            _empSource.Stop();
        }
    }
    

    public void ToggleScope(bool scoped)
    {   
        _scoped = scoped;
        UpdateSnapshots();
    }

    /// <summary>
    /// Each call starts a separate half-second coroutine; the flag is set first because the
    /// coroutine's first UpdateSnapshots runs synchronously inside StartCoroutine.
    /// </summary>
    public void TankFiredEffect()
    {
        _firing = true;
        StartCoroutine(FireEffect());
    }

    private IEnumerator FireEffect()
    {
        float duration = 0.5f;

        UpdateSnapshots();
        yield return new WaitForSeconds(duration);

        _firing = false;
        UpdateSnapshots();
    }

    /// <summary>
    /// Weights follow the array order plain, scoped, fire, scoped+fire, and the transition time is
    /// 0, so the switch is instant; for example, scoped but not firing gives weights 0, 1, 0, 0.
    /// </summary>
    private void UpdateSnapshots()
    {
        if (_scoped && _firing)
        {   
            _inGameMixer.TransitionToSnapshots(new[] { _snapshot, _scopedSnapshot, _fireSnapshot, _scopedFireSnapshot }, new[] { 0f, 0f, 0f, 1f }, 0f);
        }
        else if (_scoped && !_firing)
        {
            _inGameMixer.TransitionToSnapshots(new[] { _snapshot, _scopedSnapshot, _fireSnapshot, _scopedFireSnapshot }, new[] { 0f, 1f, 0f, 0f }, 0f);
        }
        else if (!_scoped && _firing)
        {
            _inGameMixer.TransitionToSnapshots(new[] { _snapshot, _scopedSnapshot, _fireSnapshot, _scopedFireSnapshot }, new[] { 0f, 0f, 1f, 0f }, 0f);
        }
        else if (!_scoped && !_firing)
        {
            _inGameMixer.TransitionToSnapshots(new[] { _snapshot, _scopedSnapshot, _fireSnapshot, _scopedFireSnapshot }, new[] { 1f, 0f, 0f, 0f }, 0f);
        }
    }
}
