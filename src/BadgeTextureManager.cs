/*
 * Builds and caches, per pattern UniqueId, a copy of a badge pattern texture in which pixels close
 * to a given colour are fully transparent. The static GetPattern forwards to the auto-created
 * instance, whose dictionary keeps each texture for later calls.
 */
using System.Collections.Generic;
using BRIBEVEL;
using UnityEngine;

public class BadgeTextureManager : AutoCreateManager<BadgeTextureManager>
{
    private Dictionary<UniqueId, Texture2D> textureDict = new Dictionary<UniqueId, Texture2D>();

    public static Texture2D GetPattern(ClanBadgePatternData data, Color _toChange)
    {
        return Instance.GetPatternInternal(data, _toChange);
    }

    private Texture2D GetPatternInternal(ClanBadgePatternData data, Color _toChange)
    {
        // The cache key ignores the colour, so a later call with a different colour returns the
        // texture built with the first colour.
        if (textureDict.ContainsKey(data.UniqueId))
        {
            return textureDict[data.UniqueId];
        }

        var rawSource = data.Sprite;

        // Copies the entire source texture, not just the sprite's rect. GetPixel needs the source
        // texture to be readable.
        var tex = new Texture2D(rawSource.texture.width, rawSource.texture.height, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        for (var j = 0; j < tex.height; ++j)
        {
            for (var i = 0; i < tex.width; ++i)
            {
                if (IsColorAprox(rawSource.texture.GetPixel(i, j), _toChange))
                {
                    tex.SetPixel(i, j, new Color(0, 0, 0, 0));
                }
                else
                {
                    tex.SetPixel(i, j, rawSource.texture.GetPixel(i, j));
                }
            }
        }

        tex.Apply();

        textureDict[data.UniqueId] = tex;

        return tex;
    }

    /// <summary>
    /// Alpha is not compared, and each RGB channel must differ by less than 0.1.
    /// </summary>
    private bool IsColorAprox(Color a, Color b)
    {
        var diff = a - b;
        var tol = 0.1f;

        return Mathf.Abs(diff.r) < tol && Mathf.Abs(diff.g) < tol && Mathf.Abs(diff.b) < tol;
    }
}
