/*
 * Parses JSON text into BSON and reformats it as indented JSON for the files Program saves.
 * PrettyPrint picks the array or document parser by the first character, renders strict-mode JSON,
 * and has Newtonsoft copy it token by token with indentation.
 */
using System;
using System.IO;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;

namespace LanmeVel
{
    class Tools
    {
        /// <summary>
        /// Same as MongoTools.SerializeArray: invalid JSON gives null instead of an exception.
        /// </summary>
        public static BsonArray ParseArray(String arg)
        {
            try
            {
                return BsonSerializer.Deserialize<BsonArray>(arg);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static String PrettyPrint(String json) {
            try
            {

                // Only a leading [ selects the array path; whitespace before it sends the text to
                // the document parser, which then fails.
                if (json.StartsWith("["))
                {
                    BsonArray array = MongoTools.SerializeArray(json);
                    // Strict output mode writes BSON-specific types as plain JSON, so
                    // JsonTextReader can read the text back.
                    using (StringReader stringReader = new StringReader(array.ToJson(new JsonWriterSettings() { OutputMode = JsonOutputMode.Strict })))
                    using (StringWriter stringWriter = new StringWriter())
                    {
                        JsonTextReader jsonReader = new JsonTextReader(stringReader);
                        JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter) { Formatting = Formatting.Indented };
                        jsonTextWriter.WriteToken(jsonReader);
                        return stringWriter.ToString();
                    }
                }
                else {
                    BsonDocument doc = MongoTools.Serialize(json);
                    using (StringReader stringReader = new StringReader(doc.ToJson(new JsonWriterSettings() { OutputMode = JsonOutputMode.Strict })))
                    using (StringWriter stringWriter = new StringWriter())
                    {
                        JsonTextReader jsonReader = new JsonTextReader(stringReader);
                        JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter) { Formatting = Formatting.Indented };
                        jsonTextWriter.WriteToken(jsonReader);
                        return stringWriter.ToString();
                    }
                }
            }catch{}
            // Any failure, including a null from the parsers, returns the input unchanged, so
            // saved files are still written, just unformatted.
            return json;
        }
    }
}
