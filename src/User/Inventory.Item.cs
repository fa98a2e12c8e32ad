namespace User
{
    public partial class Inventory
    {
        /// <summary>
        /// Something the player owns: a tank, a custom, a card or a chest.
        /// </summary>
        public interface IItem
        {
        }
    }
}
