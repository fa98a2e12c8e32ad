/*
 * At start, swaps the Image's sprite for that of the first list entry whose platform matches the
 * running one; with no match, the sprite set in the editor stays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class SwitchSpritePlatform : MonoBehaviour
{
    [SerializeField] private List<PlatformImage> _images;

    void Start()
    {
        var img = _images.Find(pi => pi.Platform == Application.platform);
        if (img != null)
        {
            GetComponent<Image>().sprite = img.Sprite;
        }
    }

    [Serializable]
    private class PlatformImage
    {
        public RuntimePlatform Platform;
        public Sprite Sprite;  
    }
}
