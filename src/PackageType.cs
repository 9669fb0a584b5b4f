namespace Evritra.Voice.Message
{
    /// <summary>
    /// Type byte of a frame header
    /// </summary>
    public enum PackageType
    {
        Request = 0,
        Response,
        RequestEncrypt,
        ResponseEncrypt,
        Data,
    }
}
