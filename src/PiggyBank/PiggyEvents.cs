/*
 * Defines the piggy bank event kinds and the two callback shapes a receiver exposes: deposit
 * callbacks get the event kind and an amount, while sync callbacks get only the kind.
 */
namespace PiggyBank
{
    public enum PiggyEvent
    {
        Upgrade,
        Battle,
        Moneta,
        Filled,
        Sync,
        NewBank,
        Bought,
        Expired
    }

    public delegate void DepositEvent(PiggyEvent type, int amount);

    public delegate void SyncEvent(PiggyEvent type);

    /// <summary>
    /// Component that PiggyBankEventProxy forwards piggy bank events to.
    /// </summary>
    public interface IPiggyEventReceiver
    {
        DepositEvent DepositDelegate { get; }
        SyncEvent SyncDelegate { get; }
    }
}
