using System.IO;
using UnityEngine;

namespace ModulesSniper.CrossRewards
{
	/// <summary>
	/// Cross-promotion on the advertised side: the advertising game leaves a reward marker file
	/// in this game's data folder; the reward is given once.
	/// </summary>
	public class CrossRewardAdvertisedFactory
	{
		public class CrossRewardAdvertised
		{
			private const string _markerFile = "crossreward";
			private const string _keyRewardGiven = "CrossReward.Given";

			public bool CheckHasReward()
			{
				return File.Exists(Path.Combine(Application.persistentDataPath, _markerFile)) && !PlayerPrefs.HasKey(_keyRewardGiven);
			}

			public void GiveReward()
			{
				PlayerPrefs.SetInt(_keyRewardGiven, 1);
				PlayerPrefs.Save();
			}
		}

		public CrossRewardAdvertised Create()
		{
			return new CrossRewardAdvertised();
		}
	}
}
