using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controller for blink upgradable parts
/// </summary>
public class PartHightlightController : MonoBehaviour {
	/// <summary>
	/// Part data container
	/// </summary>
	[Serializable]
	public class PartHighLight {
		/// <summary>
		/// Part object
		/// </summary>
		[SerializeField]
		private TankPartHighlight _part;

		/// <summary>
		/// Part name
		/// </summary>
		[SerializeField]
		private TankData.PartName _partName;

		/// <summary>
		/// Link to part object
		/// </summary>
		public TankPartHighlight Part {
			get {
				return _part;
			}
		}

		/// <summary>
		/// Link to name of part
		/// </summary>
		public TankData.PartName PartName {
			get {
				return _partName;
			}
		}
	}

	/// <summary>
	/// Start blink color
	/// </summary>
	[SerializeField]
	Color _from;

	/// <summary>
	/// End blink color
	/// </summary>
	[SerializeField]
	Color _to;

	/// <summary>
    /// Blink curve
    /// </summary>
	[SerializeField]
	AnimationCurve _blinkCurve;

	/// <summary>
	/// Highlightable parts list
	/// </summary>
	[SerializeField]
	List<PartHighLight> _parts;

	/// <summary>
	/// Hide all parts
	/// </summary>
	public void HideAll() {
		foreach (var part in _parts) {
			part.Part.Stop();
        }
    }

	/// <summary>
	/// Enable blink for part
	/// </summary>
	/// <param name="buyable">Part buy data</param>
	/// <param name="partName">Part name</param>
	public void HightlightPart(TankData.Item.BuyablePartUpgrade buyable, TankData.PartName partName) {
		PartHighLight part = null;
		// Every part is stopped, including the one about to blink, so at most one part blinks
		// after this call.
		foreach (var p in _parts) {
			p.Part.Stop();
			if (p.PartName == partName) {
				part = p;
			}
		}
		// When no part matches partName, every part is left stopped.
		if(part != null) {
			part.Part.Blink(_from, _to, _blinkCurve);
        }
    }
}
