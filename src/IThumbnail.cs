/*
 * Requires implementers to expose a read-only Sprite property named Thumbnail.
 */
using UnityEngine;

public interface IThumbnail
{
    Sprite Thumbnail { get; }
}
