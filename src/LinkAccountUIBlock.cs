using GameScreen;
using HandlerResponses;
using UnityEngine;

/// <summary>
/// Options-screen block of one link platform: the link button while the platform is not logged in,
/// and the account-found window when the social id already has another account, whose confirm
/// button loads that account.
/// </summary>
public abstract class LinkAccountUIBlock<T> : MonoBehaviour where T : LinkAccountBase<T>
{
	[SerializeField]
	private GameObject _linkButton;

	[SerializeField]
	private LinkAccountFoundWindow _accountFoundWindow;

	private AccountLinkData _foundAccount;

	public abstract LinkAccountBase<T> GetLinkPlatform();

	private void OnEnable()
	{
		var platform = GetLinkPlatform();
		platform.AccountFound += OnAccountFound;
		_linkButton.SetActive(platform.Platform != null && !platform.Platform.localUser.authenticated);
	}

	private void OnDisable()
	{
		var platform = GetLinkPlatform();
		if (platform != null)
		{
			platform.AccountFound -= OnAccountFound;
		}
	}

	public void Link()
	{
		GetLinkPlatform().Link();
	}

	public void LoadFoundAccount()
	{
		if (_foundAccount != null)
		{
			App.SetCurrentPlayer(_foundAccount.userId);
			_foundAccount = null;
		}
	}

	private void OnAccountFound(AccountLinkData account)
	{
		_foundAccount = account;
		_linkButton.SetActive(false);
		_accountFoundWindow.Setup(account.publicId);
		Utils.FindTypeTag<ScreenManager>().AppendWindow(_accountFoundWindow);
	}
}
