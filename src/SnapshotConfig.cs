/*
 * Screenshot switches: ScreenshotEnabled reads the remote "Screenshot" config, falling back to
 * Config.Default, whose flags are false. PlayedEnoughBattles needs more than six battles.
 */
using BRIBEVEL.Modules;

public class SnapshotConfig {
    class Config {
        public static readonly Config Default = new Config();
        public bool Enabled;
        public bool IOSArEnabled;
    }

    static Config GetConfig() {
        return RemoteConfig.Get<Config>("Screenshot", Config.Default);
    }

    public static bool PlayedEnoughBattles { get { return App.UserProfile.Stats.Battles > 6; } }

    public static bool ScreenshotEnabled() {
       return GetConfig().Enabled;
    }

    public static bool IOSAREnabled() {
		bool enabled = false;
        return enabled;
    }
}
