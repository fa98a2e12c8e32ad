/*
 * Displays a clan badge as a background sprite plus a pattern sprite in which the key-colour
 * pixels are transparent. UpdateBadge stores both data objects and then builds the pattern sprite
 * from the texture BadgeTextureManager returns, reusing the source sprite's rect and pivot.
 */
using UnityEngine;
using UnityEngine.UI;

public class BadgeItemUI : MonoBehaviour
{
    [SerializeField]
    private Image _background;

    [SerializeField]
    private Image _pattern;

    /// <summary>
    /// Pattern pixels close to this colour become transparent.
    /// </summary>
    [SerializeField]
    private Color _toChange;

    private Sprite _patternSprite;
    private Sprite _patternAlphaSprite;

    private ClanBadgeBackgroundData _backgroundData;
    private ClanBadgePatternData _patternData;

    public ClanBadgeBackgroundData BackgroundData
    {
        get { return _backgroundData; }
    }

    public ClanBadgePatternData PatternData
    {
        get { return _patternData; }
    }

    public void UpdateBadge(ClanBadgeBackgroundData backgroundData, ClanBadgePatternData patternData)
    {
        _backgroundData = backgroundData;
        _patternData = patternData;

        _background.sprite = _backgroundData.Sprite;

        _patternSprite = _patternData.Sprite;

        GeneratePatternSprite();

        _pattern.sprite = _patternAlphaSprite;
    }

    private void GeneratePatternSprite()
    {
        // A new Sprite is created on every update, while the texture underneath is cached per
        // pattern id.
        _patternAlphaSprite = Sprite.Create(
            BadgeTextureManager.GetPattern(_patternData, _toChange),
            _patternSprite.rect,
            _patternSprite.pivot);
    }
}
