/*
 * Each JobTests case runs the program with Workspace.Run in a temporary folder under a
 * pseudo-terminal, usually with StandIn serving port 5555 inside the test process. It then checks
 * three things: what the program printed, what the server logged in StandIn.Log, and the records
 * left in out/. Runs that call the server start StandIn before Workspace, so the using blocks
 * dispose the folder first and stop the server last.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Xunit;

namespace LanmeVel.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The bare newline accepts the config default for YEAR ('2026'), and "yes" is typed for
        /// CLOSE. The last answer is a single "y" with no newline; AnyKeyButYQuitsWithoutRecords
        /// shows that any other key quits.
        /// </summary>
        static readonly (String, String)[] DefaultAnswerThenStart = { ("Fiscal year", "\n"), ("Close period", "yes\n"), ("Start Processing?", "y") };

        [Fact]
        public void ConfigErrorsEndTheRunWithTheirMessage()
        {
            using (Workspace space = new Workspace())
            {
                Assert.Contains("missing config file", space.Run(""));
                // "company: [" does not parse, so this run stops on the parse error.
                File.WriteAllText(space.PathOf("broken.json"), "company: [");
                Assert.Contains("Failed to parse ini file", space.Run("broken.json"));
                // Run writes Config out again on each call, so removing the key here affects only
                // the third run.
                space.Config.Remove("password");
                Assert.Contains("Required key 'password' is missing", space.Run());
            }
        }

        [Fact]
        public void FullRunExecutesTheFilledScriptSavesTheRecordsAndMailsTheLog()
        {
            using (StandIn server = new StandIn())
            using (Workspace space = new Workspace())
            {
                String output = space.Run("config.json", DefaultAnswerThenStart);

                Assert.Contains("Found data.txt", output);
                Assert.Contains("Found Lookup.TXT", output);
                Assert.Contains("Script Executed", output);
                Assert.Contains("Email Sent", output);
                // StandIn's Postman prints "Attached: name (length bytes)" for each existing
                // attachment, so this shows that the mail carried the run's log_ file.
                Assert.Matches(@"Attached: log_\d{14}\.txt \(\d+ bytes\)", server.Log);

                String stamp = Regex.Match(Path.GetFileName(space.Records().First(f => f.Contains("log_"))), @"\d{14}").Value;
                DateTime written = DateTime.ParseExact(stamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                // Workspace sets TZ so that it is about 15:00 local time. A stamp taken from a
                // 12-hour clock would read 03 and miss by about 720 minutes, far beyond the
                // 5-minute window.
                Assert.True(Math.Abs((DateTime.UtcNow.AddHours(Workspace.AfternoonOffset) - written).TotalMinutes) < 5, "stamp " + stamp + " is not the local 24-hour time");

                BsonArray variables = BsonSerializer.Deserialize<BsonArray>(space.Record("tscript_"))[0]["variables"].AsBsonArray;
                // The Defines step sent to the server lists the script's own variables first. Then
                // come the scanning folders, file variables, general variables and input
                // variables, in config order, each key wrapped in % signs.
                Assert.Equal(new[] { "%MODE%", "%SRC%", "%REF%", "%REPORT%", "%RUN%", "%YEAR%", "%CLOSE%" }, variables.Select(v => v["key"].AsString));
                // MODE appears only once: the config's 'final' replaced the script's 'draft' at
                // the script's position instead of adding a second key.
                Assert.Equal("final", variables[0]["value"]);
                Assert.Equal(space.PathOf("in", "data.txt"), variables[1]["value"]);
                // A scanning folder's variable holds the full path of the file found, keeping its
                // own case: Lookup.TXT matched the extension 'txt'.
                Assert.Equal(space.PathOf("ref", "Lookup.TXT"), variables[2]["value"]);
                Assert.Equal(space.Dir + "/out/report.txt", variables[3]["value"]);
                // %DSTAMP% in 'run_%DSTAMP%' expands to an 8-digit date, an underscore and a
                // 6-digit time.
                Assert.Matches(@"^run_\d{8}_\d{6}$", variables[4]["value"].AsString);
                Assert.Equal("2026", variables[5]["value"]);
                Assert.Equal("yes", variables[6]["value"]);

                // The log starts with an empty line, followed by the report lines StandIn's
                // Execute returned, one per step.
                Assert.Equal(new[] { "", "step 1 Defines done", "step 2 Import done", "step 3 Close done" }, File.ReadAllLines(Directory.GetFiles(space.PathOf("out"), "log_*").Single()));

                BsonArray result = BsonSerializer.Deserialize<BsonArray>(space.Record("sresult_"));
                Assert.Equal(space.PathOf("in", "data.txt"), result[1]["file"]);
                Assert.Equal(space.PathOf("ref", "Lookup.TXT"), result[1]["options"]["lookup"][0]);
                Assert.Equal("2026", result[1]["options"]["year"]);
                // StandIn substitutes with the Defines it receives, so 'final' here confirms that
                // the sent Defines carried the config value.
                Assert.Equal("final", result[2]["mode"]);
                Assert.Equal("yes", result[2]["when"]);
                Assert.Equal(variables[4]["value"], result[2]["run"]);

                // The script_ record keeps the script exactly as written, placeholders unfilled.
                Assert.Equal(space.Script, BsonSerializer.Deserialize<BsonArray>(space.Record("script_")));
                String ini = space.Record("ini_");
                // The ini_ record holds the config after expansion, with the same stamp as the RUN
                // variable.
                Assert.DoesNotContain("%DSTAMP%", ini);
                Assert.Contains(variables[4]["value"].AsString, ini);
            }
        }

        [Fact]
        public void EmptyScanningFolderEndsTheRunBeforeTheScriptIsSent()
        {
            using (StandIn server = new StandIn())
            using (Workspace space = new Workspace())
            {
                File.Delete(space.PathOf("ref", "Lookup.TXT"));
                // Run is given no answers, so the missing file must end the run without it waiting
                // at any prompt.
                Assert.Contains("file not found in ref", space.Run());
                // Login has already reached the server when the scan fails.
                Assert.Contains("SystemLogin", server.Log);
                Assert.DoesNotContain("ExecuteScript", server.Log);
            }
        }

        [Fact]
        public void AnyKeyButYQuitsWithoutRecords()
        {
            using (StandIn server = new StandIn())
            using (Workspace space = new Workspace())
            {
                Assert.Contains("Quitting", space.Run("config.json", ("Fiscal year", "\n"), ("Close period", "\n"), ("Start Processing?", "n")));
                Assert.Empty(space.Records());
                Assert.DoesNotContain("ExecuteScript", server.Log);
            }
        }

        [Fact]
        public void FailedScriptLeavesTheReplyInAnErrorFile()
        {
            using (StandIn server = new StandIn())
            using (Workspace space = new Workspace())
            {
                // The added fourth step has no method, so StandIn rejects the whole script with
                // executed false.
                space.Script.Add(new BsonDocument("file", "%SRC%"));
                Assert.Contains("Script Failed", space.Run("config.json", DefaultAnswerThenStart));
                // The failure reply goes to the REPORT path with "_error.txt" appended.
                Assert.Contains("Step 4 has no method", File.ReadAllText(space.PathOf("out", "report.txt_error.txt")));
                Assert.DoesNotContain("Postman", server.Log);
            }
        }

        [Fact]
        public void EmptyToSendsNoMail()
        {
            using (StandIn server = new StandIn())
            using (Workspace space = new Workspace())
            {
                space.Config["to"] = new BsonArray();
                Assert.Contains("No Email confirmation requested", space.Run("config.json", DefaultAnswerThenStart));
                Assert.DoesNotContain("Postman", server.Log);
            }
        }

        [Fact]
        public void ServerChecksAndCallsFailCleanlyWithNothingListening()
        {
            Assert.False(OAClientSocket.TestServer());
            Assert.False(OAClientSocket.IsPortOpen(Login.GetURL(), Login.GetPort(), TimeSpan.FromSeconds(1)));
            // Finalizers run before the count, so descriptors freed by earlier garbage cannot
            // change the count taken around the call.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            int handles = Directory.GetFileSystemEntries("/proc/self/fd").Length;
            BsonDocument reply = OAClientSocket.ProcessCall("{\"method\":\"SystemLogin\"}");
            // An equal count of entries in /proc/self/fd shows that the failed connection leaves
            // no descriptor open.
            Assert.Equal(handles, Directory.GetFileSystemEntries("/proc/self/fd").Length);
            Assert.False(reply["executed"].AsBoolean);
            // The refused connection comes back as an error reply rather than an exception.
            Assert.Equal("Connection to Server Failed", reply["errors"][0]);
            using (new StandIn())
            {
                Assert.True(OAClientSocket.TestServer());
                Assert.True(OAClientSocket.IsPortOpen(Login.GetURL(), Login.GetPort(), TimeSpan.FromSeconds(1)));
            }
        }

        [Fact]
        public void ReplySplitInsideAMultiByteCharacterDecodesIntact()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5555);
            listener.Start();
            Thread server = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.NoDelay = true;
                    NetworkStream stream = client.GetStream();
                    // The server reads the client's request up to its ESC terminator before
                    // replying.
                    while (stream.ReadByte() != 27) { }
                    byte[] reply = Encoding.UTF8.GetBytes("{\"executed\":true,\"errors\":[],\"report\":[\"Año contable cerrado\"]}\u001b");
                    // 0xC3 is the lead byte of the two-byte UTF-8 'ñ'. Adding 1 ends the first
                    // write right after it, leaving the character split across two writes.
                    int split = Array.IndexOf(reply, (byte)0xC3) + 1;
                    stream.Write(reply, 0, split);
                    // NoDelay and the pause make the client see two separate reads. Decoding each
                    // read on its own would break 'ñ' into replacement characters.
                    Thread.Sleep(200);
                    stream.Write(reply, split, reply.Length - split);
                }
            });
            server.Start();
            try
            {
                Assert.Equal("Año contable cerrado", OAClientSocket.ProcessCall("{}")["report"][0]);
            }
            finally
            {
                // Join comes before Stop, so the accepted client is closed before the listener
                // goes away.
                server.Join();
                listener.Stop();
            }
        }
    }
}
