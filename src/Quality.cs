/*
 * Chooses a graphics quality level and copies the matching serialized Level into runtime settings.
 * If there is no saved choice, the level comes from the device's GPU and model names on Android.
 * Awake picks and applies the level. Update then polls the engine's quality index every frame and,
 * when it differs, reapplies the level and raises LevelChanged, so a change made by any caller is
 * picked up. ApplyLevel copies the Level's flags, caps shader LODs and sets the frame rate, then
 * applies per-device overrides last so they take precedence.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

using UnityEngine.PostProcessing;

public class Quality : MonoBehaviour
{
	/// <summary>
	/// One entry per quality level. The list position must equal the engine's quality index,
	/// because CurrentLevel looks entries up by that number.
	/// </summary>
	[Serializable]
	public class Level
	{
		/// <summary>
		/// Pairs a shader with the maximum LOD it is capped to while this level is active.
		/// </summary>
		[Serializable]
		public class ShaderLod
		{
			[SerializeField]
			private Shader _shader;

			[SerializeField]
			private int _lod;

			public Shader Shader { get { return _shader; } }
			public int Lod { get { return _lod; } }
		}

		[SerializeField]
		private bool _audioDsp;

		[SerializeField]
		private bool _audioAmbient;

		[SerializeField]
		private bool _levelFog;

		[SerializeField]
		private bool _unloadAssetsFirstOnLoading;

		[SerializeField]
		private int _targetFrameRate;

		[SerializeField]
		private ShaderLod[] _shaderLods;

		[SerializeField]
		private bool _disableRenderEffects;

		[SerializeField]
		private PostProcessingProfile _postProcessingProfile;

		public bool AudioDsp { get { return _audioDsp; } }
		public bool AudioAmbient { get { return _audioAmbient; } }
		public bool LevelFog { get { return _levelFog; } }
		public bool UnloadAssetsFirstOnLoading { get { return _unloadAssetsFirstOnLoading; } }
		public int TargetFrameRate { get { return _targetFrameRate; } }
		public ShaderLod[] ShaderLods { get { return _shaderLods; } }
		public bool DisableRenderEffects { get { return _disableRenderEffects; } }
                public PostProcessingProfile PostProcessingProfile { get { return _postProcessingProfile; } }
	}

	/// <summary>
	/// Indexed directly by the engine's quality level, so it needs an entry for every index in use;
	/// a shorter list makes CurrentLevel throw.
	/// </summary>
	[SerializeField]
	private List<Level> _levels;
	/// <summary>
	/// The last quality index that was applied; Update compares it with the engine's value to
	/// detect changes.
	/// </summary>
	private int _level;

	/// <summary>
	/// Runtime copies of the active Level's values, which PerDeviceOverride can change after they
	/// are copied.
	/// </summary>
	private bool _audioDsp;
	private bool _audioAmbient;
	private bool _levelFog;
	private bool _unloadAssetsFirstOnLoading;
	private int _targetFrameRate;
	private bool _disableRenderEffects;

	/// <summary>
	/// Raised from Update the frame after the engine's index changes, including after SetQuality or
	/// SetPersistentQuality. It is not raised for the level applied in Awake.
	/// </summary>
	public event Action LevelChanged;

	private void Awake()
	{
		// Runs before the level is read, so _level holds the chosen value; setting _level here
		// also stops the first Update from raising LevelChanged.
		AutoSetLevel();
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		_level = QualitySettings.GetQualityLevel();
		ApplyLevel();
	}

	private static Dictionary<string, int> _nameLevelDic = new Dictionary<string, int>()
	{
		//hight
		{"Adreno (TM) 530", 3},
		{"Adreno (TM) 506", 3},
		{"Adreno (TM) 540", 3},
		{"Mali-T880 MP12", 3},
		{"Mali-T880", 3},
		{"Mali-G71 MP20",3},

		//medium
		{"Adreno (TM) 330", 2},
		{"Adreno (TM) 420",2 },
		{"Adreno (TM) 430",2 },
		{"PowerVR SGX 543",2 },
		{"PowerVR SGX 540",2 },
		{"ULP GeForce 2",2 },
		{"Mali-T760",2 },
		{"Adreno 540",2},
		{"Mali-G71",2},
		{"Mali-T760 MP6",2},

		//low
		{"Adreno (TM) 320", 1},
		{"Mali-400 MP", 1},
		{"Adreno (TM) 220", 1},
		{"Adreno (TM) 305", 1},
		{"ULP GeForce", 1},
		{"NVIDIA Tegra", 1},
	};

	private static Dictionary<string, int> _deviceLevelDic = new Dictionary<string, int>()
	{
		//high
		{"HTC HTC One", 2},

		//medium
		{"asus Nexus 7", 1},
		{"samsung SAMSUNG-SGH-I337", 1},
		{"motorola DROID RAZR HD", 1},

		//low
		{"motorola DROID RAZR", 0},
		{"samsung SAMSUNG-SGH-I727", 0},
		{"samsung GT-P3113",0},
		{"samsung GT-P5113",0},
		{"samsung GT-P7500",0},
		{"samsung GT-P5210",0},
		{"samsung SM-T210R",0},
		{"samsung SM-T310",0},
		
	};

	private void AutoSetLevel()
	{
		// Ask for quality string from PlayerPrefs
		if (PlayerPrefs.HasKey("QualityOptions"))
		{
			QualitySettings.SetQualityLevel(PlayerPrefs.GetInt("QualityOptions"));
		}
		else
		{
			// It is the first time and quality is not yet set

			switch (Application.platform) {
				// On iPhone players the engine's current level is left unchanged.
				case RuntimePlatform.IPhonePlayer:
					break;
				case RuntimePlatform.Android:
					//automatic configure quality for android
					//  Check device integrated graphics
					switch (SystemInfo.graphicsDeviceName)
					{
						case "Adreno (TM) 530":
						case "Adreno (TM) 506":
						case "Adreno (TM) 540":
						case "Mali-T880 MP12":
						case "Mali-T880":
						case "Mali-G71 MP20":
							QualitySettings.SetQualityLevel(3, true);
							break;

						case "Adreno (TM) 330":
						case "Adreno (TM) 420":
						case "Adreno (TM) 430":
						case "PowerVR SGX 543":
						case "PowerVR SGX 540":
						case "ULP GeForce 2":
						case "Mali-T760":
						case "Adreno 540":
						case "Mali-G71":
						case "Mali-T760 MP6":
							QualitySettings.SetQualityLevel(2, true);
							break;

						case "Adreno (TM) 320":
						case "Mali-400 MP":
						case "Adreno (TM) 220":
						case "Adreno (TM) 305":
						case "ULP GeForce":
						case "NVIDIA Tegra":
							QualitySettings.SetQualityLevel(1, true);
							break;

						default:
							QualitySettings.SetQualityLevel(0, true);
							break;
					}

					//hand done overrides
					switch (SystemInfo.deviceModel) {
						//high
						case "HTC HTC One":
							QualitySettings.SetQualityLevel(2, true);
							break;

						//medium
						case "asus Nexus 7":
						case "samsung SAMSUNG-SGH-I337":
						case "motorola DROID RAZR HD":
							QualitySettings.SetQualityLevel(1, true);
							break;

						//low
						case "motorola DROID RAZR":
						case "samsung SAMSUNG-SGH-I727":
						case "samsung GT-P3113":
						case "samsung GT-P5113":
						case "samsung GT-P7500":
						case "samsung GT-P5210":
						case "samsung SM-T210R":
						case "samsung SM-T310":
							QualitySettings.SetQualityLevel(0, true);
							break;
					}

					//high
					if (SystemInfo.deviceModel.Contains ("SM-G950")) {
						QualitySettings.SetQualityLevel(3, true);
					}
					//high
					if (SystemInfo.deviceModel.Contains ("SM-G955")) {
						QualitySettings.SetQualityLevel(3, true);
					}
					//medium
					if (SystemInfo.deviceModel.Contains ("SM-G900")) {
						QualitySettings.SetQualityLevel(2, true);
					}
					//low
					if (SystemInfo.deviceModel.Contains ("samsung GT-I95")) {
						QualitySettings.SetQualityLevel(1, true);
					}
					//med
					if (SystemInfo.deviceModel.Contains ("samsung GT-I93")) {
						QualitySettings.SetQualityLevel(2, true);
					}
					//high
					if (SystemInfo.deviceModel.Contains ("Nexus 5X") || SystemInfo.deviceModel.Contains ("Bullhead") 
						|| SystemInfo.deviceModel.Contains ("H790") || SystemInfo.deviceModel.Contains ("H791")) {
						QualitySettings.SetQualityLevel(2, true);
					}
					//ultra
					if (SystemInfo.deviceModel.Contains ("Nexus 6P") || SystemInfo.deviceModel.Contains ("Angler") 
						|| SystemInfo.deviceModel.Contains ("H1511") || SystemInfo.deviceModel.Contains ("SM-G925T") 
						|| SystemInfo.deviceModel.Contains ("H1512")) {
						QualitySettings.SetQualityLevel(3, true);
					}
                
					break;
				// Any other platform, including editor and desktop players, gets level 3.
				default: 
					QualitySettings.SetQualityLevel(3, true);
					break;
			}
		}
	}

	/// <summary>
	/// Called at the end of ApplyLevel, so for this one model it overrides the DisableRenderEffects
	/// value just copied from the Level.
	/// </summary>
	private void PerDeviceOverride()
	{
		switch (SystemInfo.deviceModel)
		{
			case "samsung GT-I9500":
				DisableRenderEffects = true;
				break;
		}
	}

	/// <summary>
	/// Saves even when the level is unchanged. It applies the level at once but leaves _level
	/// alone, so the next Update sees a difference, reapplies the level and raises LevelChanged.
	/// </summary>
	public void SetPersistentQuality(int level)
	{
		PlayerPrefs.SetInt("QualityOptions", level);
		PlayerPrefs.Save();
		if (_level != level) {
			QualitySettings.SetQualityLevel(level, true);
			ApplyLevel();
		}
	}

	/// <summary>
	/// Not saved, so the next launch detects again or uses the stored choice; Update applies this
	/// level on the following frame.
	/// </summary>
	public void SetQuality(int level)
	{
		QualitySettings.SetQualityLevel(level, true);
	}

	private void Update()
	{
		// Polling catches quality changes made by any caller, not only the methods here.
		var currentLevel = QualitySettings.GetQualityLevel();
		if (_level != currentLevel)
		{
			_level = currentLevel;
			ApplyLevel();
			if (LevelChanged != null) LevelChanged();
		}
	}

	private void ApplyLevel()
	{
		AudioDsp = CurrentLevel.AudioDsp;
		AudioAmbient = CurrentLevel.AudioAmbient;
		LevelFog = CurrentLevel.LevelFog;
		TargetFrameRate = CurrentLevel.TargetFrameRate;
		UnloadAssetsFirstOnLoading = CurrentLevel.UnloadAssetsFirstOnLoading;
		DisableRenderEffects = CurrentLevel.DisableRenderEffects;
		// ShaderLods must not be null. Shaders that this level does not list keep whatever maximum
		// LOD an earlier level gave them.
		foreach (var shaderLod in CurrentLevel.ShaderLods)
		{
			shaderLod.Shader.maximumLOD = shaderLod.Lod;
		}
		PerDeviceOverride();
		Debug.Log("Quality applied: " + QualitySettings.names[_level]);
	}

	/// <summary>
	/// Throws if _levels has no entry at the current index.
	/// </summary>
	public Level CurrentLevel { get { return _levels[_level]; } }
	  
	public int CurrentLevelNumber { get { return _level; } }

	public bool AudioDsp { get { return _audioDsp; } set { _audioDsp = value; } }
	public bool AudioAmbient { get { return _audioAmbient; } set { _audioAmbient = value; } }
	public bool LevelFog { get { return _levelFog; } set { _levelFog = value; } }
	public bool UnloadAssetsFirstOnLoading { get { return _unloadAssetsFirstOnLoading; } set { _unloadAssetsFirstOnLoading = value; } }
	/// <summary>
	/// Also writes Application.targetFrameRate, so the value set in ApplyLevel takes effect at
	/// once.
	/// </summary>
	public int TargetFrameRate { get { return _targetFrameRate; } set { _targetFrameRate = value; Application.targetFrameRate = _targetFrameRate; } }
	public bool DisableRenderEffects { get { return _disableRenderEffects; } set { _disableRenderEffects = value; } }
}
