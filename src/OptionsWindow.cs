/*
 * Options screen that mirrors settings into toggles, language and region labels and quality
 * buttons, and writes user changes back. Awake sets up quality and the account id. Start fills the
 * toggles and only then sets _started, which lets the toggle handlers act. Region changes arrive
 * through App.ServerRegionUpdated and the id through App.ServerSyncDone, and OnDestroy
 * unsubscribes both.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using BRIBEVEL.Core;
using BRIBEVEL.Modules;
using LocalizationModule = BRIBEVEL.Modules.LocalizationModule;

public class OptionsWindow : GameScreen.Window
{
	// Public Vars
		public static string LocalizationLanguageString = "LocalizationLanguageString";

		/// <summary>
		/// Pairs a locale code with the name shown on the language label.
		/// </summary>
		[Serializable]
		public class Language
		{
			public string locale;
			public string language;
		}
		
	//Serialized Variables
		[SerializeField] private GameObject _panel3Toggle;
		[SerializeField] private GameObject _panel2Toggle;
		[SerializeField] private Toggle[] _audioToggleList;
		[SerializeField] private Toggle[] _musicToggleList;
		[SerializeField] private Toggle[] _vibrationToggleList;
		[SerializeField] private Toggle[] _mentionToggleList;
		[SerializeField] private Text _versionLabel;
		[SerializeField] private Text _language;
		[SerializeField] private Text _serverLabel;
		[SerializeField] private Button _serverButton;
		
		[SerializeField] private LanguageSelectWindow _languageWindow;
		[SerializeField] private RegionSelectWindow _regionWindow;
		[SerializeField] private GameScreen.Window _restoreInfoWindow;

		[SerializeField] private List<Language> _languages;
		[SerializeField] private GameObject _qualityGroup;
		[SerializeField] private Button _lowQualityButton;
		[SerializeField] private Button _mediumQualityButton;
		[SerializeField] private Button _highQualityButton;
		[SerializeField] private Button _ultraQualityButton;
		[SerializeField] private RectTransform _content;
		[SerializeField] private Text _idText;
		
		[SerializeField] private LocalizationKey _languageKey;
		[SerializeField] private LocalizationKey _serverKey;
		
	// Private Vars
		private Language _currentLanguage;
		private bool _started;
		
		/// <summary>
		/// _selectedLevel is the level applied now. _originalLevel is the one read in Awake, which
		/// RestoreQuality returns to.
		/// </summary>
		private int _selectedLevel;
		private int _originalLevel;

	// Methods
		protected override void Awake()
		{
			base.Awake();
			
			_originalLevel = App.Quality.CurrentLevelNumber;
			_selectedLevel = App.Quality.CurrentLevelNumber;

			// Quality buttons appear in the macOS or Windows editor and on Android; on other
			// platforms the group is hidden.
			bool editorQualityButtons = Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.Android;
			SetupQualityButtons();
			_qualityGroup.SetActive(editorQualityButtons);

            // Subscribed first, then called at once when a profile already exists, so the id
            // appears whether or not the sync has finished.
            App.ServerSyncDone += RegisterEvents;
            if (Framework.Singleton<App>.IsValid && App.UserProfile != null)
			{
                RegisterEvents();
            }

			// With isRtl fixed at false, panel 2 is shown and panel 3 hidden.
			bool isRtl = false;
			_panel2Toggle.SetActive(!isRtl);
			_panel3Toggle.SetActive(isRtl);
		}

        private void RegisterEvents()
        {
            _idText.text = App.KeychainToShow();
        }

        private new void OnDestroy()
		{
            if (Framework.Singleton<App>.IsValid)
            {
                App.ServerSyncDone -= RegisterEvents;
                App.ServerRegionUpdated -= OnServerRegionChange;
            }
		}

		void Start()
        {
			// Setting isOn raises each toggle's value-changed event. _started is still false here,
			// so the Set handlers return early instead of writing the same values back.
			foreach(Toggle toggle in _musicToggleList)
			{
				toggle.isOn = App.MusicEnabled;
			}

			foreach (Toggle toggle in _audioToggleList)
            {
                toggle.isOn = App.AudioEnabled;
            }

            foreach (Toggle toggle in _vibrationToggleList)
            {
                toggle.isOn = GameSettings.VibrationEnabled;
            }

			foreach (Toggle toggle in _mentionToggleList)
			{
				toggle.isOn = !App.NotificationManager.MentionOptOut;
			}

			_versionLabel.text = "v" + BuildInfo.AppVersion + "(" + BuildInfo.BuildNumber + ")";
			
			Debug.Log(LocalizationManager.CurrentLanguage);
			// Matched by a locale that contains the current language name. The first match wins.
			_currentLanguage = _languages.Find(x => x.locale.Contains(LocalizationManager.CurrentLanguage));
			_language.text = _languageKey.GetLocalized() + ": " + _currentLanguage.language;
			
			OnServerRegionChange();
			App.ServerRegionUpdated += OnServerRegionChange;
			
			ChooseLanguage();
			
			_started = true;
		}

		private void OnServerRegionChange()
		{
			if (App.ServerRegion == null)
			{
				_serverButton.gameObject.SetActive(false);
			}
			else
			{
				string region = App.ServerRegion.Region;
                
				// The raw region code is kept when no common localization entry matches it.
				foreach (LocalizedTextsCommon.RegionLocalizationKey localizationKey in App.GetCommonLocalizedTexts().Regions)
				{
					if (localizationKey.region == region)
					{
						region = localizationKey.key.GetLocalized();
						break;
					}
				}
				
				_serverLabel.text = _serverKey.GetLocalized() + ": " + region;
				// The button is shown only when a region is known and App.CanShowRegionSelector
				// allows it.
				_serverButton.gameObject.SetActive(App.CanShowRegionSelector);
				_regionWindow.FillRegions(App.AvailableRegions);
			}
		}

		public void SetAudioToggle(bool value)
        {
					
			if (!_started)
				return;
			
			foreach(Toggle toggle in _musicToggleList)
			{
				// Music toggles stay usable only while audio is on.
				toggle.interactable = value;
			}
			
			App.AudioEnabled = value;
        }

        public void SetMusicToggle(bool value)
        {
			if (!_started)
                return;
			
			App.MusicEnabled = value;
        }
		
		public void SetVibrationToggle(bool value)
		{
			if (!_started)
				return;
			
			GameSettings.VibrationEnabled = value;
		}

        public void SetChatMention(bool value)
        {
            if (!_started)
                return;

            App.NotificationManager.MentionOptOut = !value;
        }
		
        public void RestorePurchases()
        {
            App.RestorePurchases();


        }
		
		// Language
		private void ChooseLanguage()
		{
            _languageWindow.FillLanguages(_languages);

		}

		public void SetLanguageTo(Language language)
		{
			_currentLanguage = language;
			_language.text =  _languageKey.GetLocalized() + ": " + _currentLanguage.language;
			// Takes the first language in the localization data whose name contains the chosen
			// locale and saves it under LocalizationLanguageString. It then reloads the menus at
			// the garage screen so texts use the new language.
			string newLanguage = LocalizationModule.LocalizationData.Data.Languages.Find(x => x.Contains(_currentLanguage.locale));		
			LocalizationManager.SetPreferredLanguage(newLanguage);			
			PlayerPrefs.SetString(LocalizationLanguageString, newLanguage);
			App.GotoMenus(App.MenusScreen.Garage, true);
		}
		
		// Quality
        public void SetQualityTo(int quality)
        {
			// The level is applied at once but saved five seconds later through Invoke by method
			// name, so renaming SaveQuality stops the save. Each pending save writes whatever
			// _selectedLevel holds when it fires.
			_selectedLevel = quality;
            SetupQualityButtons();
			
            App.Quality.SetQuality(_selectedLevel);
			Invoke("SaveQuality", 5);			
        }

		public void ShowCustomerSupport()
		{
			CustomerSupport.Show("OptionsWindow");
		}
		
		private void SetupQualityButtons()
		{
			// The button for the current level (0 low to 3 ultra) is disabled so that level cannot
			// be picked again.
			_lowQualityButton.interactable = _selectedLevel != 0;
			_mediumQualityButton.interactable = _selectedLevel != 1;
			_highQualityButton.interactable = _selectedLevel != 2;
			_ultraQualityButton.interactable = _selectedLevel != 3;
		}
		
		public void SaveQuality()
		{
			App.Quality.SetPersistentQuality(_selectedLevel);
		}
		
		public void RestoreQuality()
		{
			// Goes through SetQualityTo, so the original level is also saved after five seconds.
			SetQualityTo(_originalLevel);
		}
}
