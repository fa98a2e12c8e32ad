/*
 * Panel announcing a medal reward: Setup shows the medal's sprite and title, Disable hides the
 * panel, and PlaySound passes playback to the garage audio component.
 */
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL;

public class MedalRewardWindow : MonoBehaviour
{
    #region Mark References

    [SerializeField]
    Image _icon;
    [SerializeField]
    Text _title;

    [SerializeField]
    GarageAudio _garageAudio;
    #endregion

    #region Public

    public void Setup(MedalData medalData)
    {
        _icon.sprite = medalData.Sprite;
        _title.text = medalData.Title;
    }

    public void Disable()
    {
        gameObject.SetActive(false);
    }

    public void PlaySound()
    {
        _garageAudio.PlayeMedalRewardSound();
    }
    #endregion

}
