/*
 * Editor-created asset that holds a clan badge background's id and color plus a hidden resource
 * path. Sprite reloads that path through Resources.Load on every read.
 */
using UnityEngine;

[CreateAssetMenu]
public class ClanBadgeBackgroundData : ScriptableObject, IUniquelyIdentified
{
    [SerializeField] private UniqueId _uniqueId;
    [SerializeField] private Color _color;
    [SerializeField, HideInInspector] private string _spritePath;

    public UniqueId UniqueId { get { return _uniqueId; } }
    public Sprite Sprite { get { return Resources.Load<Sprite>(_spritePath); } }
    public Color Color { get { return _color; } }
}
