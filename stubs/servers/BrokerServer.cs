// Replacement of the RPC broker server, on 127.0.0.1: it reads each EOT-ended request, decodes the
// broker's wire format and answers the sign-on RPCs as two zero segment bytes, the data and EOT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace StubServers
{
    public class BrokerServer : IDisposable
    {
        private const byte Eot = 4;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _sessions = new List<TcpClient>();

        public BrokerServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The port listened on, chosen by the system when the constructor was given 0.
        /// </summary>
        public int Port { get; }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var session = _listener.AcceptTcpClient();
                    lock (_sessions)
                        _sessions.Add(session);
                    new Thread(() => Serve(session)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient session)
        {
            string handle = null;
            var request = new List<byte>();
            try
            {
                var stream = session.GetStream();
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b != Eot)
                    {
                        request.Add((byte)b);
                        continue;
                    }
                    var reply = Answer(Encoding.ASCII.GetString(request.ToArray()), ref handle);
                    request.Clear();
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            session.Close();
        }

        /// <summary>
        /// The handle is set when the session's token is accepted.
        /// </summary>
        private static byte[] Answer(string request, ref string handle)
        {
            List<string> parameters;
            string name;
            try
            {
                name = Decode(request, out parameters);
            }
            catch (Exception ex)
            {
                return Reply(1, "Malformed request: " + ex.Message);
            }

            switch (name)
            {
                case "TCPConnect":
                    return Reply(0, "accept");
                case "XUS SIGNON SETUP":
                    return Reply(0, $"{Dns.GetHostName()}\r\nRPC broker server replacement\r\n{parameters.Count} setup parameters received");
                case "XUS ESSO VALIDATE":
                    if (parameters.Count != 1 || !IsValidToken(parameters[0]))
                        return Reply(1, "The identity token is not valid");
                    handle = "XWB" + Guid.NewGuid().ToString("N").ToUpperInvariant();
                    return Reply(0, "1");
                case "XUS GET TOKEN":
                    return Reply(0, handle ?? "NOT AUTHENTICATED");
                default:
                    return Reply(1, $"Remote procedure '{name}' doesn't exist on the server.");
            }
        }

        /// <summary>
        /// A reply with a non-zero application segment byte carries an error text.
        /// </summary>
        private static byte[] Reply(byte applicationSegment, string data)
        {
            return new byte[] { 0, applicationSegment }.Concat(Encoding.ASCII.GetBytes(data)).Concat(new[] { Eot }).ToArray();
        }

        /// <summary>
        /// Reads "[XWB]" and five characters, whose last is 4 for a command (a name) or 2 for an
        /// RPC (a version, then a name), then "5" and the parameters: literals ("0"), lists ("3")
        /// and empty ones ("4"). A list's chunks are joined in index order.
        /// </summary>
        private static string Decode(string request, out List<string> parameters)
        {
            if (!request.StartsWith("[XWB]") || request.Length < 10)
                throw new FormatException("no [XWB] header");
            var position = 10;
            if (request[9] == '2')
                ReadSPack(request, ref position);
            var name = ReadSPack(request, ref position);
            Expect(request, ref position, '5');

            parameters = new List<string>();
            while (position < request.Length)
            {
                switch (request[position++])
                {
                    case '0':
                        parameters.Add(ReadLPack(request, ref position));
                        break;
                    case '3':
                        var chunks = new SortedDictionary<int, string>();
                        while (request[position] != 'f')
                        {
                            chunks[int.Parse(ReadLPack(request, ref position))] = ReadLPack(request, ref position);
                            if (request[position] == 't')
                                position++;
                        }
                        parameters.Add(string.Concat(chunks.Values));
                        break;
                    case '4':
                        parameters.Add(null);
                        break;
                    default:
                        throw new FormatException($"unknown parameter type at {position - 1}");
                }
                Expect(request, ref position, 'f');
            }
            return name;
        }

        private static string ReadSPack(string request, ref int position)
        {
            var length = request[position];
            position += length + 1;
            return request.Substring(position - length, length);
        }

        private static string ReadLPack(string request, ref int position)
        {
            var length = int.Parse(request.Substring(position, 3));
            position += length + 3;
            return request.Substring(position - length, length);
        }

        private static void Expect(string request, ref int position, char expected)
        {
            if (position >= request.Length || request[position++] != expected)
                throw new FormatException($"'{expected}' expected at {position - 1}");
        }

        /// <summary>
        /// A token is valid when it is a token service reply whose status code ends in status/valid.
        /// </summary>
        private static bool IsValidToken(string token)
        {
            try
            {
                var code = XDocument.Parse(token).Element(TokenService.Soap + "Envelope")?.Element(TokenService.Soap + "Body")
                    ?.Element(TokenService.Trust + "RequestSecurityTokenResponse")?.Element(TokenService.Trust + "Status")
                    ?.Element(TokenService.Trust + "Code");
                return code != null && code.Value.EndsWith("status/valid");
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_sessions)
                _sessions.ForEach(session => session.Close());
        }
    }
}
