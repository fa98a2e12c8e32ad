/*
 * Asset that describes one ad placement's limit of CycleLimit shows per CycleDuration window;
 * values set at runtime take precedence over the serialized ones.
 */
using System;
using UnityEngine;

using Framework;
using static Utils;


namespace Ads
{
	[CreateAssetMenu]
	public class PlacementData : ScriptableObject, IOverridable, IUniquelyIdentified
	{
		[SerializeField] private UniqueId _uniqueId;
		[SerializeField] private TimeSpanWrapper _cycleDuration;
		[SerializeField] private int _cycleLimit;

		/// <summary>
		/// Runtime-only values: a null field falls back to the serialized value, and the setters
		/// never change the asset's serialized fields.
		/// </summary>
		private Overrides _overrides;

		public UniqueId UniqueId { get { return _uniqueId; } }
		public TimeSpan CycleDuration
		{
			get { return _overrides.CycleDuration !=  null ? _overrides.CycleDuration.Value : (TimeSpan)_cycleDuration; }
			set { _overrides.CycleDuration = value; }
		}
		public int CycleLimit
		{
			get { return _overrides.CycleLimit != null ? _overrides.CycleLimit.Value : _cycleLimit; }
			set { _overrides.CycleLimit = value; }
		}

		struct Overrides
		{
			public TimeSpan? CycleDuration;
			public int? CycleLimit;
		}
	}
}
