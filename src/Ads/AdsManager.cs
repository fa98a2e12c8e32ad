/*
 * Gates and shows rewarded video placements through a singleton. Initialize stores a user profile
 * and sets up the ads module's providers. ShowVideo checks availability, counts the attempt and
 * returns a task that completes from the module's callback, while a polling loop re-checks every
 * placement the profile lists. A placement is available when the profile allows ads, the module
 * has a video ready, and fewer than CycleLimit shows have started within the current CycleDuration
 * window. Until Initialize runs, every placement reads as unavailable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using UnityEngine;

using Framework;

namespace Ads
{
	/// <summary>
	/// Manager for the game's ad placements.
	/// </summary>
	public class AdsManager : Manager<AdsManager>
	{
		public class ShowVideoTask : Task
		{
		}

		private class ShowVideoTaskInternal : ShowVideoTask
		{
			public void FinishInternal(bool ranToCompletion)
			{
				Finish(ranToCompletion);
			}

			public void ThrowInternal(Exception e)
			{
				Throw(e);
			}

			/// <summary>
			/// Keeps ShowVideoException, which ShowVideoInternal puts on the task when a placement
			/// is unavailable, out of the base class's observation handling; other exceptions still
			/// follow the base rule.
			/// </summary>
			protected override bool ShouldObserveException(Exception e)
			{
				if (e as ShowVideoException != null)
					return false;

				return base.ShouldObserveException(e);
			}
		}

		public class ShowVideoException : Exception
		{

		}

		/// <summary>
		/// Per-placement counters held by the profile: CycleStartDate opens the current window and
		/// CycleCount is the number of shows started in it; IsPlacementAvailable resets both once
		/// the window has run out.
		/// </summary>
		public class PlacementState
		{
			private PlacementData _data;
			private DateTime? _cycleStartDate;
			private int _cycleCount;

			public PlacementData Data
			{
				get { return _data; }
			}

			public DateTime? CycleStartDate
			{
				get { return _cycleStartDate; }
				set { _cycleStartDate = value;}
			}

			public int CycleCount
			{
				get { return _cycleCount; }
				set { _cycleCount = value; }
			}

			public PlacementState(PlacementData data)
			{
				_data = data;
			}
		}

		public interface IUserProfile
		{
			bool CanShowAds { get; }
			DateTime UtcNow { get; }
			bool Paying { get; }
			PlacementState GetAdsPlacementState(PlacementData data);
			void ApplyAdsRewards(PlacementData data);
			IEnumerable<PlacementData> AdsPlacements { get; }
		}

		/// <summary>
		/// These static events forward subscriptions to the singleton instance's private events, so
		/// subscribing goes through Singleton&lt;AdsManager&gt;.Instance.
		/// </summary>
		public static event Action<PlacementData> WatchedAd
		{
			add { Singleton<AdsManager>.Instance.WatchedAdInternal += value; }
			remove {Singleton<AdsManager>.Instance.WatchedAdInternal -= value; }
		}

		public static event Action<PlacementData, bool> AdAvailabilityChanged
		{
			add { Singleton<AdsManager>.Instance.AdAvailabilityChangedInternal += value; }
			remove {Singleton<AdsManager>.Instance.AdAvailabilityChangedInternal -= value; }
		}

		private IUserProfile _userProfile;
		private Dictionary<PlacementData, bool> _placementAvailabilityMap;
		private WaitForSeconds _availabilityCheckWait;

		public static void Initialize(IUserProfile userProfile)
		{
			Singleton<AdsManager>.Instance.InitializeInternal(userProfile);
		}

		public static ShowVideoTask ShowVideo(PlacementData data)
		{
			return Singleton<AdsManager>.Instance.ShowVideoInternal(data);
		}

		public static bool CanShowVideo(PlacementData data)
		{
			return Singleton<AdsManager>.Instance.IsPlacementAvailable(data);
		}

		void InitializeInternal(IUserProfile userProfile)
		{
			_userProfile = userProfile;
			_placementAvailabilityMap = new Dictionary<PlacementData, bool>();

			BRIBEVEL.Modules.Ads.InitializeProviders();
		}

		ShowVideoTask ShowVideoInternal(PlacementData data)
		{
			ShowVideoTaskInternal showTask = new ShowVideoTaskInternal();

			if (!IsPlacementAvailable(data))
			{
				showTask.ThrowInternal(new ShowVideoException());
				return showTask;
			}

			PlacementState placementState = _userProfile.GetAdsPlacementState(data);
			// The attempt counts toward the limit before the ad plays, so a show whose callback
			// reports failure still uses up a slot in the window.
			placementState.CycleCount++;

			BRIBEVEL.Modules.Ads.Show(BRIBEVEL.Modules.Ads.Ad.Video, data.name, (bool success) =>
				{
					if (success)
					{
						_userProfile.ApplyAdsRewards(data);

						if (WatchedAdInternal != null)
							WatchedAdInternal(data);
					}

					// Refreshed after every result, so listeners learn straight away when this
					// show used the last slot instead of waiting for the next poll.
					UpdateAvailability(data);
					showTask.FinishInternal(success);
				});

			return showTask;
		}

		void UpdateAvailability(PlacementData data)
		{
			bool isAvailable = IsPlacementAvailable(data);

			// A placement seen for the first time always raises the event; after that, the event
			// fires only when the value flips.
			if (!_placementAvailabilityMap.ContainsKey(data) ||
			    isAvailable != _placementAvailabilityMap[data])
			{
				_placementAvailabilityMap[data] = isAvailable;

				if (AdAvailabilityChangedInternal != null)
					AdAvailabilityChangedInternal(data, isAvailable);
			}
		}
		
		IEnumerator Start()
		{
			_availabilityCheckWait = new WaitForSeconds(5f);

			// Runs as a Unity coroutine: it waits frame by frame until Initialize sets the
			// profile, then checks every listed placement once every five seconds.
			while(true)
			{
				while (_userProfile == null)
					yield return null;

				foreach (PlacementData placement in _userProfile.AdsPlacements)
				{
					UpdateAvailability(placement);
				}

				yield return _availabilityCheckWait;
			}
		}

		bool IsPlacementAvailable(PlacementData data)
		{
			if(_userProfile == null || !_userProfile.CanShowAds)
				return false;

			PlacementState state = _userProfile.GetAdsPlacementState(data);

			if (state == null)
				return false;

			// Checking availability also rolls the window. With CycleDuration one hour and
			// CycleLimit 3, a fourth check within the hour returns false, while the first check
			// more than an hour after CycleStartDate restarts the window at UtcNow with a count of
			// 0.
			if (state.CycleStartDate == null || _userProfile.UtcNow - state.CycleStartDate.Value > state.Data.CycleDuration)
			{
				state.CycleStartDate = _userProfile.UtcNow;
				state.CycleCount = 0;
			}

			return state.CycleCount < state.Data.CycleLimit &&
				BRIBEVEL.Modules.Ads.HasAvailableVideos();
		}

		private event Action<PlacementData> WatchedAdInternal;
		private event Action<PlacementData, bool> AdAvailabilityChangedInternal;
	}
}
