/*
 * Disables every PostEffectsBase on this object in Start when the quality settings turn render
 * effects off. On each LevelChanged event it sets them all enabled or disabled to match that
 * setting.
 */
using UnityEngine;

namespace UnityStandardAssets.ImageEffects {
	public class ImageEffectsQuality : MonoBehaviour {
		private PostEffectsBase[] postEffects;

		private void Start () {
			postEffects = GetComponents<PostEffectsBase>();
			App.Quality.LevelChanged += ChangedQuaility;

			if (App.Quality.DisableRenderEffects) {
				foreach (var p in postEffects) {
					p.enabled = false;
				}
			}
		}

		private void OnDestroy() {
			if (App.IsValid) {
				App.Quality.LevelChanged -= ChangedQuaility;
			}
		}

		void ChangedQuaility() {
			foreach (var p in postEffects) {
				p.enabled = !App.Quality.DisableRenderEffects;
			}
		}
	}
}
