/*
 * Deserializes JSON with one shared Newtonsoft configuration: camelCase names and unknown members
 * ignored. Both parse errors and a null root are reported as InvalidDataException, so callers deal
 * with a single exception type.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Galvoto.Revit.Host
{
    internal static class HostJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy
                {
                    ProcessDictionaryKeys = true,
                    OverrideSpecifiedNames = false,
                },
            },
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static T Deserialize<T>(string json)
        {
            try
            {
                var value = JsonConvert.DeserializeObject<T>(json, Settings);
                // A JSON literal null as the root yields null for reference types and is rejected
                // here like any other parse failure.
                if (value == null)
                    throw CreateParseException("JSON root deserialized to null.");
                return value;
            }
            catch (JsonException ex)
            {
                throw CreateParseException(ex.Message, ex);
            }
        }

        public static Exception CreateParseException(string message, Exception inner = null)
        {
            return new InvalidDataException(message, inner);
        }
    }
}
