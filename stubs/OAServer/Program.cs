// Stand-in for the server that LanmeVel talks to: the real one cannot be had here.
// It serves only the calls the client makes (SystemLogin, ExecuteScript, Postman) on
// 127.0.0.1:5555, one connection after another; a request is UTF-8 JSON ended by ESC, and
// so is the reply. Every reply is built from the request; nothing is kept beyond the
// user ids handed out while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace OAServer
{
    public class Program
    {
        const byte TERMINATOR = 27;

        static HashSet<String> users = new HashSet<String>();

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5555);
            listener.Start();
            Console.WriteLine("OAServer stand-in listening on 127.0.0.1:5555");
            Serve(listener);
        }

        /// <summary>
        /// Serves one connection after another until the listener is stopped.
        /// </summary>
        public static void Serve(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    using (client)
                    {
                        NetworkStream stream = client.GetStream();
                        BsonDocument reply = Answer(ReadRequest(stream));
                        byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJson());
                        stream.Write(bytes, 0, bytes.Length);
                        stream.WriteByte(TERMINATOR);
                    }
                }
                catch (IOException e)
                {
                    // A client that left without waiting for its reply, such as a port check.
                    Console.WriteLine("Connection lost: " + e.Message);
                }
            }
        }

        static String ReadRequest(NetworkStream stream)
        {
            MemoryStream received = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != TERMINATOR)
                received.WriteByte((byte)b);
            return Encoding.UTF8.GetString(received.ToArray());
        }

        static BsonDocument Answer(String text)
        {
            BsonDocument request;
            try
            {
                request = BsonSerializer.Deserialize<BsonDocument>(text);
            }
            catch (Exception)
            {
                Console.WriteLine("Request that does not parse");
                return Reply("Request does not parse as JSON");
            }
            String method = request.GetValue("method", "").ToString();
            BsonDocument reply;
            try
            {
                switch (method)
                {
                    case "SystemLogin": reply = Login(request); break;
                    case "ExecuteScript": reply = Execute(request); break;
                    case "Postman": reply = Postman(request); break;
                    default: reply = Reply("Unknown method '" + method + "'"); break;
                }
            }
            catch (Exception e)
            {
                reply = Reply(method + " failed: " + e.Message);
            }
            Console.WriteLine(method + ": executed " + reply["executed"] + " " + reply["errors"]);
            return reply;
        }

        static BsonDocument Reply(params String[] errors)
        {
            return new BsonDocument { { "executed", errors.Length == 0 }, { "errors", new BsonArray(errors) } };
        }

        static BsonDocument Login(BsonDocument request)
        {
            foreach (String key in new[] { "company", "username", "password" })
            {
                if (request.GetValue(key, "").ToString() == "")
                    return Reply("Missing " + key);
            }
            String utid = Guid.NewGuid().ToString();
            users.Add(utid);
            return Reply().Add("details", new BsonDocument("utid", utid));
        }

        static BsonDocument Execute(BsonDocument request)
        {
            if (!users.Contains(request.GetValue("user", "").ToString()))
                return Reply("Unknown user");
            BsonArray steps = request["script"].AsBsonArray;
            BsonDocument defines = null;
            for (int i = 0; i < steps.Count; i++)
            {
                if (!steps[i].IsBsonDocument || !steps[i].AsBsonDocument.GetValue("method", BsonNull.Value).IsString)
                    return Reply("Step " + (i + 1) + " has no method");
                if (defines == null && steps[i]["method"] == "Defines")
                    defines = steps[i].AsBsonDocument;
            }
            BsonArray variables = defines == null ? new BsonArray() : defines["variables"].AsBsonArray;
            BsonArray report = new BsonArray();
            BsonArray result = new BsonArray();
            for (int i = 0; i < steps.Count; i++)
            {
                report.Add("step " + (i + 1) + " " + steps[i]["method"] + " done");
                result.Add(Object.ReferenceEquals(steps[i], defines) ? defines : Substitute(steps[i], variables));
            }
            return Reply().Add("report", report).Add("result", new BsonDocument("script", result));
        }

        /// <summary>
        /// Replaces each Defines variable's key by its value in every string, nested documents and arrays
        /// included.
        /// </summary>
        static BsonValue Substitute(BsonValue value, BsonArray variables)
        {
            if (value.IsString)
            {
                String text = value.AsString;
                foreach (BsonValue variable in variables)
                    text = text.Replace(variable["key"].ToString(), variable["value"].ToString());
                return text;
            }
            if (value.IsBsonDocument)
            {
                BsonDocument copy = new BsonDocument();
                foreach (BsonElement element in value.AsBsonDocument)
                    copy.Add(element.Name, Substitute(element.Value, variables));
                return copy;
            }
            if (value.IsBsonArray)
            {
                BsonArray copy = new BsonArray();
                foreach (BsonValue item in value.AsBsonArray)
                    copy.Add(Substitute(item, variables));
                return copy;
            }
            return value;
        }

        static BsonDocument Postman(BsonDocument request)
        {
            if (!users.Contains(request.GetValue("user", "").ToString()))
                return Reply("Unknown user");
            List<FileInfo> attachments = new List<FileInfo>();
            foreach (BsonValue path in request.GetValue("attach", new BsonArray()).AsBsonArray)
            {
                if (!File.Exists(path.ToString()))
                    return Reply("Attachment not found: " + path);
                attachments.Add(new FileInfo(path.ToString()));
            }
            Console.WriteLine("Mail to: " + String.Join(", ", request.GetValue("to", new BsonArray()).AsBsonArray));
            Console.WriteLine("Subject: " + request.GetValue("subject", ""));
            Console.WriteLine(request.GetValue("body", "").ToString());
            foreach (FileInfo attachment in attachments)
                Console.WriteLine("Attached: " + attachment.Name + " (" + attachment.Length + " bytes)");
            return Reply();
        }
    }
}
