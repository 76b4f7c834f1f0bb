// Stand-in for TikFinity's local WebSocket server, which this machine does not have. It listens on
// loopback, accepts WebSocket clients one after another, sends each line of standard input as one
// text message to every connected client and closes the connections at end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class TikFinityServer : IDisposable
    {
        readonly TcpListener listener;
        readonly List<WebSocket> clients = new List<WebSocket>();

        public TikFinityServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                var ignored = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            WebSocket socket = null;
            try
            {
                var stream = client.GetStream();
                var key = ReadUpgradeKey(stream);
                if (key == null) { client.Close(); return; }
                string accept;
                using (var sha = SHA1.Create())
                    accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                // The client counts as connected from the moment its handshake is answered.
                lock (clients)
                {
                    stream.Write(response, 0, response.Length);
                    socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                    clients.Add(socket);
                }
                Console.Error.WriteLine("Client connected from " + client.Client.RemoteEndPoint);
                var buffer = new byte[4096];
                while ((await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception error) when (error is IOException || error is WebSocketException || error is ObjectDisposedException) { }
            lock (clients) clients.Remove(socket);
            client.Close();
        }

        // Reads the HTTP upgrade request up to its blank line and returns its Sec-WebSocket-Key.
        static string ReadUpgradeKey(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                var b = stream.ReadByte();
                if (b < 0 || head.Length > 16384) return null;
                head.Append((char)b);
            }
            foreach (var line in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) return line.Substring(18).Trim();
            return null;
        }

        /// <summary>
        /// Each line goes out byte for byte as one text message, with no event wrapping or framing
        /// added, so any event format a client expects has to be typed in full on standard input.
        /// </summary>
        public int Send(string text)
        {
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
            var sent = 0;
            lock (clients)
                foreach (var socket in clients.ToArray())
                {
                    try { socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); sent++; }
                    catch (Exception error) when (error is IOException || error is WebSocketException || error is ObjectDisposedException) { clients.Remove(socket); }
                }
            return sent;
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (var socket in clients)
                {
                    try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "end of input", CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (Exception error) when (error is IOException || error is WebSocketException || error is ObjectDisposedException) { }
                    socket.Dispose();
                }
                clients.Clear();
            }
        }

        public static int Main(string[] args)
        {
            using (var server = new TikFinityServer(args.Length > 0 ? int.Parse(args[0]) : 21213))
            {
                Console.Error.WriteLine("Listening on ws://localhost:" + server.Port + "/; each line typed here goes to every client");
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Length > 0) Console.Error.WriteLine("Sent to " + server.Send(line) + " client(s)");
            }
            return 0;
        }
    }
}
