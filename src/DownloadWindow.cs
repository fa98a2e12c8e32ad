/*
 * Displays a download status text and a progress bar filled by the downloaded fraction, with a
 * background image that can be toggled.
 */
using UnityEngine;
using TankNetwork;
using UnityEngine.UI;

public class DownloadWindow : GameScreen.Window
{
    [SerializeField] Text _downloadStatus;
    [SerializeField] Slider _progressBar;

    Image _bg;
    protected override void Awake()
    {
        base.Awake();
        _bg = GetComponent<Image>();
    }

    public override void Show()
    {
        base.Show();
        StopAllCoroutines();
        UpdateProgress(0,0);
    }

    public void DownloadRequired(bool required)
    {
        _bg.enabled = required;
    }

    public void UpdateProgress(long downloaded, long toDownload)
    {
        _downloadStatus.text = Utils.FormatBytes(downloaded, toDownload);
        // With nothing to download the bar is full, so 0 of 0 gives 1, while 50 of 200 gives 0.25.
        float realProgress = toDownload > 0 ? (float)downloaded / toDownload : 1;
        _progressBar.value = realProgress;
    }
}
