/*
 * Holds one interactive prompt read from an ini document; Program asks the user and substitutes
 * the answer, or def, as %variable%.
 */
using System;
using MongoDB.Bson;

namespace LanmeVel
{
    class InputVariable
    {        
        public String variable = "";
        public String prompt;
        public String def;
        
        public InputVariable(BsonDocument doc) 
        {
            try
            {
                variable = doc["variable"].AsString;
                prompt = doc["prompt"].AsString;
                def = doc["default"].AsString;
            }
            catch (Exception e)
            {
                // variable is read first and starts as an empty string, so if reading it fails the
                // message names the variable as ''.
                throw new Exception(e.Message + " on InputVariable '" + variable + "'");
            }
                
        }
    }
}
