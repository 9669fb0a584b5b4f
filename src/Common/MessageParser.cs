using System;
using Newtonsoft.Json;

namespace Evritra.Voice.Common
{
    public class MessageParser
    {
        /// <summary>
        /// Parse json text to message
        /// </summary>
        /// <returns>false when the text is not such json</returns>
        public static bool ParseStringToMessage<T>(string message, out T msg)
        {
            try
            {
                msg = JsonConvert.DeserializeObject<T>(message);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MessageParser", "ParseStringToMessage", "Exception : " + e.Message);
                msg = default(T);
                return false;
            }
        }
    }
}
