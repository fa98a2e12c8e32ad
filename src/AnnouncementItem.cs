/*
 * Fills one scroller cell from an announcement: title, local display date, content, link buttons
 * and image. The image comes from the controller's TextureDict when already downloaded. Otherwise
 * the cell subscribes to OnDownloadedTexture, and UpdateImage sets the image once the matching URL
 * arrives, then unsubscribes.
 */
using EnhancedUI.EnhancedScroller;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class AnnouncementItem : EnhancedScrollerCellView
{
	[SerializeField] private Text		_title;
	[SerializeField] private Text		_date;
	[SerializeField] private Image		_img;
	[SerializeField] private Text		_content;
	[SerializeField] private Button		_fbLinkButton;
	[SerializeField] private Button		_genericLinkButton;

	[SerializeField] private Sprite		_defaultSprite;
	[SerializeField] private AnnouncementController _announcementController;

	string _imageUrl;

	public void UpdateImage(string ImageUrl, Texture2D texture)
	{
		// Cells are reused, so a download for any URL other than the one last passed to Setup is
		// ignored.
		if (_imageUrl != ImageUrl) { return; }

		Texture2D tex	= texture;
		_img.sprite		= Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));

		_announcementController.OnDownloadedTexture -= UpdateImage;
	}

	/// <summary>
	/// Removes the subscription in case the image never arrived before the cell was destroyed.
	/// </summary>
	void OnDestroy()
	{
		_announcementController.OnDownloadedTexture -= UpdateImage;
	}

	public void Setup(AnnouncementController.Announcement announcement)
	{
		_title.text			= announcement.GetTitle();

		_imageUrl			= announcement.ImageUrl;

		if(string.IsNullOrEmpty(announcement.ImageUrl)) {
			_img.sprite			= _defaultSprite;
		} else if(_announcementController.TextureDict.ContainsKey(announcement.ImageUrl)) {
			Texture2D tex		= _announcementController.TextureDict[announcement.ImageUrl];
			_img.sprite			= Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		} else { //load 
			_announcementController.OnDownloadedTexture += UpdateImage;
		}

		// English and both Chinese variants get month-first dates; every other language gets
		// day-first dates.
		var dateFormat	= "dd/MM/yyyy";
		if(LocalizationManager.CurrentLanguage == "en" || LocalizationManager.CurrentLanguage == "zh-CN" || LocalizationManager.CurrentLanguage == "zh-TW") {
			dateFormat	= "MM/dd/yyyy";
		}
		_date.text			= announcement.DisplayDate.ToLocalTime().ToString(dateFormat);
		_content.text		= announcement.GetContent();

		if (string.IsNullOrEmpty(announcement.FacebookLink))
		{
			_fbLinkButton.gameObject.SetActive(false);
		}
		else
		{
			_fbLinkButton.gameObject.SetActive(true);
			// Listeners are cleared first, because a reused cell would otherwise keep opening the
			// previous announcement's link.
			_fbLinkButton.onClick.RemoveAllListeners();
			_fbLinkButton.onClick.AddListener(() =>
			{
				Debug.Log("Generic Button Click");
				Application.OpenURL(announcement.FacebookLink);
			});
		}

		if (string.IsNullOrEmpty(announcement.GenericLink))
		{
			_genericLinkButton.gameObject.SetActive(false);
		}
		else
		{
			_genericLinkButton.gameObject.SetActive(true);
			_genericLinkButton.onClick.RemoveAllListeners();
			_genericLinkButton.onClick.AddListener(() =>
				{
					Application.OpenURL(announcement.GenericLink);
				});
		}
	}
}
