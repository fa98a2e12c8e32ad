/*
 * Decides whether the unlimited-energy offer applies and opens its window. The remote
 * "UnlimitedEnergy" config is read on every call, with Config.Default passed as the fallback. It
 * supplies an enabled flag and a start/end window. Player conditions are read from App's user
 * profile.
 */
using System;
using RemoteSettings = BRIBEVEL.Modules.RemoteConfig;

public class UnlimitedEnergyController : UnityEngine.MonoBehaviour
{
    [UnityEngine.SerializeField]
    PackItemData _offer;
    [UnityEngine.SerializeField]
    UnlimitedEnergyWindow _offerWindow;

    private class Config
    {
        public bool Enabled;
        public DateTime StartDate;
        public DateTime EndDate;

        public static readonly Config Default = new Config();
    }

    private static Config GetConfig()
    {
        return RemoteSettings.Get("UnlimitedEnergy", Config.Default);
    }

    public bool IsActive()
    {
        // Active only when enabled, the profile's UTC time lies within StartDate..EndDate
        // inclusive, the player has no free energy and more than 5 battles. The config is fetched
        // again for each comparison.
        return GetConfig().Enabled 
            && App.UserProfileData != null
            && GetConfig().StartDate <= App.UserProfileData.UtcNow 
            && GetConfig().EndDate >= App.UserProfileData.UtcNow 
            && !App.UserProfile.HasFreeEnergy
            && App.UserProfile.Stats.Battles > 5;
    }

    public TimeSpan TimeLeft()
    {
        // With no profile data, or once EndDate is reached, zero is returned instead of a negative
        // span.
        if (App.UserProfileData != null && GetConfig().EndDate > App.UserProfileData.UtcNow)
        {
            return GetConfig().EndDate - App.UserProfileData.UtcNow;
        }
        else
        {
            return new TimeSpan(0, 0, 0);
        }
    }

    public DateTime ExpirationDate()
    {
        return GetConfig().EndDate;
    }

    public void ShowWindow()
    {
        if (App.UserProfile != null)
        {
            // Opening needs just one battle and no free energy; neither IsActive nor the config
            // dates are checked here.
            if (App.UserProfile.Stats.Battles > 0 && !App.UserProfile.HasFreeEnergy)
            {
                _offerWindow.Init(_offer.CreatePackItem());
                Utils.FindTypeTag<GameScreen.ScreenManager>().AppendWindow(_offerWindow);
            }
        }
    }
}
