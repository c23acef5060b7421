using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Xunit;

// Every test that runs the program or uses port 5555 must run alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeVel.Tests
{
    /// <summary>
    /// The server stand-in from stubs/ on 127.0.0.1:5555 inside the test process; Log holds
    /// what it printed while it ran.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 5555);
        readonly Thread thread;
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new StringWriter();

        public StandIn()
        {
            Console.SetOut(TextWriter.Synchronized(log));
            listener.Start();
            thread = new Thread(() => OAServer.Program.Serve(listener));
            thread.Start();
        }

        public String Log => log.ToString();

        public void Dispose()
        {
            listener.Stop();
            thread.Join();
            Console.SetOut(console);
        }
    }

    /// <summary>
    /// A temp folder with a config, a script, two scanning folders with one input file each and
    /// the reporting folder out/, from which the program runs under a pseudo-terminal.
    /// </summary>
    sealed class Workspace : IDisposable
    {
        public readonly String Dir = Directory.CreateTempSubdirectory("lanmevel").FullName;

        public BsonDocument Config = BsonDocument.Parse(@"{
            company: 'acme', username: 'clerk', password: 'secret',
            scanExtension: 'txt', targetProject: 'ledger',
            scanningFolders: [ { SRC: 'in' }, { REF: 'ref' } ],
            fileVariables: [ { REPORT: 'out/report.txt' } ],
            generalVariables: [ { RUN: 'run_%DSTAMP%' }, { MODE: 'final' } ],
            inputVariables: [ { variable: 'YEAR', prompt: 'Fiscal year', default: '2026' },
                              { variable: 'CLOSE', prompt: 'Close period', default: 'no' } ],
            reportOn: 'REPORT', scriptFile: 'script.json', to: [ 'clerk@example.com' ] }");

        public BsonArray Script = BsonSerializer.Deserialize<BsonArray>(@"[
            { method: 'Defines', variables: [ { key: '%MODE%', value: 'draft' } ] },
            { method: 'Import', file: '%SRC%', options: { lookup: [ '%REF%' ], year: '%YEAR%' } },
            { method: 'Close', mode: '%MODE%', when: '%CLOSE%', run: '%RUN%' } ]");

        public Workspace()
        {
            foreach (String folder in new[] { "in", "ref", "out" })
                Directory.CreateDirectory(PathOf(folder));
            File.WriteAllText(PathOf("in", "data.txt"), "4000;125.50\n");
            File.WriteAllText(PathOf("ref", "Lookup.TXT"), "4000;Sales\n");
        }

        public String PathOf(params String[] parts) => Path.Combine(Dir, Path.Combine(parts));

        public String[] Records() => Directory.GetFiles(PathOf("out"));

        public String Record(String prefix) => File.ReadAllText(Assert.Single(Directory.GetFiles(PathOf("out"), prefix + "*")));

        /// <summary>
        /// Hours from UTC of the zone the program runs in, where it is now mid-afternoon, so that
        /// a 12-hour clock would show in its stamps.
        /// </summary>
        public static readonly int AfternoonOffset = (15 - DateTime.UtcNow.Hour + 36) % 24 - 12;

        /// <summary>
        /// Writes the config and the script, runs the program with the given arguments and types
        /// each answer once the output holds its prompt; returns all the program printed.
        /// </summary>
        public String Run(String args = "config.json", params (String prompt, String answer)[] answers)
        {
            File.WriteAllText(PathOf("config.json"), Config.ToJson());
            File.WriteAllText(PathOf("script.json"), Script.ToJson());
            String dll = Path.Combine(AppContext.BaseDirectory, "LanmeVel.dll");
            ProcessStartInfo start = new ProcessStartInfo("script") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("-qec");
            start.ArgumentList.Add("dotnet " + dll + " " + args);
            start.ArgumentList.Add("/dev/null");
            start.Environment["TERM"] = "xterm";
            start.Environment["TZ"] = "Etc/GMT" + (AfternoonOffset > 0 ? "-" : "+") + Math.Abs(AfternoonOffset);
            StringBuilder output = new StringBuilder();
            using (Process process = Process.Start(start))
            {
                Thread reader = new Thread(() =>
                {
                    char[] buffer = new char[4096];
                    int read;
                    while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                        lock (output) output.Append(buffer, 0, read);
                });
                reader.Start();
                int from = 0;
                foreach (var (prompt, answer) in answers)
                {
                    DateTime until = DateTime.Now.AddSeconds(30);
                    int at;
                    while ((at = Printed(output).IndexOf(prompt, from, StringComparison.Ordinal)) < 0)
                    {
                        Assert.True(DateTime.Now < until, "no prompt '" + prompt + "' in:\n" + Printed(output));
                        Thread.Sleep(50);
                    }
                    from = at + prompt.Length;
                    process.StandardInput.Write(answer);
                    process.StandardInput.Flush();
                }
                Assert.True(process.WaitForExit(60000), "the program did not end:\n" + Printed(output));
                process.StandardInput.Close();
                reader.Join();
            }
            return Printed(output);
        }

        static String Printed(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
