using Newtonsoft.Json;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Content of a ClientMessage. A value that names its type with "$type", such as the
    /// ClientType of a register request, comes back as that type; other JSON stays plain.
    /// </summary>
    public class ClientMessageContent
    {
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public object Content { get; set; }
    }
}
