namespace Evritra.Voice.Common
{
    /// <summary>
    /// Why a MessageCallback runs: the client answered, or no answer came in time
    /// </summary>
    public enum MsgFinishReason
    {
        ClientFinish,
        Timeout,
    }
}
