/*
 * Reads announcements from remote config, downloads their images into TextureDict, and can force
 * the mailbox's news tab open. UpdateMessage runs at Start and on every config change, starting
 * one download per uncached image URL. When the newest forced announcement's DisplayDate is later
 * than the ticks stored in PlayerPrefs and the user has fought a battle, ShowNewsWindow opens the
 * mailbox and records those ticks. GetAnnouncements returns only entries whose time window allows
 * them, and none while the config is disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BRIBEVEL.Modules;

public class AnnouncementController : MonoBehaviour
{
	public class Announcement
	{
		public DateTime?		StartDate;
		public DateTime?		EndDate;
		public DateTime			DisplayDate;
		public string			ImageUrl;
		public string			FacebookLink;
		public string			GenericLink;
		public bool				ForceDisplay;
		public Dictionary<string, string>	Title		= new Dictionary<string, string>();
		public Dictionary<string, string>	Content		= new Dictionary<string, string>();

		public bool CanShow()
		{
			// An announcement missing either date has no window and is always shown; otherwise
			// both bounds are exclusive.
			if(!StartDate.HasValue || !EndDate.HasValue)
			{
				return true;
			}

			return App.ServerTime.Ticks > StartDate.Value.Ticks && App.ServerTime.Ticks < EndDate.Value.Ticks;
		}

		public string GetTitle()
		{	
			string text = null;

			// Falls back to the "default" entry when the current language has none. Returns null
			// if neither exists or if Title is null.
			if(Title != null && !Title.TryGetValue(LocalizationManager.CurrentLanguage, out text))
			{
				Title.TryGetValue("default", out text);
			}

			return text;
		}

		public string GetContent()
		{
			string text = null;

			if(Content != null && !Content.TryGetValue(LocalizationManager.CurrentLanguage, out text))
			{
				Content.TryGetValue("default", out text);
			}

			return text;
		}
	}

	private class Config
	{
		public static readonly Config Default	= new Config();

		public bool				ForceDisplay;
		public bool				Enabled;
		public List<Announcement>	Announcements		= new List<Announcement>();
	}

	[SerializeField] private MailboxWindow	_mailbox;
	[SerializeField] private GameScreen.Window _hostessWindow;

	const string LastAnnouncementTicks = "LastAnnouncementTicks";

	public Dictionary<string,Texture2D> TextureDict = new Dictionary<string, Texture2D>();

	public IEnumerator GetTexture(string ImageUrl) {
		if(string.IsNullOrEmpty(ImageUrl)) { yield break; }
		WWW www = new WWW(ImageUrl);
		yield return www; 
		// Listeners receive the URL along with the texture, so each cell can ignore images meant
		// for another announcement.
		TextureDict[ImageUrl]	= www.texture;

		if (OnDownloadedTexture != null)
		{
			OnDownloadedTexture(ImageUrl, www.texture);
		}

	}

	public System.Action<string, Texture2D> OnDownloadedTexture;

	private static Config GetConfig()
	{
		return RemoteConfig.Get("AnnouncementController", Config.Default);
	}

	private void Start()
	{
		// Changed is reached through the type, so OnDestroy must remove this handler again.
		RemoteConfig.Changed += UpdateMessage;
		UpdateMessage();
	}

	private void OnDestroy()
	{
		RemoteConfig.Changed -= UpdateMessage;
		StopAllCoroutines();
	}

	private void UpdateMessage()
	{
		var config = GetConfig();

		if(!config.Enabled) { return; }

		var forcedTicks		= -1L;
		// Stops the same URL from starting two downloads within one pass; TextureDict covers URLs
		// whose download has already finished.
		var downloadSpinner	= new Dictionary<string, bool>();
		foreach(var news in GetAnnouncements()) {
			if(news.ImageUrl != null && !TextureDict.ContainsKey(news.ImageUrl)
			   && !downloadSpinner.ContainsKey(news.ImageUrl)) 
			{
				downloadSpinner[news.ImageUrl] = true;
				StartCoroutine(GetTexture(news.ImageUrl));
			}

			if (news.ForceDisplay)
			{
				// Keeps the latest DisplayDate among forced announcements. -1 means there are
				// none, and it never beats the stored value, which defaults to 0.
				forcedTicks = news.DisplayDate.Ticks > forcedTicks ? news.DisplayDate.Ticks : forcedTicks;
			}
		}

		var lastAnnouncementseen = Convert.ToInt64(PlayerPrefs.GetString(LastAnnouncementTicks, "0"));
		if(forcedTicks > lastAnnouncementseen && App.UserProfile != null)
		{
			if (App.UserProfile.Stats.Battles > 0)
			{
				StartCoroutine(ShowNewsWindow(forcedTicks));
			}
		}
	}

	IEnumerator ShowNewsWindow(long ticks)
	{
		yield return new WaitForSeconds(2f);

		while (_hostessWindow.Active)
		{
			yield return new WaitForEndOfFrame();
		}
		
		// Ticks are saved only once the mailbox is about to be appended, so a display cut short by
		// destroying this object is tried again on a later update.
		PlayerPrefs.SetString(LastAnnouncementTicks, "" + ticks);
		PlayerPrefs.Save();

		Analytics.WhatsNewForcedDisplay();

		_mailbox.SetInitialTab(MailboxWindow.Tab.News);
		Utils.FindTypeTag<GameScreen.ScreenManager>().AppendWindow(_mailbox);
	}
		
	public List<Announcement> GetAnnouncements()
	{
		var config = GetConfig();
		if(!config.Enabled) { return new List<Announcement>(); }
		return config.Announcements.Where(x => x.CanShow()).ToList();
	}
}
