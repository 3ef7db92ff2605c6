/*
 * Holds one stage's prompt settings, version and test cases as they are read from and written to
 * the test file's JSON. The output schema passes through a nested converter: a JSON object is kept
 * as it is, a string holding JSON is parsed into an object, and a blank string becomes null. On
 * writing, the object is always emitted as an object, or as null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

public class StageModel
{
    public string? SystemInstruction { get; set; }
    public string? Prompt { get; set; }
    public float Temperature { get; set; }

    /// <summary>
    /// Read from an object or from its text, written as an object.
    /// </summary>
    [JsonConverter(typeof(SchemaConverter))]
    public JObject? OutputSchema { get; set; }

    public string? Model { get; set; }
    public int Version { get; set; }
    public TestsModel? Tests { get; set; }

    private class SchemaConverter : JsonConverter<JObject>
    {
        public override JObject? ReadJson(JsonReader reader, Type objectType, JObject? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            // A token that is neither a string nor an object, such as a number, gives null through
            // the as cast.
            if (token.Type != JTokenType.String)
                return token as JObject;
            var text = (string?)token;
            // For example "{ \"type\": \"object\" }" becomes an object with type "object", while
            // "" or "  " gives null; text that is not JSON makes JObject.Parse throw.
            return string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text);
        }

        public override void WriteJson(JsonWriter writer, JObject? value, JsonSerializer serializer) => serializer.Serialize(writer, value);
    }
}
