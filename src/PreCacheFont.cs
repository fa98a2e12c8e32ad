/*
 * Warms the glyph textures of each configured font as the object wakes, so the listed characters
 * are already rasterized when text first draws.
 */
using UnityEngine;
using System.Collections;

public class PreCacheFont : MonoBehaviour
{
    /// <summary>
    /// Letters, digits, common punctuation and a space, each requested on its own.
    /// </summary>
    static readonly string kPrecacheFontGlyphsString = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()-_+=~`[]{}|\\:;\"'<>,.?/ ";

    [SerializeField]
    CacheFont[] _myCustomFonts;

    void Awake()
    {
        // With no array, no coroutines start; otherwise one coroutine runs per entry, all side by
        // side.
        if (_myCustomFonts != null)
        {
            for (int x = 0; x < _myCustomFonts.Length; x++)
            {
                StartCoroutine(
                    PrecacheFontGlyphs(
                        _myCustomFonts[x].theFont, 
                        _myCustomFonts[x].size, 
                        _myCustomFonts[x].style, 
                        kPrecacheFontGlyphsString));
            }
        }
    }

    IEnumerator PrecacheFontGlyphs(Font theFont, int fontSize, FontStyle style, string glyphs)
    {
        Debug.Log("PrecacheFontGlyphs");

        for (int x = 0; x < glyphs.Length; x++)
        {
            // Requesting one character per frame spreads the texture work out instead of doing it
            // in one burst; with N characters, each font finishes after N frames.
            theFont.RequestCharactersInTexture(glyphs[x].ToString(), fontSize, style);
            yield return null;
        }

        yield break;
    }

    [System.Serializable]
    private struct CacheFont
    {
        public Font theFont;
        public int size;
        public FontStyle style;
    }
}
