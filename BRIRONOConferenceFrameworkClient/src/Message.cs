namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using JsonIgnoreAttrib = Newtonsoft.Json.JsonIgnoreAttribute;
    using JsonPropertyAttrib = Newtonsoft.Json.JsonPropertyAttribute;
    using NullValueHandling = Newtonsoft.Json.NullValueHandling;
    using JToken = Newtonsoft.Json.Linq.JToken;

    /// <summary>
    /// A command on the web socket, sent as JSON text; its parameters travel under "P".
    /// </summary>
    internal class Message : JsonableObj
    {
        public Message()
        { }

        /// <summary>
        /// A successful request of the command.
        /// </summary>
        public Message( MessageCommand command )
        {
            Command = command;
        }

        [JsonPropertyAttrib( PropertyName = "C" )]
        public MessageCommand Command
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "D" )]
        public MessageDirection Direction
        { get; set; } = MessageDirection.Request;

        [JsonPropertyAttrib( PropertyName = "S" )]
        public bool Success
        { get; set; } = true;

        [JsonPropertyAttrib( PropertyName = "E" )]
        public ErrorCodes ErrorCode
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "M", NullValueHandling = NullValueHandling.Ignore )]
        public string ErrorMessage
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "P", NullValueHandling = NullValueHandling.Ignore )]
        private JToken _jsonData;

        /// <summary>
        /// The parameters, kept as JSON; read them back with GetJsonDataObject.
        /// </summary>
        [JsonIgnoreAttrib]
        public object JsonDataObject
        {
            get => _jsonData;
            set => _jsonData = value == null ? null : JToken.FromObject( value );
        }

        /// <summary>
        /// The parameters as T; null where the message carries none.
        /// </summary>
        public T GetJsonDataObject<T>() where T : MessageParameters
        {
            return _jsonData?.ToObject<T>();
        }
    }
}
