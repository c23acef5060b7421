/*
 * Helpers that parse JSON text into BSON documents and arrays and move string lists in and out of
 * BSON; parse failures become null, while the list helpers fall back to empty collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace LanmeVel
{
    class MongoTools
    {

        /// <summary>
        /// Parses JSON text into a document; any parse error returns null instead of throwing, so
        /// callers must check or pass the null on.
        /// </summary>
        public static BsonDocument Serialize(string arg)
        {
            try
            {
                return BsonSerializer.Deserialize<BsonDocument>(arg);
            }
            catch
            {
                return null;
            }
        }

        public static BsonArray SerializeArray(string arg)
        {
            try
            {
                return BsonSerializer.Deserialize<BsonArray>(arg);
            }
            catch
            {
                return null;
            }
        }

        public static BsonArray ArrayToBSonArray(List<String> vals) 
        {
            // A null list yields an empty array, so envelope fields are always arrays.
            if (vals != null) {
                BsonArray ba = new BsonArray();
                foreach (String v in vals)
                    ba.Add(v);
                return ba;
            }
            return new BsonArray();
        }

        /// <summary>
        /// Accepts an array or a single string under key: an array gives each element's ToString, a
        /// string gives a one-element list, and null input, a missing key or any other type gives
        /// an empty list, which Program reads as no email recipients.
        /// </summary>
        public static List<String> BsonStringArrayToList(BsonDocument doc, String key) 
        {
            if (doc != null && key != null && doc.Contains(key))
            {
                if (doc[key].IsBsonArray) {
                    List<String> result = new List<string>();
                    BsonArray array = doc[key].AsBsonArray;
                    for (int i = 0; i < array.Count; i++) {
                        result.Add(array[i].ToString());
                    
                    }
                    return result;
                
                }
                if (doc[key].IsString) {
                    List<String> result = new List<string>();
                    result.Add(doc[key].AsString);
                    return result;
                }
            }
            return new List<string>();
        }
    }
}
