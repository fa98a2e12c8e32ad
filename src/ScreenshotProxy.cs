/*
 * Screenshot UI hook: a rejected camera authorization appends the _requestCameraAuthPopUp window,
 * and public methods open the app settings or show the non-AR screenshot screen.
 */
using UnityEngine;
using GameScreen;

public class ScreenshotProxy : MonoBehaviour {
	[SerializeField] Window _requestCameraAuthPopUp;
	[SerializeField] ScreenManager _screenManager;
	[SerializeField] UIScreen _screenshotNoARScreen;

    void Awake() {
        App.CameraAuth.Authorized += CameraAuthOnAuthorized;
        App.CameraAuth.Rejected += CameraAuthOnRejected;
    }

    void OnDestroy()
    {
        // During teardown the App singleton or its CameraAuth may be gone; in that case
        // unsubscribing is skipped.
        if (!Framework.Singleton<App>.IsValid)
            return;

        if (!App.CameraAuth) {
            return;
        }

        App.CameraAuth.Authorized -= CameraAuthOnAuthorized;
        App.CameraAuth.Rejected -= CameraAuthOnRejected;
    }

    void CameraAuthOnRejected()
    {
		_screenManager.AppendWindow(_requestCameraAuthPopUp);
    }

    void CameraAuthOnAuthorized()
    {
    }

    public void OpenSettings()
	{
		ModulesWarMachines.AppSettings.OpenSettingsBinding.OpenSettings();
	}

	public void GotoSnapshot()
	{
		_screenManager.ShowScreen (_screenshotNoARScreen);
	}
}
