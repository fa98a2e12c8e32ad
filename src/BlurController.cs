/*
 * On each enable, shows the blur panel at quality level 3 or above, else the shade panel.
 */
using UnityEngine;

public class BlurController : MonoBehaviour
{
  [SerializeField]
  private GameObject _blurPanel;

  [SerializeField]
  private GameObject _shadePanel;

	private void OnEnable()
	{
		var useBlurShader = App.Quality.CurrentLevelNumber >= 3;
		_blurPanel.SetActive( useBlurShader );
		_shadePanel.SetActive( !useBlurShader );
	}
}
