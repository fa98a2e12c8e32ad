/*
 * Plays menu and garage sound effects through one AudioSource that Awake creates on this object.
 * It is built with the battle button's clip and mixer group. Each public method passes one
 * serialized clip to PlayOneShot on that source, so it can be wired to a button or UI event.
 */
using UnityEngine;
using Framework;

public class GarageAudio : MonoBehaviour {
	/// <summary>
	/// Each clip field here pairs with one Play method below and is assigned in the Inspector.
	/// </summary>
	[SerializeField] AudioClipInfo _tabsAndJoinButtons;
	[SerializeField] AudioClipInfo _backButton;
	[SerializeField] AudioClipInfo _battleButton;
	[SerializeField] AudioClipInfo _bottomBarButtons;
	[SerializeField] AudioClipInfo _coinsBuySpendButton;
	[SerializeField] AudioClipInfo _diamondsBuySpendButton;
	[SerializeField] AudioClipInfo _sideBarButtons;
	[SerializeField] AudioClipInfo _openSideBar;
	[SerializeField] AudioClipInfo _popUpOpen;
	[SerializeField] AudioClipInfo _backWithoutAnimation;
	[SerializeField] AudioClipInfo _scrollLists;
	[SerializeField] AudioClipInfo _openStore;
	[SerializeField] AudioClipInfo _selectTank;
	[SerializeField] AudioClipInfo _selectUpgrade;
	[SerializeField] AudioClipInfo _claimUpgrade;
	[SerializeField] AudioClipInfo _rewardClip;

	[SerializeField] AudioClipInfo _piggyReward; 
	[SerializeField] AudioClipInfo _medalReward; 

	AudioSource _buttonPressAudioSource;
	AudioSource _loopingAudioSource;

	void Awake() {
		// Every Play method uses this source, so none may be called before Awake has run.
		_buttonPressAudioSource = gameObject.CreateAudioSource(_battleButton.Clip, 1f, _battleButton.OutputAudioMixerGroup, false);
		// A spatialBlend of 0 makes the source fully 2D, so volume doesn't depend on where the
		// listener is.
		_buttonPressAudioSource.spatialBlend = 0f;
	}

	public void PlayTabsAndJoinButtons() {
		_buttonPressAudioSource.PlayOneShot(_tabsAndJoinButtons);
	}

	public void PlayBackButton() {
		_buttonPressAudioSource.PlayOneShot(_backButton);
	}

	public void PlayBattleButtonSound() {
		_buttonPressAudioSource.PlayOneShot(_battleButton);
	}

	public void PlayBottomBarButtons() {
		_buttonPressAudioSource.PlayOneShot(_bottomBarButtons);
	}

	public void PlayCoinsBuySpendButton() {
		_buttonPressAudioSource.PlayOneShot(_coinsBuySpendButton);
	}

	public void PlayDiamondsBuySpendButton() {
		_buttonPressAudioSource.PlayOneShot(_diamondsBuySpendButton);
	}

	public void PlaySideBarButtons() {
		_buttonPressAudioSource.PlayOneShot(_sideBarButtons);
	}

	public void PlayOpenSideBar() {
		_buttonPressAudioSource.PlayOneShot(_openSideBar);
	}

	public void PlayPopUpOpen() {
		_buttonPressAudioSource.PlayOneShot(_popUpOpen);
	}

	public void PlayBackWithoutAnimation() {
		_buttonPressAudioSource.PlayOneShot(_backWithoutAnimation);
	}

	public void PlayScrollLists() {
		_buttonPressAudioSource.PlayOneShot(_scrollLists);
	}

	public void PlayOpenStore() {
		_buttonPressAudioSource.PlayOneShot(_openStore);
	}

	public void PlaySelectTank() {
		_buttonPressAudioSource.PlayOneShot(_selectTank);
	}

	public void PlaySelectUpgrade() {
		_buttonPressAudioSource.PlayOneShot(_selectUpgrade);
	}
	public void PlayClaimUpgrade() {
		_buttonPressAudioSource.PlayOneShot(_claimUpgrade);
	}

	public void PlayRewardSound() {
		_buttonPressAudioSource.PlayOneShot(_rewardClip);
	}

	public void PlayPiggyReward() {
		_buttonPressAudioSource.PlayOneShot(_piggyReward);
	}

	public void PlayeMedalRewardSound() {
		_buttonPressAudioSource.PlayOneShot(_medalReward);
	}
}
