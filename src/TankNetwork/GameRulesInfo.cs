/*
 * Network message holding a match's rules: game mode, match length, wait time and team count, all
 * read-only after construction or deserialization. isTeams and CanRespawn are derived from the
 * mode alone. Serialize and Deserialize must keep the same order and widths: the mode as Int16,
 * two Int32 durations, then an Int16 team count.
 */
using UnityEngine.Networking;

namespace TankNetwork
{
	public class GameRulesInfo : MessageBase
	{
		public GameRulesInfo()
		{
		}

		public GameRulesInfo(GameMode mode, int timeSeconds, int waitTimeSeconds, short teamsCount)
		{
			_mode = mode;
			_timeSeconds = timeSeconds;
			_waitTimeSeconds = waitTimeSeconds;
			_teamsCount = teamsCount;
		}

		private GameMode _mode;

		public GameMode Mode
		{
			get { return _mode; }
		}

		private int _timeSeconds;

		public int TimeSeconds
		{
			get { return _timeSeconds; }
		}

		private int _waitTimeSeconds;

		public int WaitTimeSeconds
		{
			get { return _waitTimeSeconds; }
		}

		private short _teamsCount;

		/// <summary>
		/// The count is stored as a short to match its Int16 wire field and is widened to int for
		/// callers.
		/// </summary>
		public int TeamsCount
		{
			get { return _teamsCount; }
		}

		public bool isTeams
		{
			get
			{
				return (Mode == GameMode.DeathMatch) || (Mode == GameMode.Conquest) || (Mode == GameMode.CaptureTheFlag) ||
				       (Mode == GameMode.HardcoreDeathMatch);
			}
		}

		public bool CanRespawn
		{
			get
			{
				// Only LastManStanding and HardcoreDeathMatch block respawning; every other mode
				// allows it.
				return (Mode != GameMode.LastManStanding) && (Mode != GameMode.HardcoreDeathMatch);
			}
		}

		public override void Deserialize(NetworkReader reader)
		{
			_mode = (GameMode) reader.ReadInt16();
			_timeSeconds = reader.ReadInt32();
			_waitTimeSeconds = reader.ReadInt32();
			_teamsCount = reader.ReadInt16();
		}

		public override void Serialize(NetworkWriter writer)
		{
			writer.Write((short) Mode);
			writer.Write(_timeSeconds);
			writer.Write(_waitTimeSeconds);
			writer.Write(_teamsCount);
		}
	}
}
