/*
 * Holds an error message read from the JSON "error" property, empty by default.
 */
using System;
using System.Text.Json.Serialization;

namespace Engage.Core.Data.Shared
{
    public class ApiErrorResponse
    {
        [JsonPropertyName("error")]
        public string Error { get; set; } = String.Empty;
    }

}
