/*
 * Keeps the vibration setting. A value the player has stored in PlayerPrefs wins; until one
 * exists, the default comes from the remote "GameSettings" config, with a local default of true.
 * Awake loads it, subscribes to remote config changes and applies the remote default right away,
 * and OnDestroy unsubscribes.
 */
using UnityEngine;
using BRIBEVEL;
using BRIBEVEL.Modules;

public class GameSettings : AutoCreateManager<GameSettings> {
    private class Config {
        public static readonly Config Default = new Config();
        public bool HapticFeebackDefault = true;
    }

    bool _vibrationEnabled;

    const string kVibrationEnabled = "VibrationEnabled";
    
    bool _VibrationEnabledInternal {
        get {
            return _vibrationEnabled;
        }
        set {
            _vibrationEnabled = value;
            // Once saved, the key exists, so later remote config changes no longer override the
            // player's choice.
            PlayerPrefs.SetInt(kVibrationEnabled, _vibrationEnabled ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
    public static bool VibrationEnabled {
        get {
            return Instance._VibrationEnabledInternal;
        }
        set {
            Instance._VibrationEnabledInternal = value;
        }
    }

    void Awake() {
        _vibrationEnabled = PlayerPrefs.GetInt(kVibrationEnabled, Config.Default.HapticFeebackDefault ? 1 : 0) == 1;
        RemoteConfig.Changed += UpdateSettings;
        UpdateSettings();
        base.Awake();
    }

    void OnDestroy() {
        RemoteConfig.Changed -= UpdateSettings;
        base.OnDestroy();
    }

    static Config GetConfig() {
        return RemoteConfig.Get<Config>("GameSettings", Config.Default);
    }

    void UpdateSettings() {
        if (!PlayerPrefs.HasKey(kVibrationEnabled)) {
            _vibrationEnabled = GetConfig().HapticFeebackDefault;
        }
    }
}
