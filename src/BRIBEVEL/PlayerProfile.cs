using System;

namespace BRIBEVEL
{
    /// <summary>
    /// The signed-in player's id, shared with the modules; PlayerIdChanged fires when it changes.
    /// </summary>
    public static class PlayerProfile
    {
        private static string _playerId;

        public static event Action PlayerIdChanged;

        public static string PlayerId
        {
            get { return _playerId; }
            set
            {
                if (_playerId == value)
                {
                    return;
                }
                _playerId = value;
                if (PlayerIdChanged != null)
                {
                    PlayerIdChanged();
                }
            }
        }
    }
}
