namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// The wire format of a request and its reply. NotSet and None mean Unknown, which is sent as
    /// DataContract XML; Xml and DataContract are one format; NewtonsoftJson is Json.
    /// </summary>
    public enum SerializationType
    {
        Unknown = 0,
        NotSet = Unknown,
        None = Unknown,
        DataContract,
        Xml,
        Json,
        NewtonsoftJson = Json,
        MsgPack
    }
}
