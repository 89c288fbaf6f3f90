/*
 * Turns models into text and back for a given SerializationType. Serialize and the Type overload
 * of Deserialize switch on the same cases, so text written in one format reads back in that same
 * format. The generic Deserialize only casts what the Type overload returns. Any value other than
 * Json and MsgPack takes the XML branch.
 */
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Engage.Core.Data.Shared;
using MessagePack;
using MessagePack.Resolvers;
using Newtonsoft.Json;

namespace Engage.Core.Helpers
{
    /// <summary>
    /// The one wire format: DataContract XML for Unknown, Xml and DataContract; Newtonsoft JSON for
    /// Json; MessagePack (contractless) carried as Base64 text for MsgPack.
    /// </summary>
    public static class SerializationHelper
    {
        /// <summary>
        /// The contractless resolver lets MessagePack handle types that carry no MessagePack
        /// attributes; both directions share this one options value.
        /// </summary>
        private static readonly MessagePackSerializerOptions MsgPackOptions = ContractlessStandardResolver.Options;

        /// <summary>
        /// Serializes by the model's runtime type, since callers pass object.
        /// </summary>
        public static string Serialize(object model, SerializationType serializationType)
        {
            // A null model fails here with a NullReferenceException, whatever the format.
            var type = model.GetType();
            switch (serializationType)
            {
                case SerializationType.Json:
                    return JsonConvert.SerializeObject(model);
                case SerializationType.MsgPack:
                    // MessagePack produces bytes, so Base64 makes them fit in a string;
                    // Deserialize undoes this with FromBase64String before reading.
                    return Convert.ToBase64String(MessagePackSerializer.Serialize(type, model, MsgPackOptions));
                default:
                    var builder = new StringBuilder();
                    // The XmlWriter is disposed before builder.ToString is called, because
                    // disposing flushes buffered output into the builder; reading the builder
                    // earlier could return incomplete XML.
                    using (var writer = XmlWriter.Create(builder))
                    {
                        new DataContractSerializer(type).WriteObject(writer, model);
                    }
                    return builder.ToString();
            }
        }

        public static T Deserialize<T>(string text, SerializationType serializationType)
        {
            // If T is a value type, a null result makes this cast throw.
            return (T)Deserialize(text, typeof(T), serializationType);
        }

        public static object Deserialize(string text, Type type, SerializationType serializationType)
        {
            switch (serializationType)
            {
                case SerializationType.Json:
                    return JsonConvert.DeserializeObject(text, type);
                case SerializationType.MsgPack:
                    return MessagePackSerializer.Deserialize(type, Convert.FromBase64String(text), MsgPackOptions);
                default:
                    using (var reader = XmlReader.Create(new StringReader(text)))
                    {
                        return new DataContractSerializer(type).ReadObject(reader);
                    }
            }
        }
    }
}
