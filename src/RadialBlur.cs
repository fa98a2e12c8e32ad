using UnityEngine;

/// <summary>
/// Kill-cam image effect: blurs the frame outward from the screen centre, more with a higher
/// strength. Without a material the frame passes through unchanged.
/// </summary>
[RequireComponent(typeof(Camera))]
public class RadialBlur : MonoBehaviour
{
    [SerializeField]
    private Material _material;

    public float blurStrengh = 0.5f;
    public Vector2 center = new Vector2(0.5f, 0.5f);

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (_material == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        _material.SetFloat("_BlurStrength", blurStrengh);
        _material.SetVector("_Center", new Vector4(center.x, center.y, 0f, 0f));
        Graphics.Blit(source, destination, _material);
    }
}
