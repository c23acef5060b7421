/*
 * Runs one batch job driven by a JSON ini file named on the command line: it reads settings and
 * variable lists, logs in to get a utid, finds one input file per scanning folder, fills the
 * script's Defines entry, and after a Y keypress sends the script for execution. Results are saved
 * beside the reporting file under a shared timestamp, and when the reply has a report a log is
 * written and optionally emailed through a Postman call. Main fills the static fields that
 * ProcessFullScript reads, so all of Main's setup must finish first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LanmeVel
{
    class Program
    {
        /// <summary>
        /// Local time taken once when the class initializes, 14 digits from year to second, so
        /// every output file of one run shares the same suffix.
        /// </summary>
        static String nowStamp = DateTime.Now.ToString("yyyyMMddHHmmss");

        /// <summary>
        /// Filled in ini order by Main; this is also the order variables are written into Defines,
        /// so a later entry with the same key overwrites an earlier one.
        /// </summary>
        static List<ScanningFolder> scanningFoldersList = new List<ScanningFolder>();
        static List<FileVariable> fileVariablesList = new List<FileVariable>();
        static List<GeneralVariable> generalVariablesList = new List<GeneralVariable>();
        static List<InputVariable> inputVariableList = new List<InputVariable>();

        static String iniFileAsString = "";
        
        /// <summary>
        /// First fileVariables entry whose key equals reportOn; every output goes into its file's
        /// directory, and with no match it stays null and ProcessFullScript fails.
        /// </summary>
        static FileVariable reportingEntry;
        /// <summary>
        /// Script as read from scriptFile; it stays unmodified and is saved as script_, while a
        /// reparsed copy receives the substitutions.
        /// </summary>
        static BsonArray script;
        static String scriptFile;
        static String targetProject;
        /// <summary>
        /// Token from the SystemLogin reply, sent as user on every later call.
        /// </summary>
        static String utid;

        static List<String> to = new List<string>();
        static String company;
        static String username;
        static String password;

        static String scanExtension = "xlsx";
        static bool continuous = false;

        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Initializing\r\n");
                //Default to current folder
                String appPath = System.IO.Directory.GetCurrentDirectory() + "/";
                
                //Take the ini file from the arguments
                if (args.Length != 1) {
                    Console.WriteLine("missing config file");
                    return;
                }
                
                
                //Read Ini and preprocess MetaVariables
                String fullIni = appPath + args[0];
                // fullIni was already built from the unconverted folder; only paths built from
                // appPath after this use forward slashes.
                appPath = appPath.Replace("\\", "/");
                
                Console.WriteLine("Using:     " + fullIni);
                iniFileAsString = File.ReadAllText(fullIni);
                // %DSTAMP% is replaced in the raw text before parsing, with UTC time as
                // yyyyMMdd_HHmmss, unlike nowStamp which uses local time; this replaced text is
                // also what gets saved as ini_.
                iniFileAsString = iniFileAsString.Replace("%DSTAMP%", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"));
                var doc = MongoTools.Serialize(iniFileAsString);
                if (doc == null) {
                    Console.WriteLine("Failed to parse ini file");
                    return;
                }
                
                // GetOrThrow ends the whole run through Main's catch if any of these keys is
                // absent or not a string.
                company = GetOrThrow(doc, "company");
                username = GetOrThrow(doc, "username");
                password = GetOrThrow(doc, "password");

                scanExtension = GetOrThrow(doc, "scanExtension");
                targetProject = GetOrThrow(doc, "targetProject");

                if (doc.Contains("scanningFolders"))
                {
                    foreach (BsonDocument item in doc["scanningFolders"].AsBsonArray)
                    {
                        // Each list item is a document whose first element gives the name and
                        // string value, e.g. {"IN": "in/"} gives key IN and path in/; further
                        // elements are ignored and a non-string value throws.
                        scanningFoldersList.Add(new ScanningFolder() { key = item.GetElement(0).Name, path = item.GetElement(0).Value.AsString });
                    }
                }
                else {
                    Console.WriteLine("No scanningFolders Declared");
                }

                if (doc.Contains("fileVariables"))
                {
                    foreach (BsonDocument item in doc["fileVariables"].AsBsonArray)
                    {
                        fileVariablesList.Add(new FileVariable() { key = item.GetElement(0).Name, value = item.GetElement(0).Value.AsString });
                    }
                }
                else {
                    Console.WriteLine("No fileVariables Declared");
                }
                if (doc.Contains("generalVariables"))
                {
                    foreach (BsonDocument item in doc["generalVariables"].AsBsonArray)
                    {
                        generalVariablesList.Add(new GeneralVariable() { key = item.GetElement(0).Name, value = item.GetElement(0).Value.AsString });
                    }
                }
                else {
                    Console.WriteLine("No generalVariables Declared");
                }

                if (doc.Contains("inputVariables"))
                {
                    foreach (BsonDocument item in doc["inputVariables"].AsBsonArray)
                    {
                        // InputVariable throws on a missing or non-string field, which ends the
                        // run.
                        inputVariableList.Add(new InputVariable(item));
                    }
                }
                else {
                    Console.WriteLine("No inputVariables Declared");
                }

                //Get Reporting File
                String reportingName = GetOrThrow(doc, "reportOn");
                // Linear search keeps the first matching key; finding none is not reported here.
                foreach (FileVariable item in fileVariablesList)
                {
                    if (item.key == reportingName) {
                        reportingEntry = item;
                        break;
                    }
                }

                scriptFile = GetOrThrow(doc, "scriptFile");
                // SerializeArray returns null for invalid JSON, and ProcessFullScript then fails
                // when it calls script.ToString().
                script = MongoTools.SerializeArray(File.ReadAllText(appPath + scriptFile));


                BsonDocument login = new BsonDocument();
                login.Add("method", "SystemLogin");
                login.Add("company", company);
                login.Add("username", username);
                login.Add("password", password);
                // Login happens before scanning; if the reply is null or lacks details.utid, as
                // with the socketError document, the lookup throws and Main stops through its
                // catch.
                utid = OAClientSocket.ProcessCall(login.ToString())["details"].AsBsonDocument["utid"].AsString;

                foreach (ScanningFolder item in scanningFoldersList)
                {
                    Console.WriteLine("Scanning:  " + item.path);
                }
                Console.WriteLine("For:     *." + scanExtension);
                Console.WriteLine("\r\nStarted\r\n");
                

                // Each folder must yield a file; the first folder without one ends the run before
                // anything is executed, though Found lines for earlier folders are already
                // printed.
                foreach (ScanningFolder item in scanningFoldersList)
                {
                    item.Scan(appPath, scanExtension);
                    if (item.filename == null)
                    {
                        Console.WriteLine("file not found in " + item.path);
                        return;
                    }
                }

                // A missing or empty to gives an empty list, which later skips the email step.
                to = MongoTools.BsonStringArrayToList(doc, "to");
                ProcessFullScript(appPath);

            }
            catch (Exception e)
            {
                Console.WriteLine("Exception " + e.Message);
            }
        }
        /// <summary>
        /// Any failure, a missing key or a non-string value, is rethrown with the same missing-key
        /// message.
        /// </summary>
        private static String GetOrThrow(BsonDocument iniDoc, String key)
        {
            try
            {
                return iniDoc[key].AsString;
            }
            catch
            {
                throw new Exception("Required key '" + key + "' is missing");
            }
        }
        
        /// <summary>
        /// Reparses script into a separate array so substitutions change only the copy; the
        /// original is saved as script_ and the substituted copy as tscript_.
        /// </summary>
        private static void ProcessFullScript(String appPath)
        {
            try
            {
                BsonArray array = Tools.ParseArray(script.ToString());

                BsonDocument defines = null;
                // Only the first element whose method is the string Defines is used; every element
                // before it must be a document, since the loop casts each one.
                foreach (BsonDocument item in array)
                {
                    if (item.Contains("method"))
                    {
                        if (item["method"].IsString) {
                            if (item["method"].AsString == "Defines")
                            {
                                defines = item;
                                break;
                            }
                        }
                    }
                }

                // Without a Defines entry no variables are substituted and input prompts are
                // skipped, but the script can still be run.
                if (defines != null)
                {
                    // Defines must hold a variables array; a missing one throws and ends
                    // processing.
                    BsonArray variables = defines["variables"].AsBsonArray;

                    foreach (ScanningFolder item in scanningFoldersList)
                    {
                        // Keys are wrapped in percent signs, so a folder with key IN sets %IN% to
                        // the full path of the file Scan found.
                        ReplaceOrAddVariable(variables, "%" + item.key + "%", item.filename);
                    }

                    foreach (FileVariable item in fileVariablesList)
                    {
                        // The value becomes appPath plus the configured relative path, so
                        // data/out.xlsx resolves under the working folder.
                        ReplaceOrAddVariable(variables, "%" + item.key + "%", appPath + item.value);
                    }


                    foreach (GeneralVariable item in generalVariablesList)
                    {
                        ReplaceOrAddVariable(variables, "%" + item.key + "%", item.value);
                    }

                    foreach (var item in inputVariableList) 
                    {
                        Console.Write(item.prompt + " (enter=" + item.def + ") >");
                        String result = Console.ReadLine();
                        // Pressing Enter alone gives an empty string, which takes the default.
                        if (result == "")
                            result = item.def;
                        ReplaceOrAddVariable(variables, "%" + item.variable + "%", result);
                    }
                }
                // Throws when no reportOn match was found, since reportingEntry is then null; only
                // the name and directory of this path are used.
                FileInfo fi = new FileInfo(appPath + reportingEntry.value);
                String sourceFileName = fi.Name;

                Console.WriteLine("Project " + targetProject);
                Console.Write("\r\nStart Processing? [Y/y]");

                // Only the Y key, in either case, continues; any other key ends without executing
                // or saving anything.
                ConsoleKeyInfo s = Console.ReadKey();
                if (s.Key != ConsoleKey.Y) {
                    Console.WriteLine("Quitting");
                    return;
                }
                Console.WriteLine("\r\nRunning....");

                BsonDocument execute = new BsonDocument();
                execute["method"] = "ExecuteScript";
                execute["targetProject"] = targetProject;
                execute["scriptId"] = Guid.NewGuid().ToString();
                // Sends the substituted copy, not the original script.
                execute["script"] = array;
                execute["user"] = utid;
                
                BsonDocument executeResult = OAClientSocket.ProcessCall(execute.ToString());
                
                // GoodResponse needs executed true and an empty errors array; a null reply or
                // missing fields count as failure.
                Console.WriteLine(GoodResponse(executeResult) ? "Script Executed" : "Script Failed");


                //SAVE TSCRIPT WITH RESULTS
                String tscriptFullPath = fi.Directory.FullName + "/tscript_" + nowStamp + ".json";
                String scriptFullPath = fi.Directory.FullName + "/script_" + nowStamp + ".json";
                String iniFullPath = fi.Directory.FullName + "/ini_" + nowStamp + ".json";

                // All three files go into the reporting file's directory whether or not execution
                // succeeded; PrettyPrint returns text unchanged when it cannot parse it.
                File.WriteAllText(scriptFullPath, Tools.PrettyPrint(script.ToString()), Encoding.UTF8);
                File.WriteAllText(tscriptFullPath, Tools.PrettyPrint(array.ToString()), Encoding.UTF8);
                File.WriteAllText(iniFullPath, Tools.PrettyPrint(iniFileAsString), Encoding.UTF8);
                
                // A reply without a report array, such as the socketError document, is written raw
                // to the _error.txt file instead.
                if (executeResult.Contains("report")
                    && executeResult["report"].IsBsonArray)
                {
                    BsonArray report = executeResult["report"].AsBsonArray;
                    List<String> output = new List<string>();
                    // The log starts with an empty line, then one line per report entry in its
                    // ToString form.
                    output.Add("");
                    foreach (BsonValue item in report)
                        output.Add(item.ToString());

                    String logFile = fi.Directory.FullName + "/log_" + nowStamp + ".txt";
                    File.WriteAllLines(logFile, output);
                    try
                    {
                        // result.script is optional; if any part of that path is missing, the
                        // sresult_ file is silently not written.
                        BsonArray scriptArray = executeResult["result"].AsBsonDocument["script"].AsBsonArray;
                        String scriptReport = fi.Directory.FullName + "/sresult_" + nowStamp + ".json";
                        File.WriteAllText(scriptReport, Tools.PrettyPrint(scriptArray.ToString()), Encoding.UTF8);
                    }
                    catch { }

                    // The email attaches only the log file and is a separate Postman call that
                    // uses the same utid.
                    if (to.Count != 0)
                    {
                        List<String> attach = new List<string>();
                        attach.Add(logFile);
                        BsonDocument envelope = new BsonDocument();
                        envelope["method"] = "Postman";
                        envelope["subject"] = "Processed " + sourceFileName;
                        envelope["body"] = "Processing of " + sourceFileName + " complete";
                        envelope["to"] = MongoTools.ArrayToBSonArray(to);
                        envelope["attach"] = MongoTools.ArrayToBSonArray(attach);
                        envelope["project"] = targetProject;
                        envelope["user"] = utid;
                        BsonDocument envelopeResult = OAClientSocket.ProcessCall(envelope.ToString());
                        Console.WriteLine(GoodResponse(envelopeResult) ? "Email Sent" : "Email Failed");
                    }
                    else {
                        Console.WriteLine("No Email confirmation requested (\"to\":[])");
                    }
                }
                else
                {
                    File.WriteAllText(fi.Directory.FullName + "/" + sourceFileName + "_error.txt", executeResult.ToString(), Encoding.UTF8);
                }

            }
            catch (Exception e)
            {
                // Any failure here, including a null script or reportingEntry, is rethrown with
                // this prefix and printed by Main's catch.
                throw new Exception("Exception in ProcessFile " + e.Message);
            }
        }
        /// <summary>
        /// Sets the value of the first entry whose key equals key, else appends a new key/value
        /// document; every entry must be a document with a key field or the lookup throws, and
        /// setting the same key twice keeps one entry.
        /// </summary>
        private static void ReplaceOrAddVariable(BsonArray variables, String key, String value)
        {
            foreach (BsonDocument item in variables)
            {
                if (item["key"] == key)
                {
                    item["value"] = value;
                    return;
                }
            }
            BsonDocument bd = new BsonDocument();
            bd.Add("key", key);
            bd.Add("value", value);
            variables.Add(bd);
        }
        /// <summary>
        /// Both fields must exist with the right types; any lookup or cast failure, or a null
        /// response, returns false.
        /// </summary>
        private static bool GoodResponse(BsonDocument response) {
            try
            {
                return response["executed"].AsBoolean && response["errors"].AsBsonArray.Count == 0;
            }
            catch { }
            return false;
        }
    }
}
