/*
 * Editor-created asset that pairs a clan badge pattern's id with a hidden resource path, which
 * Sprite loads through Resources.Load on each read.
 */
using UnityEngine;

[CreateAssetMenu]
public class ClanBadgePatternData : ScriptableObject, IUniquelyIdentified
{
    [SerializeField] private UniqueId _uniqueId;
    [SerializeField, HideInInspector] private string _spritePath;

    public UniqueId UniqueId { get { return _uniqueId; } }
    public Sprite Sprite { get { return Resources.Load<Sprite>(_spritePath); } }
}
