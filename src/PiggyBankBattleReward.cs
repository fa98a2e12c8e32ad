/*
 * A piggy bank panel on the battle results screen. Show reads the current bank and sets the
 * animator flags NewBank, BattleDeposit and FilledBank, or calls Finish at once when there is no
 * bank. Each Finish call clears one flag, NewBank first, then FilledBank, then BattleDeposit, and
 * tells the results window when it clears either of the last two. FilledBank is raised through the
 * sync delegate whenever the bank reports Filled.
 */
using UnityEngine;
using BRIBEVEL.Modules;

public class PiggyBankBattleReward : MonoBehaviour, PiggyBank.IPiggyEventReceiver
{
    [SerializeField] private BattleResultsWindow _battleResultsWindow;
    [SerializeField] private PiggyBank.DiamondAnim.DiamondSpreadManager _diamonds;
    [SerializeField] private LocalizedText _wonBattleDepositText;
    [SerializeField] private Animator _animator;

    private bool _newBank;
    private bool _battleDeposit;
    /// <summary>
    /// Raised by OnPiggyBankSynced and cleared only by Finish, so it can be set before Show reads
    /// it.
    /// </summary>
    private bool _filledBank;

    public void Show()
    {
        PiggyBank.BankInfo? bankInfo = App.PiggyBankManager.GetCurrentBankInfo();
        if (bankInfo != null)
        {
            gameObject.SetActive(true);

            _wonBattleDepositText.SetParameters(new string[] { bankInfo.Value.BattleDeposit.ToString() });

            // A bank counts as new when it is empty or when its whole load is this battle's
            // deposit; for example, load 50 with deposit 50 gives true.
            _newBank = bankInfo.Value.BankLoad == 0 || (bankInfo.Value.BankLoad - bankInfo.Value.BattleDeposit == 0);
            _animator.SetBool("NewBank", _newBank);

            _battleDeposit = true;
            _animator.SetBool("BattleDeposit", _battleDeposit);

            _animator.SetBool("FilledBank", _filledBank);
        }
        else
        {
            Finish();
        }
    }

    public void CloseWindow()
    {
        gameObject.SetActive(false);
    }

    public void AwakeDiamonds()
    {
        _diamonds.gameObject.SetActive(true);
    }

    /// <summary>
    /// NewBank clears without notifying the results window, so a second call is needed to reach the
    /// FilledBank or BattleDeposit step. With no flag set, the window is still told to finish.
    /// </summary>
    public void Finish()
    {
        if (_newBank)
        {
            _newBank = false;
            _animator.SetBool("NewBank", false);
        }
        else if (_filledBank)
        {
            _filledBank = false;
            _animator.SetBool("FilledBank", false);
            if (_battleResultsWindow != null)
            {
                _battleResultsWindow.FinishPiggyRewardWindow();
            }
        }
        else if (_battleDeposit)
        {
            _battleDeposit = false;
            _animator.SetBool("BattleDeposit", false);
            if (_battleResultsWindow != null)
            {
                _battleResultsWindow.FinishPiggyRewardWindow();
            }
        }
        else
        {
            if (_battleResultsWindow != null)
            {
                _battleResultsWindow.FinishPiggyRewardWindow();
            }
        }
    }

    public PiggyBank.DepositEvent DepositDelegate
    {
        get
        {
            // Deposits are not observed; only sync events matter here.
            return null;
        }
    }

    public PiggyBank.SyncEvent SyncDelegate
    {
        get
        {
            // A new delegate is returned on each read.
            return new PiggyBank.SyncEvent(OnPiggyBankSynced);
        }
    }

    private void OnPiggyBankSynced(PiggyBank.PiggyEvent type)
    {
        // The |= keeps the flag set once Filled has been seen, even if later events are of other
        // types.
        _filledBank |= type == PiggyBank.PiggyEvent.Filled;
    }
}
