/*
 * Describes a power-up asset: its id, item type, active time, icon and tank attribute change.
 */
using UnityEngine;

public class PowerUpData : ScriptableObject, IUniquelyIdentified
{
	[SerializeField] private string _title;
	/// <summary>
	/// Name is the Unity asset name, separate from the serialized title.
	/// </summary>
	public string Name { get { return name; } }
	public string Title { get { return _title; } }

	[SerializeField] private UniqueId _uniqueId;
	public UniqueId UniqueId { get { return _uniqueId; }}

	[SerializeField] private Item.ItemType _itemType;
	public Item.ItemType ItemType { get { return _itemType; } }

	[SerializeField] private float _activeTime;
	public float ActiveTime { get { return _activeTime; } }

	[SerializeField] private TankData.AttributesChange _attributesChange;
	/// <summary>
	/// Only this property is writable, and its setter replaces the serialized field itself.
	/// </summary>
	public TankData.AttributesChange AttributesChange { get { return _attributesChange; } set{ _attributesChange = value;} }

	[SerializeField] private Sprite _icon;
	public Sprite Icon { get { return _icon; } }

}
