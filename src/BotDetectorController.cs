/*
 * Runs the captcha check that clears the server's bot flag. VerifyPlayer stores the success and
 * abort callbacks and opens the window. VerifyCaptcha sends the answer and maps the reply to
 * verified, banned or retry, and Abort navigates back before calling the abort callback.
 */
using Framework;
using GameScreen;
using UnityEngine;
using UnityEngine.Events;
using HandlerResponses;

public class BotDetectorController : MonoBehaviour
{
    [SerializeField] private CaptchaWindow _captchaWindow;

    private UnityAction _verifiedAction;
    private UnityAction _abortAction;

    private void Start()
    {
        _captchaWindow.SetupCaptcha(App.BuildCaptchaHttpUrl);
    }

    public void Abort()
    {
        GetScreenManager().Back();
        if (_abortAction != null)
        {
            _abortAction();
        }
    }

    public void VerifyCaptcha(string answer)
    {
        App.ClearBotFlag(answer).OnFinished(t =>
        {
            // A failed request and an answer that is neither valid nor banned both lead to a
            // retry; valid is checked before banned.
            if (t.IsFaulted)
            {
                Retry();
            }
            else if (t.Result.valid)
            {
                PlayerVerified();
            }
            else if (t.Result.banned)
            {
                PlayerBanned();
            }
            else
            {
                Retry();
            }
        });
    }

    public void VerifyPlayer(UnityAction verifiedAction, UnityAction abortAction = null)
    {
        _verifiedAction = verifiedAction;
        _abortAction = abortAction;
        GetScreenManager().AppendWindow(_captchaWindow);
    }

    protected void PlayerBanned()
    {
        _captchaWindow.Abort();
        // After a ban the window is aborted without calling either callback, and the server state
        // is resynced.
        App.ResyncServer();
    }

    protected void PlayerVerified()
    {
        _captchaWindow.Dismiss();
        if (_verifiedAction != null)
        {
            _verifiedAction();
        }
    }

    protected void Retry()
    {
        _captchaWindow.Retry();
    }

    private ScreenManager GetScreenManager()
    {
        return Utils.FindTypeTag<ScreenManager>();
    }

}
