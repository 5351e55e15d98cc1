/*
 * Stand-in for the sing-box engine, which no package registry here serves. It takes
 * "run -c <config.json>" and does, for real, what the client uses of the engine:
 * - experimental.clash_api: a loopback HTTP API on external_controller that wants
 *   "Authorization: Bearer <secret>" and serves GET /version, GET /connections (what it is
 *   relaying now) and the WebSocket /traffic ({"up":N,"down":N} each second, bytes relayed);
 * - every "mixed" inbound: an HTTP proxy (CONNECT and plain HTTP) that wants one of the inbound's
 *   users by Basic proxy authentication and relays straight to the target, with no tunnel;
 * - log.output: warnings and errors go to that file unless log.disabled is set.
 * The TUN inbound, DNS, outbounds and route rules are not acted on. Ctrl+C, or SIGINT under Mono,
 * stops it with exit code 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Tortetix.Stubs.SingBox
{
    internal static class Program
    {
        private static readonly ManualResetEvent Stop = new ManualResetEvent(false);
        private static readonly List<Connection> Active = new List<Connection>();
        private static long uploadTotal, downloadTotal;
        private static StreamWriter log;
        private static string secret = "";

        private sealed class Connection
        {
            public string Id = Guid.NewGuid().ToString();
            public Dictionary<string, object> Metadata;
            public string Start = DateTime.UtcNow.ToString("o");
            public long Upload, Download;
        }

        private static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "run" || args[1] != "-c")
            {
                Console.Error.WriteLine("usage: sing-box run -c <config.json>");
                return 1;
            }
            var config = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(args[2]));
            var logSection = Section(config, "log");
            if (logSection.ContainsKey("output") && !Equals(logSection.ContainsKey("disabled") ? logSection["disabled"] : false, true))
                log = new StreamWriter(new FileStream((string)logSection["output"], FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
            var listeners = new List<TcpListener>();
            try
            {
                var api = Section(Section(config, "experimental"), "clash_api");
                if (api.ContainsKey("external_controller"))
                {
                    secret = api.ContainsKey("secret") ? (string)api["secret"] : "";
                    string[] address = ((string)api["external_controller"]).Split(':');
                    listeners.Add(Listen(address[0], int.Parse(address[1]), ServeApi));
                }
                object inbounds;
                foreach (Dictionary<string, object> inbound in config.TryGetValue("inbounds", out inbounds) ? (System.Collections.ArrayList)inbounds : new System.Collections.ArrayList())
                {
                    if ((string)inbound["type"] != "mixed") continue;
                    // Unlike sing-box, where users is optional on a mixed inbound and leaving it
                    // out disables authentication, this lookup fails when an inbound has no users
                    // list.
                    var users = ((System.Collections.ArrayList)inbound["users"]).Cast<Dictionary<string, object>>()
                        .Select(u => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(u["username"] + ":" + u["password"]))).ToList();
                    listeners.Add(Listen((string)inbound["listen"], (int)inbound["listen_port"], client => ServeProxy(client, users)));
                }
            }
            catch (SocketException ex)
            {
                Log("ERROR", "start service: " + ex.Message);
                return 1;
            }
            // Under Mono without a terminal, Console.CancelKeyPress is not raised; Mono.Posix's
            // UnixSignal, looked up at run time, reports SIGINT instead. It has no OS handle, so
            // only its own WaitOne can wait on it.
            Type signal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (signal != null)
            {
                Type signum = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                var interrupt = (WaitHandle)Activator.CreateInstance(signal, Enum.Parse(signum, "SIGINT"));
                new Thread(() => { interrupt.WaitOne(); Stop.Set(); }) { IsBackground = true }.Start();
            }
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Stop.Set(); };
            Stop.WaitOne();
            foreach (TcpListener listener in listeners) listener.Stop();
            if (log != null) log.Dispose();
            return 0;
        }

        private static Dictionary<string, object> Section(Dictionary<string, object> parent, string name)
        {
            object value;
            return parent.TryGetValue(name, out value) ? (Dictionary<string, object>)value : new Dictionary<string, object>();
        }

        private static void Log(string level, string message)
        {
            if (log != null) lock (log) log.WriteLine(DateTime.Now.ToString("zzz yyyy-MM-dd HH:mm:ss") + " " + level + " " + message);
        }

        private static TcpListener Listen(string address, int port, Func<TcpClient, Task> serve)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(async () =>
                    {
                        using (client)
                            try { await serve(client); }
                            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) { }
                    });
                }
            });
            return listener;
        }

        /// <summary>Reads a header block up to the empty line, one byte at a time, so no body byte is consumed.</summary>
        private static List<string> ReadHead(Stream stream)
        {
            var lines = new List<string>();
            var line = new List<byte>();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0 || line.Count > 16384) return null;
                if (b != '\n') { line.Add((byte)b); continue; }
                string text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
                line.Clear();
                if (text.Length == 0) return lines;
                lines.Add(text);
            }
        }

        private static string Header(List<string> head, string name)
        {
            string line = head.Skip(1).FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
            return line == null ? null : line.Substring(name.Length + 1).Trim();
        }

        private static async Task Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }

        private static Task Reply(Stream stream, string status, string json)
        {
            return Write(stream, "HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: "
                + Encoding.UTF8.GetByteCount(json) + "\r\nConnection: close\r\n\r\n" + json);
        }

        private static async Task ServeApi(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            List<string> head = ReadHead(stream);
            if (head == null || head.Count == 0) return;
            string[] request = head[0].Split(' ');
            string path = request.Length > 1 ? request[1].Split('?')[0] : "";
            var json = new JavaScriptSerializer();
            // Every path needs the Bearer header. GET /version answers with a fixed version string
            // here, whereas the real engine reports its own build version.
            if (Header(head, "Authorization") != "Bearer " + secret)
                await Reply(stream, "401 Unauthorized", "{\"message\":\"Unauthorized\"}");
            else if (request[0] == "GET" && path == "/version")
                await Reply(stream, "200 OK", "{\"version\":\"stand-in\",\"premium\":false,\"meta\":true}");
            else if (request[0] == "GET" && path == "/connections")
            {
                object[] connections;
                // Each connection is reported with chain direct and rule final, whatever the
                // configured route rules say, because this program dials every target itself. The
                // real engine reports the outbound chain and the rule that matched.
                lock (Active) connections = Active.Select(c => (object)new Dictionary<string, object> {
                    { "id", c.Id }, { "metadata", c.Metadata }, { "upload", Interlocked.Read(ref c.Upload) },
                    { "download", Interlocked.Read(ref c.Download) }, { "start", c.Start }, { "chains", new[] { "direct" } },
                    { "rule", "final" }, { "rulePayload", "" } }).ToArray();
                await Reply(stream, "200 OK", json.Serialize(new Dictionary<string, object> {
                    { "downloadTotal", Interlocked.Read(ref downloadTotal) }, { "uploadTotal", Interlocked.Read(ref uploadTotal) },
                    { "connections", connections } }));
            }
            else if (request[0] == "GET" && path == "/traffic" && Header(head, "Sec-WebSocket-Key") != null)
                await StreamTraffic(stream, Header(head, "Sec-WebSocket-Key"));
            else
                await Reply(stream, "404 Not Found", "{\"message\":\"Resource not found\"}");
        }

        /// <summary>
        /// Answers the WebSocket handshake and sends one unmasked text frame a second with the bytes
        /// relayed since the last one; frames from the client are read and dropped until it closes.
        /// </summary>
        private static async Task StreamTraffic(NetworkStream stream, string key)
        {
            string accept;
            using (SHA1 sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            Task closed = Task.Run(async () =>
            {
                byte[] buffer = new byte[1024];
                try { while (await stream.ReadAsync(buffer, 0, buffer.Length) > 0 && (buffer[0] & 0x0F) != 0x8) { } }
                catch (Exception) { }
            });
            long lastUp = Interlocked.Read(ref uploadTotal), lastDown = Interlocked.Read(ref downloadTotal);
            while (await Task.WhenAny(closed, Task.Delay(1000)) != closed)
            {
                long up = Interlocked.Read(ref uploadTotal), down = Interlocked.Read(ref downloadTotal);
                byte[] payload = Encoding.UTF8.GetBytes("{\"up\":" + (up - lastUp) + ",\"down\":" + (down - lastDown) + "}");
                byte[] frame = new byte[] { 0x81, (byte)payload.Length }.Concat(payload).ToArray();
                await stream.WriteAsync(frame, 0, frame.Length);
                lastUp = up; lastDown = down;
            }
        }

        private static async Task ServeProxy(TcpClient client, List<string> users)
        {
            NetworkStream stream = client.GetStream();
            List<string> head = ReadHead(stream);
            if (head == null || head.Count == 0) return;
            string[] request = head[0].Split(' ');
            // Only a three-part HTTP request line is handled. A SOCKS handshake, which a real
            // mixed inbound also accepts on the same port, is closed without a reply.
            if (request.Length != 3) return;
            if (!users.Contains(Header(head, "Proxy-Authorization")))
            {
                await Write(stream, "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"sing-box\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            bool tunnel = request[0] == "CONNECT";
            Uri target = tunnel ? new Uri("http://" + request[1]) : new Uri(request[1]);
            var remote = new TcpClient();
            var connection = new Connection
            {
                Metadata = new Dictionary<string, object> {
                    { "network", "tcp" }, { "type", tunnel ? "HTTPConnect" : "HTTP" },
                    { "sourceIP", ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() },
                    { "sourcePort", ((IPEndPoint)client.Client.RemoteEndPoint).Port.ToString() },
                    { "host", target.Host }, { "destinationPort", target.Port.ToString() }, { "processPath", "" } }
            };
            using (remote)
            {
                try { await remote.ConnectAsync(target.Host, target.Port); }
                catch (SocketException ex)
                {
                    Log("WARN", "outbound/direct: dial " + target.Host + ":" + target.Port + ": " + ex.Message);
                    await Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                NetworkStream upstream = remote.GetStream();
                if (tunnel)
                    await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                else
                {
                    // The request goes on in origin form, without the proxy's own headers.
                    var forwarded = new StringBuilder(request[0] + " " + target.PathAndQuery + " " + request[2] + "\r\n");
                    foreach (string line in head.Skip(1).Where(l => !l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)))
                        forwarded.Append(line).Append("\r\n");
                    byte[] bytes = Encoding.ASCII.GetBytes(forwarded.Append("Connection: close\r\n\r\n").ToString());
                    await upstream.WriteAsync(bytes, 0, bytes.Length);
                    Count(connection, bytes.Length, true);
                }
                lock (Active) Active.Add(connection);
                try
                {
                    await Task.WhenAny(Relay(stream, upstream, connection, true), Relay(upstream, stream, connection, false));
                }
                finally { lock (Active) Active.Remove(connection); }
            }
        }

        private static async Task Relay(Stream from, Stream to, Connection connection, bool up)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int count;
                while ((count = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await to.WriteAsync(buffer, 0, count);
                    Count(connection, count, up);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
        }

        private static void Count(Connection connection, long bytes, bool up)
        {
            Interlocked.Add(ref up ? ref connection.Upload : ref connection.Download, bytes);
            Interlocked.Add(ref up ? ref uploadTotal : ref downloadTotal, bytes);
        }
    }
}
