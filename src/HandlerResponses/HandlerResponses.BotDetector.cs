/*
 * Data holder for a captcha answer, carrying two flags: valid and banned.
 */
namespace HandlerResponses
{
	public class BotDetectorCaptchaAnswer
	{
		public bool valid;
		public bool banned;
	}
}
