/*
 * Builds the serialization-dependent parts of an API request and turns a failed response into an
 * exception. GetSerializationPath gives a URL suffix, which ApplySerializationToUrl places before
 * any query string. CreateHttpStringContent serializes a body and labels it through
 * GetSerializationHeader. The two mappings treat Unknown differently: the path gets no suffix,
 * while the header falls back to the DataContract value, application/xml.
 */
using Engage.Core.Helpers;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Engage.Core.Data.Shared;

public class SFApiHelper
{
    /// <summary>
    /// Json maps to "/json", Xml and DataContract both map to "/xml", MsgPack maps to "/msgpack",
    /// and Unknown or any other value adds nothing to the URL.
    /// </summary>
    public static string GetSerializationPath(SerializationType serializationType)
    {
        switch (serializationType)
        {
            case SerializationType.Json:
                return "/json";
            case SerializationType.Xml:
            case SerializationType.DataContract:
                return "/xml";
            case SerializationType.MsgPack:
                return "/msgpack";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Example with Json: in "root/api/x?id=1" the "?" is at index 10, so the URL splits into
    /// "root/api/x" and "?id=1" and becomes "root/api/x/json?id=1". With no "?", or with one at
    /// index 0, the suffix is appended at the end. Unknown leaves the URL unchanged.
    /// </summary>
    public static string ApplySerializationToUrl(string url, SerializationType serializationType = SerializationType.Unknown)
    {
        var pathFlag = GetSerializationPath(serializationType);

        var queryStart = url.IndexOf("?");

        if (queryStart > 0)
        {
            var path = url.Substring(0, queryStart);
            var query = url.Substring(queryStart);

            url = path + pathFlag + query;
        }
        else
        {
            url = $"{url}{pathFlag}";
        }

        return url;
    }

    /// <summary>
    /// The returned Task never completes with a value, because every path ends in an
    /// InvalidOperationException. Its message is a fixed text for a null response, otherwise the
    /// Error field of the body parsed as ApiErrorResponse, otherwise the raw body when Error is
    /// null.
    /// </summary>
    public static async Task<TResponse> ThrowInvalidOperationErrorBecauseOfFailure<TResponse>(HttpResponseMessage response)
    {
        string responseMessage = string.Empty;

        if (response is null)
        {
            responseMessage = "No response recieved from the server";
        }
        else
        {
            responseMessage = await response.Content.ReadAsStringAsync();
            try
            {
                // Any parse exception is swallowed, so a body that is not an ApiErrorResponse
                // becomes the message as it stands.
                var apiErrorModel = JsonHelper.DeserializeFromJson<ApiErrorResponse>(responseMessage);

                responseMessage = apiErrorModel?.Error ?? responseMessage;
            }
            catch (Exception) { }
        }

        throw new InvalidOperationException(responseMessage);
    }

    /// <summary>
    /// A null model yields null content rather than an empty body.
    /// </summary>
    public static StringContent? CreateHttpStringContent<TModel>(TModel model, SerializationType serializationType)
    {
        StringContent? content = null;

        if (model is not null)
        {
            string serialized = string.Empty;
            if (serializationType == SerializationType.Json)
            {
                // Json bodies ignore reference cycles instead of failing, write $type names where
                // Auto handling calls for them, and leave out members that hold default values, so
                // a receiver must read a missing member as its default.
                var settings = new Newtonsoft.Json.JsonSerializerSettings
                {
                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                };

                serialized = Newtonsoft.Json.JsonConvert.SerializeObject(
                    model,
                    Newtonsoft.Json.Formatting.Indented,
                    settings);

            }
            else
            {
                serialized = SerializationHelper.Serialize(model, serializationType);
            }

            content = new StringContent(serialized);
            // The header is resolved after serialization, so a type with no header mapping throws
            // here even though a body was produced.
            content.Headers.ContentType = new MediaTypeHeaderValue(GetSerializationHeader(serializationType));
        }
        return content;
    }

    public static string GetSerializationHeader(SerializationType serializationType)
    {
        if (serializationType == SerializationType.Unknown)
        {
            serializationType = SerializationType.DataContract;
        }

        switch (serializationType)
        {
            case SerializationType.Json:
                return "application/json";
            case SerializationType.Xml:
            case SerializationType.DataContract:
                return "application/xml";
            case SerializationType.MsgPack:
                return "application/x-msgpack";
            default:
                throw new InvalidOperationException($"Header value cannot be determined for type {serializationType}");
        }
    }
}
