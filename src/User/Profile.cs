/*
 * Player profile model that checks each assignment against the IData catalog given at
 * construction. Rank and player level can only rise. Null assignments to rank, level, league and
 * flag fall back to the catalog's first entry. Decal and pattern are kept on the equipped tank
 * item rather than on the profile, so they depend on EquippedTank being set first.
 */
using System.Collections.Generic;

namespace User
{
    public class Profile
    {
        /// <summary>
        /// Catalog used for defaults and membership checks. The constructor reads Ranks[0] and
        /// Leagues[0], so both must be non-empty.
        /// </summary>
        private readonly IData Data;
        private string _nickname;
        private FlagData _countryFlag;
        private TankData.Item _equippedTank;
        private RankData _rank;
        private PlayerLevelData _playerLevel;
        private LeagueData _league;
        private LeagueData _previousLeague;
        private PlayerClanData _playerClanData;
        private int _leagueScore;
        private string _subLeague;
        private bool _tournamentMedal;
        private bool _tournamentMedalSilver;
        private bool _tournamentMedalBronze;
        private BattleStats _battleStats;
        private UniqueId _clanId;
        private string _clanName;
        private List<PowerUpCardData> _battleDeck;
        private List<MedalData> _medals;

        /// <summary>
        /// Player level, flag, tank, deck, stats and clan data start unset. PlayerLevel still reads
        /// as the first level through its getter.
        /// </summary>
        public Profile(IData data, UniqueId publicId)
        {
            Data = data;
            PublicId = publicId;
            _rank = Data.Ranks[0];
            _league = Data.Leagues[0];
            _previousLeague = Data.Leagues[0];
        }

        public UniqueId PublicId { get; private set; }

        public virtual string Nickname
        {
            get { return _nickname; }
            // Truncation happens before trimming, so leading or trailing spaces count toward the
            // 32 characters and the stored name can end up shorter than 32.
            set { _nickname = Utils.Truncate(value, 32).Trim(); }
        }

        public virtual RankData Rank
        {
            get { return _rank; }
            set
            {
                // Null becomes the first rank. A rank below the current one, or one not in the
                // catalog, is silently ignored. An equal rank is accepted.
                value = value ?? Data.Ranks[0];
                if (value < _rank || !Data.Ranks.Contains(value))
                {
                    return;
                }
                _rank = value;
            }
        }

        public virtual PlayerLevelData PlayerLevel
        {
            get { return _playerLevel ?? Data.PlayerLevels[0]; }
            set
            {
                value = value ?? Data.PlayerLevels[0];
                // Compares against the PlayerLevel getter, not the field, so before any level is
                // set the first level is the floor.
                if (value < PlayerLevel || !Data.PlayerLevels.Contains(value))
                {
                    return;
                }
                _playerLevel = value;
            }
        }

        public virtual LeagueData League
        {
            get { return _league; }
            set
            {
                // Unlike Rank, there is no ordering or catalog check here, so the league can go
                // down or be set to any value.
                value = value ?? Data.Leagues[0];
                _league = value;
            }
        }

        public virtual LeagueData PreviousLeague
        {
            get { return _previousLeague; }
            set
            {
                value = value ?? Data.Leagues[0];
                _previousLeague = value;
            }
        }

        public virtual string SubLeague
        {
            get { return _subLeague; }
            set { _subLeague = value; }
        }

        public int CurrentLeagueWeek
        {
            get
            {
                if (SubLeague == null)
                {
                    return -1;
                }
                // Splits on both ':' and '_' and parses the third piece; for example "x:y_4" gives
                // parts x, y and 4, so the result is 4. A value with fewer than three pieces
                // throws an index exception, and a non-numeric third piece makes int.Parse throw.
                string[] parts = SubLeague.Split(':', '_');
                string week = parts[2];
                return int.Parse(week);
            }
        }

        public int LeagueScore
        {
            get { return _leagueScore; }
            set { _leagueScore = value; }
        }

        public virtual FlagData CountryFlag
        {
            get { return _countryFlag; }
            set
            {
                // Null becomes the first flag. Reassigning the same flag, or assigning one not in
                // the catalog, is ignored.
                value = value ?? Data.Flags[0];
                if (value == _countryFlag || !Data.Flags.Contains(value))
                {
                    return;
                }
                _countryFlag = value;
            }
        }

        public PlayerClanData PlayerClan
        {
            get { return _playerClanData; }
            set { _playerClanData = value; }
        }

        public UniqueId ClanId
        {
            get { return _clanId; }
            set { _clanId = value; }
        }

