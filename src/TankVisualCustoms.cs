/*
 * Gives all of a tank's renderers one shared material copy, created the first time it is needed
 * from the first renderer's shared material. Pattern and decal textures are set on that copy. Each
 * pattern's tiling, offset and fade come from the serialized list, matched by unique id.
 * ApplyPatternTransition can fade the pattern in over time through a coroutine. The rim values are
 * saved when the material is created and on burn-out, and ResetMaterial and OnDisable restore
 * them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TankVisualCustoms : MonoBehaviour
{
    [System.Serializable]
    public struct ShaderModifiers
    {
        [SerializeField] private Vector2 _tiling;
        [SerializeField] private Vector2 _offset;
        [Range(0.0f, 1.0f)]
        [SerializeField] private float _fade;

        public Vector2 Tiling { get { return _tiling; } }
        public Vector2 Offset { get { return _offset; } }
        public float Fade { get { return _fade; } }
    }

    [System.Serializable]
    public class Pattern
    {
        [SerializeField] private TankPatternDataId _patternData;
        /// <summary>
        /// Hidden id that ApplyPattern and ApplyPatternTransition compare with the pattern's
        /// Data.UniqueId to find the matching entry.
        /// </summary>
        [HideInInspector] [SerializeField] private UniqueId _patternDataId;
        [SerializeField] private ShaderModifiers _modifiers;

        public TankPatternDataId PatternData { get { return _patternData; } }
        public UniqueId PatternDataId { get { return _patternDataId; } }
        public ShaderModifiers Modifiers { get { return _modifiers; } }
    }

    [SerializeField]
    [HideInInspector]
    private List<Renderer> _renderers = null;
    [SerializeField]
    private List<Pattern> _patterns = null;
    private Material _material = null;

    private float _originalRimIntensity;
    private float _originalRimHardness;

    public void ApplyPattern(TankPatternData.Item pattern)
    {
        // Stops a running fade so it cannot overwrite the _PatternLerp value set below.
        StopAllCoroutines();
        CreateMaterial();

        // A null pattern removes the texture and sets the blend to 0.
        if (pattern == null)
        {
            _material.SetFloat("_PatternLerp", 0);
            _material.SetTexture("_PatternMap", null);
            return;
        }

        _material.SetTexture("_PatternMap", pattern.Texture);
        Pattern p = _patterns.Find((Pattern pat) => { return pat.PatternDataId == pattern.Data.UniqueId; });
        // If a pattern has no matching entry, its texture is set but the offset, scale and blend
        // from the previous pattern stay in place.
        if (p != null)
        {
            _material.SetTextureOffset("_PatternMap", p.Modifiers.Offset);
            _material.SetTextureScale("_PatternMap", p.Modifiers.Tiling);
            _material.SetFloat("_PatternLerp", p.Modifiers.Fade);
        }
    }

    public void ApplyPatternTransition(TankPatternData.Item pattern, float seconds)
    {
        ApplyPattern(pattern);
        if(pattern == null)
        {
            return;
        }
        Pattern p = _patterns.Find((Pattern pat) => { return pat.PatternDataId == pattern.Data.UniqueId; });
        if (p != null)
        {
            // Starts the blend at 0 and fades it to the entry's fade value.
            _material.SetFloat("_PatternLerp", 0);
            StartCoroutine(LerpTo(p.Modifiers.Fade, seconds));
        }
    }

    /// <summary>
    /// factor is elapsed time divided by seconds. With seconds = 2, after 1 second factor is 0.5,
    /// so the blend is half of target. The loop ends on the first frame where factor passes 1.
    /// </summary>
    IEnumerator LerpTo(float target, float seconds)
    {
        float current = 0;
        float factor = 0;
        while (factor <= 1)
        {
            _material.SetFloat("_PatternLerp", Mathf.Lerp(0, target, factor));
            current += Time.deltaTime;
            factor = current / seconds;
            yield return new WaitForEndOfFrame();
        }
    }

    public void ApplyDecal(TankDecalData.Item decal)
    {
        CreateMaterial();

        if (decal == null)
        {
            _material.SetTexture("_DecalMap", null);
            return;
        }

        _material.SetTexture("_DecalMap", decal.Texture);
    }

    private void CreateMaterial()
    {
        if (_material != null)
        {
            return;
        }

        // Needs at least one renderer. Every renderer is given this same instance, so later
        // changes show on all of them.
        _material = new Material(_renderers[0].sharedMaterial);
        _originalRimIntensity = _material.GetFloat("_RimIntensity");
        _originalRimHardness = _material.GetFloat("_RimHardness");
        foreach (Renderer renderer in _renderers)
        {
            renderer.material = _material;
        }
    }

    public void BurnOutMaterial()
    {
        if (_material == null)
        {
            return;
        }

        // Saves the current rim values before applying the burned look, so ResetMaterial can
        // restore them. Before any material exists, the call does nothing.
        _originalRimIntensity = _material.GetFloat("_RimIntensity");
        _originalRimHardness = _material.GetFloat("_RimHardness");

        _material.SetFloat("_RimIntensity", -0.6f);
        _material.SetFloat("_RimHardness", 0.2f);
    }

    public void ResetMaterial()
    {
        if (_material == null)
        {
            return;
        }

        _material.SetFloat("_RimIntensity", _originalRimIntensity);
        _material.SetFloat("_RimHardness", _originalRimHardness);
    }

    /// <summary>
    /// Restores the rim look whenever the component is disabled.
    /// </summary>
    private void OnDisable()
    {
        ResetMaterial();
    }
}
