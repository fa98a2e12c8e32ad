/*
 * Asset that offers a single claimable nickname change with a localized title. NicknameChange
 * prefers an unserialized nullable override over the serialized value. GetClaimables yields one
 * new Item per enumeration, and that Item's Data points back to this asset.
 */
using System.Collections.Generic;
using User;
using BRIBEVEL.Modules;

[UnityEngine.CreateAssetMenu]
public class NicknameFactoryData : ClaimableFactoryData, IItemData<NicknameFactoryData, NicknameFactoryData.Item>, IOverridable, ITitled
{
	[UnityEngine.SerializeField] private LocalizationKey _title;

	[UnityEngine.SerializeField] private LocalProfile.NicknameChange _nicknameChange;

	/// <summary>
	/// Holds only Data. Its interfaces mark it as a nickname profile change, and ToString shows the
	/// asset name and the item type.
	/// </summary>
	public class Item : IDataItem<NicknameFactoryData, Item>, Store.IClaimable, LocalProfile.INicknameChange, LocalProfile.IProfileChange
	{
		public Item(NicknameFactoryData data) { Data = data; }

		public NicknameFactoryData Data { get; private set; }

		public override string ToString() { return string.Format("{0} ({1})", Data.Name, typeof(Item)); }
	}

	public string Name { get { return name; } }

	/// <summary>
	/// Passes the localized text through string.Format with no arguments.
	/// </summary>
	public string Title { get { return string.Format(_title.GetLocalized()); } }

	public LocalProfile.NicknameChange NicknameChange { get { return null != _overrides.NicknameChange ? (LocalProfile.NicknameChange)_overrides.NicknameChange : _nicknameChange; } set { _overrides.NicknameChange = value; } }

	public Item CreateItem() { return new Item(this); }

	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		yield return CreateItem();
	}

	private struct Overrides
	{
		public LocalProfile.NicknameChange? NicknameChange;
	}

	private Overrides _overrides;
}
