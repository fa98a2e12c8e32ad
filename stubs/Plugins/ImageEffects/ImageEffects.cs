// Stand-in for Unity Standard Assets image effects (UnityStandardAssets.ImageEffects): components keep their settings; nothing is drawn.
namespace UnityStandardAssets.ImageEffects
{
  public class PostEffectsBase : UnityEngine.MonoBehaviour
  {
  }

  public class MotionBlur : PostEffectsBase
  {
    public UnityEngine.Shader shader;
    public float blurAmount = 0.8f;
    public bool extraBlur;
  }
}

/// <summary>Legacy Standard Assets blur (global namespace).</summary>
public class BlurEffect : UnityEngine.MonoBehaviour
{
  public int iterations = 3;
  public float blurSpread = 0.6f;
}
