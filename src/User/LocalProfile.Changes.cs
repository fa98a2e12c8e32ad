namespace User
{
    public partial class LocalProfile
    {
        /// <summary>
        /// A change that ApplyChange makes to the profile: currency, energy, VIP, nickname changes.
        /// </summary>
        public interface IProfileChange
        {
        }

        /// <summary>
        /// Grants one more nickname change.
        /// </summary>
        public interface INicknameChange : IProfileChange
        {
        }
    }
}
