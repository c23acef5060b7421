/*
 * Sends one JSON request per TCP connection to the fixed server endpoint and parses the reply into
 * a BSON document. ProcessCall appends CRLF and character 27 to the request, then reads until that
 * character appears in the reply and cuts the text there. A connection failure, a connection
 * closed before the terminator, or an empty reply returns the shared socketError document, which
 * Program's GoodResponse treats as failure. IsPortOpen and TestServer only check that the port
 * accepts a connection within a timeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;

namespace LanmeVel
{
    public class OAClientSocket
    {
        /// <summary>
        /// Size of the receive buffer allocated on every ProcessCall; a single Receive returns at
        /// most this many bytes.
        /// </summary>
        public static int MAX_BUFFER_SIZE = 128000000;
        public static char SOCKET_TERMINATOR = (char)27;

        /// <summary>
        /// The same instance is returned on every failure, shaped like a server reply with executed
        /// false and one error, so GoodResponse reports failure and callers reading other fields
        /// such as details throw.
        /// </summary>
        private static BsonDocument socketError = (new BsonDocument("executed", false)).Add("errors", new BsonArray().Add("Connection to Server Failed"));

        public static BsonDocument ProcessCall(String message) 
        {
            Byte[] bytesReceived = new Byte[MAX_BUFFER_SIZE];

            try
            {
                IPAddress ipAddress = IPAddress.Parse(Login.GetURL());
                SocketType socketType = SocketType.Stream;
                ProtocolType protocolType = ProtocolType.Tcp;
                int destinationPort = Login.GetPort();
                
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, destinationPort);
                using Socket GARBEROSocketClient = new Socket(ipAddress.AddressFamily, socketType, protocolType);

                try
                {
                    GARBEROSocketClient.Connect(ipEndPoint);

                    string fromServer = "";
                    // Keeps a multi-byte UTF-8 character that is split across two receives.
                    System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
                    GARBEROSocketClient.Send(LanmeVel.BSCon.StringToBytes(message + "\r\n" + OAClientSocket.SOCKET_TERMINATOR.ToString()));
                    while (true)
                    {
                        int rec = GARBEROSocketClient.Receive(bytesReceived);
                        // Zero means the server closed the connection; any text received without a
                        // terminator is discarded and the error document returned.
                        if (rec == 0)
                            return socketError;

                        if (rec == -1)
                            break;

                        if (rec > 0)
                        {
                            char[] chars = new char[decoder.GetCharCount(bytesReceived, 0, rec)];
                            fromServer = fromServer + new String(chars, 0, decoder.GetChars(bytesReceived, 0, rec, chars, 0));
                            int pos = fromServer.IndexOf(OAClientSocket.SOCKET_TERMINATOR);

                            // Once the terminator is found past index 1, it and everything after
                            // it are dropped and reading stops.
                            if (pos > 1)
                            {
                                fromServer = fromServer.Substring(0, pos);
                                break;
                            }

                            // Text from the first NUL character on is dropped, unless the NUL is
                            // the very first character.
                            pos = fromServer.IndexOf('\0');
                            if (pos > 0)
                                fromServer = fromServer.Substring(0, pos);

                        }
                    }
                    GARBEROSocketClient.Shutdown(SocketShutdown.Both);
                    GARBEROSocketClient.Close();

                    // An unparseable reply makes Serialize return null, so callers can receive
                    // null here rather than socketError.
                    if (fromServer != "")
                    {
                        int pos = fromServer.IndexOf('\0');
                        if (pos > 0)
                            fromServer = fromServer.Substring(0, pos);

                        return MongoTools.Serialize(fromServer);
                    }

                    return socketError;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return socketError;
        }

        public static bool IsPortOpen(string host, int port, TimeSpan timeout)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Waiting on the handle bounds the attempt by timeout; a timeout returns
                    // false, and a refused connection makes EndConnect throw, which also returns
                    // false.
                    var result = client.BeginConnect(host, port, null, null);
                    var success = result.AsyncWaitHandle.WaitOne(timeout);
                    if (!success)
                    {
                        return false;
                    }
                    client.EndConnect(result);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static bool TestServer() {
            return IsPortOpen(Login.GetURL(), Login.GetPort(), TimeSpan.FromSeconds(3));
        }

    }

}
