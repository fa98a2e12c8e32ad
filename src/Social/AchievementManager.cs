/*
 * Reports rank-based achievements to Google Play. After each server sync it subscribes to the
 * profile's rank changes and checks at once. Each configured rank at or below the player's current
 * rank is reported as 100 percent complete.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Social;

namespace Social
{
	public class AchievementManager : MonoBehaviour
	{
		[System.Serializable]
		private class RankAchievement
		{
			[SerializeField, RankDataPopup]
			private RankData _unlockedRank;

			[SerializeField] 
			private string _IdGameCenter;

			[SerializeField] 
			private string _IdGooglePlay;

			public RankData UnlockedRank
			{
				get { return _unlockedRank; }
			}

			/// <summary>
			/// Only the Google Play id is returned here.
			/// </summary>
			public string AchievementId
			{
				get { return _IdGooglePlay; }
			}
		}

		[SerializeField]
		List<RankAchievement> _rankAchievements;

		private void Awake()
		{
			App.ServerSyncDone += RegisterEvents;
		}

		private void RegisterEvents()
		{
			if (null != App.UserProfile)
			{
				App.UserProfile.RankChanged -= OnRankChanged;
				// Removing before adding keeps a single subscription when ServerSyncDone fires
				// repeatedly.
				App.UserProfile.RankChanged += OnRankChanged;

				//Check when Achievement system is init if the user has an rank achievement
				OnRankChanged();
			}
		}

		private void OnDestroy()
		{
			if (Framework.Singleton<App>.IsValid)
			{
				App.ServerSyncDone -= RegisterEvents;
				if (null != App.UserProfile)
				{
					App.UserProfile.RankChanged -= OnRankChanged;
				}
			}
		}

		[ContextMenu("Sort Ranks")]
		private void SortRanks()
		{
			// Editor helper that orders the list by unlocked rank; OnRankChanged sorts its own
			// copy, so list order does not affect reporting.
			_rankAchievements.Sort((RankAchievement a1, RankAchievement a2) => { return a1.UnlockedRank.CompareTo(a2.UnlockedRank); });
		}

		private void OnRankChanged()
		{
			RankData rank = App.UserProfile.Rank;

			foreach (var a in _rankAchievements.OrderBy(a => a.UnlockedRank))
			{
				if (rank >= a.UnlockedRank)
				{
					AccountManager<GooglePlayLinkAccount>.AccountInstance.ReportAchievementProgress(a.AchievementId, 100.0);
				}
			}
		}
	}
}
