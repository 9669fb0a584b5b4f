namespace Evritra.Voice.Common
{
    /// <summary>
    /// Answer to a register request
    /// </summary>
    public class RegisterResultData
    {
        public string Version { get; set; }
        public bool Result { get; set; }
        public int ResultCode { get; set; }
    }
}
