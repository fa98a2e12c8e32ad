// Stand-in for the metagame's custom error codes, sent as payload.code in an error reply.
namespace Server.Handlers
{
    public enum ErrorCodes
    {
        BotFlag = 1001
    }
}