        public string ClanName
        {
            // Never returns null; an unset name reads as an empty string.
            get { return _clanName == null ? string.Empty : _clanName; }
            set { _clanName = value; }
        }

        public virtual TankData.Item EquippedTank
        {
            get { return _equippedTank; }
            set
            {
                // There is no null fallback here: the value's Data must be in the Tanks catalog
                // for the assignment to take effect.
                if (value == _equippedTank || !Data.Tanks.Contains(value.Data))
                {
                    return;
                }
                _equippedTank = value;
            }
        }

        public virtual TankDecalData.Item EquippedDecal
        {
            get { return _equippedTank != null ? _equippedTank.EquippedDecal : null; }
            set
            {
                // With no tank equipped the setter does nothing. Null is allowed and clears the
                // decal; any other value must be in the TankDecals catalog.
                if (_equippedTank != null && value != _equippedTank.EquippedDecal)
                {
                    if (value != null && !Data.TankDecals.Contains(value.Data))
                    {
                        return;
                    }
                    _equippedTank.EquippedDecal = value;
                }
            }
        }

        public virtual TankPatternData.Item EquippedPattern
        {
            get { return _equippedTank != null ? _equippedTank.EquippedPattern : null; }
            set
            {
                // Follows the same rules as EquippedDecal, checked against the TankPatterns
                // catalog instead.
                if (_equippedTank != null && value != _equippedTank.EquippedPattern)
                {
                    if (value != null && !Data.TankPatterns.Contains(value.Data))
                    {
                        return;
                    }
                    _equippedTank.EquippedPattern = value;
                }
            }
        }

        public List<MedalData> Medals
        {
            get { return _medals; }
            set { _medals = value; }
        }

        public virtual List<PowerUpCardData> BattleDeck
        {
            get { return _battleDeck; }
            set { _battleDeck = value; }
        }

        /// <summary>
        /// An empty slot yields UniqueId.Empty. The deck must be set, and slot must be a valid
        /// index into it.
        /// </summary>
        public UniqueId GetPowerUpCardIdForSlot(int slot)
        {
            return _battleDeck[slot] != null ? _battleDeck[slot].UniqueId : UniqueId.Empty;
        }

        public virtual BattleStats Stats
        {
            get { return _battleStats; }
            set { _battleStats = value; }
        }

        /// <summary>
        /// Virtual so that subclasses can add their own fields to the ToString output.
        /// </summary>
        protected virtual string GetFieldsString()
        {
            return string.Format("PublicId={0}, Nickname={1}, Rank={2}, PlayerLevel={3}, League={4}, CountryFlag={5}, EquippedTank={6}, EquippedDecal={7}, EquippedPattern={8}, Stats={9}",
                PublicId, Nickname, Rank, PlayerLevel, League, CountryFlag, EquippedTank, EquippedDecal, EquippedPattern, Stats);
        }

        public override string ToString()
        {
            // typeof(Profile) is fixed, so subclasses still print the Profile type name.
            return string.Format("{0} [{1}]", typeof(Profile), GetFieldsString());
        }

        /// <summary>
        /// A value type: the Stats getter returns a copy, so changing one counter means assigning a
        /// whole modified struct back to Stats.
        /// </summary>
        public struct BattleStats
        {
            public int Battles;
            public int Wins;
            public int Loses;
            public int Kills;
            public int Deaths;
            public int ShotsFired;
            public int ShotsHit;
            public int DistanceDriven;
            public int Score;

            public override string ToString()
            {
                return string.Format("{0} [Battles={1}, Wins={2}, Loses={3}, Kills={4}, Deaths={5}, ShotsFired={6}, ShotsHit={7}, DistanceDriven={8}, Score={9}]",
                    typeof(BattleStats), Battles, Wins, Loses, Kills, Deaths, ShotsFired, ShotsHit, DistanceDriven, Score);
            }
        }

        /// <summary>
        /// Catalog collections used by the setters above for membership checks and defaults.
        /// </summary>
        public interface IData
        {
            UniquelyIdentifiedList<TankData> Tanks { get; }
            UniquelyIdentifiedList<TankDecalData> TankDecals { get; }
            UniquelyIdentifiedList<TankPatternData> TankPatterns { get; }
            UniquelyIdentifiedList<FlagData> Flags { get; }
            UniquelyIdentifiedList<PowerUpCardData> PowerUpCards { get; }
            RankDataCollection Ranks { get; }
            PlayerLevelDataCollection PlayerLevels { get; }
            LeagueDataCollection Leagues { get; }
            UniquelyIdentifiedList<PackItemData> Packs { get; }
        }
    }
}
