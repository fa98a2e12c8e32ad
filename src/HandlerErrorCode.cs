/// <summary>
/// Custom error codes that the metagame handlers put in an error's payload.code.
/// </summary>
public enum HandlerErrorCode
{
	BotFlag = 1001
}
