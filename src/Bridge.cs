/*
 * Runs one bridge per installation directory: it reads config.ini, then keeps a WebSocket client
 * connected to the configured server and reconnects 3 seconds after any failure. Each complete
 * text message is decoded as strict UTF-8 and passed to Gifts, which parses JSON gift events,
 * filters them by the configured gift name and streak completion, and turns each repeat unit into
 * an action with a coin value. Handoff tags each action with the session token from session.txt
 * and writes actions one at a time to action.ready through a temp file and rename. A 50 ms timer
 * pumps that queue, and BridgeLog writes every message to the console and a size-capped file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TTInteractive
{
    /// <summary>
    /// Holds the defaults below. Parse replaces each one only when a config line gives a valid
    /// value for it.
    /// </summary>
    sealed class Settings
    {
        internal bool Debug;
        internal Uri WebSocketUrl = new Uri("ws://localhost:21213/");
        internal string GiftName = "Rose";
        internal bool Enabled = true;

        /// <summary>
        /// Blank lines and lines starting with '#' or ';' are skipped, and keys are matched without
        /// regard to case. Unknown keys are ignored without a warning, and a later duplicate key
        /// overrides an earlier one. An invalid value logs a warning and keeps the previous value.
        /// The counter includes skipped lines, so warnings give the real line number in the file.
        /// </summary>
        internal static Settings Parse(IEnumerable<string> lines, Action<string> warn)
        {
            var settings = new Settings();
            var number = 0;
            foreach (var raw in lines)
            {
                number++;
                // Removes a leading byte order mark, so the first line of a UTF-8 file saved with
                // a BOM still parses.
                var line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                var split = line.IndexOf('=');
                // A result of -1 means the line has no '=', and 0 means the key is empty. Both
                // cases are rejected.
                if (split <= 0) { warn("Ignored config line " + number); continue; }
                var key = line.Substring(0, split).Trim().ToLowerInvariant();
                var value = line.Substring(split + 1).Trim();
                switch (key)
                {
                    case "websocket_url":
                        Uri uri;
                        if (Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                            (uri.Scheme == "ws" || uri.Scheme == "wss") && uri.Host.Length > 0 && uri.Fragment.Length == 0) settings.WebSocketUrl = uri;
                        else warn("Ignored invalid " + key + " on config line " + number);
                        break;
                    case "gift_name":
                        if (value.Length > 0) settings.GiftName = value; else warn("Ignored invalid " + key + " on config line " + number);
                        break;
                    case "enabled":
                        bool enabled;
                        if (bool.TryParse(value, out enabled)) settings.Enabled = enabled;
                        else warn("Ignored invalid " + key + " on config line " + number);
                        break;
                    case "log_level":
                        // Only "info" or "debug" are accepted, in any case, and debug logging is
                        // turned on only for "debug".
                        if (string.Equals(value, "info", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(value, "debug", StringComparison.OrdinalIgnoreCase))
                            settings.Debug = value.Equals("debug", StringComparison.OrdinalIgnoreCase);
                        else warn("Ignored invalid " + key + " on config line " + number);
                        break;
                }
            }
            return settings;
        }
    }

    sealed class BridgeLog
    {
        /// <summary>
        /// Once appending a line would pass 1 MiB, the file is rotated.
        /// </summary>
        const long MaxBytes = 1024 * 1024;
        readonly string path;
        readonly object gate = new object();
        readonly Encoding utf8 = new UTF8Encoding(false);

        internal BridgeLog(string directory)
        {
            path = Path.Combine(directory, "bridge.log");
        }

        internal void Write(string message)
        {
            var line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " " + message + Environment.NewLine;
            // Timer callbacks and the socket loop both log, so the lock keeps console output and
            // rotation from interleaving.
            lock (gate)
            {
                Console.Write(line);
                try
                {
                    var info = new FileInfo(path);
                    // If the new line would push the size past the cap, the current file replaces
                    // bridge.log.1. For example, 1,048,500 bytes plus a 100-byte line gives
                    // 1,048,600, which is more than 1,048,576, so the file rotates. This leaves at
                    // most two files of about 1 MiB each.
                    if (info.Exists && info.Length + utf8.GetByteCount(line) > MaxBytes)
                    {
                        File.Delete(path + ".1");
                        File.Move(path, path + ".1");
                    }
                    File.AppendAllText(path, line, utf8);
                }
                catch (IOException error) { Console.Error.WriteLine("Log unavailable: " + error.Message); }
                catch (UnauthorizedAccessException error) { Console.Error.WriteLine("Log unavailable: " + error.Message); }
            }
        }

        /// <summary>
        /// Makes outside text fit on one log line. Null becomes "?", control and format characters
        /// become '?', and output stops at 160 characters.
        /// </summary>
        internal static string Field(string value)
        {
            if (value == null) return "?";
            var builder = new StringBuilder();
            foreach (var c in value)
            {
                if (builder.Length >= 160) break;
                builder.Append(char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format ? '?' : c);
            }
            return builder.ToString();
        }
    }

    static class Bridge
    {
        /// <summary>
        /// Caps both an assembled WebSocket message and the JSON length the serializer accepts.
        /// </summary>
        internal const int MaxFrameBytes = 1048576;
        /// <summary>
        /// Throws on invalid byte sequences instead of substituting characters, so malformed text
        /// is rejected in ReadMessages.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Collects fragments into one reused stream until EndOfMessage, then hands the text to
        /// Gifts. It returns when a Close frame arrives, and cancelling stop ends a pending receive
        /// with an exception.
        /// </summary>
        static async Task ReadMessages(ClientWebSocket socket, Gifts gifts, Action<string> log, CancellationToken stop)
        {
            var buffer = new byte[8192];
            using (var message = new MemoryStream())
            {
                while (!stop.IsCancellationRequested)
                {
                    message.SetLength(0);
                    var oversized = false;
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop).ConfigureAwait(false);
                        if (received.MessageType == WebSocketMessageType.Close) return;
                        // Once the total passes the cap, the rest of that message is still read so
                        // the next message starts cleanly, but nothing more is stored. For
                        // example, 1,044,000 stored bytes plus an 8,192-byte fragment marks the
                        // message as oversized.
                        if (message.Length + received.Count > MaxFrameBytes) oversized = true;
                        if (!oversized && received.MessageType == WebSocketMessageType.Text)
                            message.Write(buffer, 0, received.Count);
                    } while (!received.EndOfMessage);
                    if (oversized) { log("Ignored oversized message"); continue; }
                    // Binary messages are read to their end and then dropped.
                    if (received.MessageType != WebSocketMessageType.Text) continue;
                    // GetBuffer avoids a copy. Only the first Length bytes are message data,
                    // because the buffer is reused between messages.
                    try { gifts.Receive(Utf8.GetString(message.GetBuffer(), 0, (int)message.Length)); }
                    catch (DecoderFallbackException) { log("Ignored invalid text encoding"); }
                }
            }
        }

        /// <summary>
        /// Reconnects until stop is cancelled. A connect that takes longer than 10 seconds cancels
        /// only the linked token, so an OperationCanceledException while stop is still unset is
        /// logged as a timeout rather than a shutdown.
        /// </summary>
        static async Task Listen(Settings settings, Gifts gifts, Action<string> log, CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using (var socket = new ClientWebSocket())
                    {
                        // A loopback server is reached directly, bypassing any system proxy.
                        if (settings.WebSocketUrl.IsLoopback) socket.Options.Proxy = null;
                        if (settings.Debug) log("Opening TikFinity WebSocket");
                        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop))
                        {
                            connect.CancelAfter(TimeSpan.FromSeconds(10));
                            await socket.ConnectAsync(settings.WebSocketUrl, connect.Token).ConfigureAwait(false);
                        }
                        // Logs only the host and port, not the path or query.
                        log("Connected to TikFinity at " + settings.WebSocketUrl.GetComponents(UriComponents.HostAndPort, UriFormat.SafeUnescaped));
                        await ReadMessages(socket, gifts, log, stop).ConfigureAwait(false);
                        log("Disconnected: TikFinity closed the connection");
                    }
                }
                catch (OperationCanceledException) { if (stop.IsCancellationRequested) break; log("Disconnected: connection timed out"); }
                catch (Exception error) { log("Disconnected: " + BridgeLog.Field(error.Message)); }
                // If stop is cancelled during this wait, the cancellation exception escapes Listen
                // and is handled in Run.
                if (!stop.IsCancellationRequested) await Task.Delay(3000, stop).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Hashes the upper-cased directory so each installation gets its own session-local mutex
        /// name. Paths that differ only in case share one name.
        /// </summary>
        static string MutexName(string directory)
        {
            using (var sha = SHA256.Create())
                return "Local\\TTInteractive.Palworld." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(directory.ToUpperInvariant()))).Replace("-", "");
        }

        /// <summary>
        /// A missing config file gives the defaults, and a disabled config exits with 0 before
        /// connecting. Ctrl+C sets Cancel so the process keeps running, which lets the finally
        /// block drain the queue and log the stop. A cancellation not caused by stop is rethrown.
        /// </summary>
        static int Run(string directory, Action<string> log)
        {
            var configPath = Path.Combine(directory, "config.ini");
            var settings = Settings.Parse(File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0], log);
            if (!settings.Enabled) { log("Disabled in config.ini"); return 0; }
            var handoff = new Handoff(directory, log);
            var gifts = new Gifts(settings, log, handoff.Enqueue);
            log("TT Interactive bridge started, mapped gift: " + BridgeLog.Field(settings.GiftName));
            using (var stop = new CancellationTokenSource())
            using (var timer = new Timer(delegate { handoff.Pump(); }, null, 50, 50))
            {
                ConsoleCancelEventHandler stopping = delegate(object sender, ConsoleCancelEventArgs args) { args.Cancel = true; stop.Cancel(); };
                Console.CancelKeyPress += stopping;
                try
                {
                    try { Listen(settings, gifts, log, stop.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { if (!stop.IsCancellationRequested) throw; }
                }
                finally { Console.CancelKeyPress -= stopping; handoff.Stop(); log("Disconnected: bridge stopped"); }
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 when another instance holds the mutex or when Run throws.
        /// </summary>
        public static int Main()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            using (var mutex = new Mutex(false, MutexName(directory)))
            {
                bool owned;
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) { Console.Error.WriteLine("The bridge is already running for this installation."); return 1; }
                var log = new BridgeLog(directory);
                try { return Run(directory, log.Write); }
                catch (Exception error) { log.Write("Bridge stopped: " + BridgeLog.Field(error.Message)); return 1; }
                finally { mutex.ReleaseMutex(); }
            }
        }

    }

    /// <summary>
    /// Turns one JSON frame into zero or more enqueued actions.
    /// </summary>
    sealed class Gifts
    {
        readonly Settings settings;
        readonly Action<string> log;
        readonly Action<string, int> enqueue;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Bridge.MaxFrameBytes };

        internal Gifts(Settings settings, Action<string> log, Action<string, int> enqueue)
        {
            this.settings = settings;
            this.log = log;
            this.enqueue = enqueue;
        }

        /// <summary>
        /// Returns null when the record is null or lacks the key, so lookups under a missing object
        /// fall through to null.
        /// </summary>
        static object Field(IDictionary<string, object> record, string key)
        {
            object value;
            return record != null && record.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Accepts only string values. Blank strings become null, and other strings are trimmed.
        /// </summary>
        static string Name(IDictionary<string, object> record, string key)
        {
            var value = Field(record, key) as string;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Works on numbers and numeric strings through their invariant text. Missing, fractional,
        /// negative or out-of-range values give the fallback, so 2.5 and "-3" both return fallback.
        /// </summary>
        static int Number(object value, int fallback)
        {
            int result;
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) && result >= 0 ? result : fallback;
        }

        internal void Receive(string frame)
        {
            IDictionary<string, object> envelope;
            // Parse failures of these two exception types are logged and the frame is dropped.
            // Valid JSON that is not an object gives null and returns quietly at the event check.
            try { envelope = json.DeserializeObject(frame) as IDictionary<string, object>; }
            catch (ArgumentException) { log("Ignored invalid JSON"); return; }
            catch (InvalidOperationException) { log("Ignored invalid JSON"); return; }
            if (Name(envelope, "event") != "gift") return;
            var data = Field(envelope, "data") as IDictionary<string, object>;
            var details = Field(data, "giftDetails") as IDictionary<string, object>;
            var user = Field(data, "user") as IDictionary<string, object>;
            var giftName = Name(data, "giftName") ?? Name(details, "giftName");
            // Picks the first available name from the user nickname, the data nickname or the
            // uniqueId, and uses "unknown" if none exists.
            var gifter = Name(user, "nickname") ?? Name(data, "nickname") ?? Name(data, "uniqueId") ?? "unknown";
            // The count is at least 1, so a repeatCount of 0 or one that is missing still produces
            // one action.
            var count = Math.Max(1, Number(Field(data, "repeatCount"), 1));
            var giftType = Number(Field(data, "giftType"), -1);
            var rootValue = Field(data, "diamondCount");
            var detailValue = Field(details, "diamondCount");
            var unitCoins = Number(rootValue ?? detailValue, 0);
            // When both fields exist, the smaller value wins: root 10 and details 5 gives 5, and
            // an unparseable root gives 0.
            if (rootValue != null && detailValue != null) unitCoins = Math.Min(unitCoins, Number(detailValue, 0));
            var trace = "Gift " + BridgeLog.Field(giftName) + " from " + BridgeLog.Field(gifter) + " x" + count + " unitCoins=" + unitCoins.ToString(CultureInfo.InvariantCulture);
            if (!settings.Enabled || !string.Equals(settings.GiftName, giftName, StringComparison.OrdinalIgnoreCase))
            { log(trace + (settings.Enabled ? " ignored (unmapped)" : " ignored (disabled)")); return; }
            // For streak-type or untyped gifts that carry repeatEnd, only the event with repeatEnd
            // set to JSON true goes on. A string "true" does not cast to bool, so it keeps
            // waiting.
            if ((giftType == 1 || giftType == -1) && data.ContainsKey("repeatEnd"))
            {
                var end = Field(data, "repeatEnd") as bool?;
                if (end != true) { log(trace + " waiting for streak end"); return; }
            }
            // Each unit of the repeat count becomes its own action with the unit's coins.
            for (var unit = 0; unit < count; unit++)
            {
                // A fresh 32-character hex id per unit lets each action be traced in the log.
                var id = Guid.NewGuid().ToString("N");
                log(trace + " action=" + id);
                enqueue(id, unitCoins);
            }
        }
    }

    sealed class Handoff
    {
        /// <summary>
        /// Allows 1 to 64 letters, digits, '_' or '-'. Using \z rejects a trailing newline that $
        /// would allow.
        /// </summary>
        static readonly Regex Token = new Regex(@"\A[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant);
        readonly string sessionPath;
        readonly string readyPath;
        readonly string tempPath;
        readonly Action<string> log;
        /// <summary>
        /// The queue also serves as the lock for every method that touches it.
        /// </summary>
        readonly Queue<Ticket> waiting = new Queue<Ticket>();

        /// <summary>
        /// Records the session that was active when the action was queued, so actions from an older
        /// session can be dropped.
        /// </summary>
        sealed class Ticket
        {
            public string Session;
            public string Id;
            public int UnitCoins;
        }

        internal Handoff(string directory, Action<string> log)
        {
            sessionPath = Path.Combine(directory, "session.txt");
            readyPath = Path.Combine(directory, "action.ready");
            tempPath = Path.Combine(directory, "action.tmp");
            this.log = log;
        }

        /// <summary>
        /// Returns null when the file is missing, longer than 68 bytes, older than 10 seconds,
        /// unreadable, or not a valid token. A file that stops being refreshed therefore means
        /// there is no live session.
        /// </summary>
        string ReadSession()
        {
            try
            {
                var info = new FileInfo(sessionPath);
                if (!info.Exists || info.Length > 68 || DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromSeconds(10)) return null;
                using (var stream = new FileStream(sessionPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.ASCII, false))
                {
                    // Strips the writer's line ending before the token check.
                    var value = reader.ReadToEnd().TrimEnd('\r', '\n');
                    return Token.IsMatch(value) ? value : null;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Runs on the socket thread. An action arriving while no session is active is logged and
        /// discarded.
        /// </summary>
        internal void Enqueue(string id, int unitCoins)
        {
            lock (waiting)
            {
                var session = ReadSession();
                if (session == null) { log("Action " + id + " skipped: no active game session"); return; }
                waiting.Enqueue(new Ticket { Session = session, Id = id, UnitCoins = unitCoins });
                Publish(session);
            }
        }

        internal void Pump()
        {
            lock (waiting)
            {
                // Reads the session again on each tick. A null session makes Publish discard every
                // queued ticket as expired.
                if (waiting.Count > 0) Publish(ReadSession());
            }
        }

        /// <summary>
        /// Drops head tickets from other sessions, then writes one ticket only while action.ready
        /// does not exist. The next ticket waits for a later call after that file is gone.
        /// </summary>
        void Publish(string session)
        {
            while (waiting.Count > 0 && waiting.Peek().Session != session) log("Action " + waiting.Dequeue().Id + " skipped: session expired or cancelled");
            if (waiting.Count == 0 || File.Exists(readyPath)) return;
            var ticket = waiting.Dequeue();
            try
            {
                // The file has three newline-terminated lines: the session token, the action id
                // and the unit coins.
                var text = ticket.Session + "\n" + ticket.Id + "\n" + ticket.UnitCoins.ToString(CultureInfo.InvariantCulture) + "\n";
                // Writing to the temp file and then renaming it means action.ready never appears
                // half written. If the move fails, the ticket is already dequeued and is only
                // logged as failed.
                File.WriteAllText(tempPath, text, Encoding.ASCII);
                File.Move(tempPath, readyPath);
                log("Action " + ticket.Id + " delivered to game queue");
            }
            catch (IOException error) { log("Action " + ticket.Id + " failed: " + BridgeLog.Field(error.Message)); }
            catch (UnauthorizedAccessException error) { log("Action " + ticket.Id + " failed: " + BridgeLog.Field(error.Message)); }
        }

        /// <summary>
        /// Logs every action still waiting as cancelled, without writing any of them.
        /// </summary>
        internal void Stop()
        {
            lock (waiting)
            {
                while (waiting.Count > 0) log("Action " + waiting.Dequeue().Id + " cancelled: bridge stopped");
            }
        }
    }
}
