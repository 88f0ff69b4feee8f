// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Text.Json;

namespace Org.Json
{
    /// <summary>org.json.JSONObject parsed from text (System.Text.Json does the parsing).</summary>
    public class JSONObject : Java.Lang.Object
    {
        /// <summary>Parses a JSON object; anything else throws JSONException, as org.json does.</summary>
        public JSONObject(string json)
        {
            if (json == null)
                throw new System.ArgumentNullException(nameof(json));
            try
            {
                using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                    Element = doc.RootElement.Clone();
            }
            catch (JsonException e)
            {
                throw new JSONException(e.Message);
            }
            if (Element.ValueKind != JsonValueKind.Object)
                throw new JSONException("A JSONObject text must begin with '{'");
        }

        /// <summary>The parsed object, for the stand-in types that read it (GeoJsonLayer).</summary>
        internal JsonElement Element { get; }

        public override string ToString() => Element.GetRawText();
    }
}
