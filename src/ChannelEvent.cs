namespace Evritra.Voice.Message
{
    /// <summary>
    /// Events ChannelServer raises through ChannelNotifyEvent
    /// </summary>
    public enum ChannelEvent
    {
        Connect,
        Disconnect,
        Started,
        Halt,
        Stopped,
    }
}
