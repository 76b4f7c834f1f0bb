/*
 * Runs the built Bridge executable under mono against the stub server and follows a gift from a
 * WebSocket message to the action.ready file. The test works in a temp folder and reads the
 * bridge's log and handoff files while the child process may still have them open. It polls for
 * each step because the bridge runs on its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Stubs;
using Xunit;

namespace TTInteractive.Tests
{
    public class EndToEndTests : TempFolder
    {
        static string Read(string path)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the read succeed while the bridge holds the
                // file open or replaces it; a missing file gives "" so WaitFor keeps polling.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
            catch (IOException) { return ""; }
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails after 200 tries, about 20 seconds.
            for (var waited = 0; !condition(); waited += 100)
            {
                Assert.True(waited < 20000, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void GiftFromTheServerReachesTheGameThroughTheBuiltBridge()
        {
            // Port 0 lets the system pick a free loopback port, which is read back through Port
            // for the config.
            using (var server = new TikFinityServer(0))
            {
                var exe = Path.Combine(folder, "Bridge.exe");
                // The bridge is copied next to the files the test creates, so this relies on it
                // using its own folder for config.ini, bridge.log and the handoff files.
                File.Copy(typeof(Bridge).Assembly.Location, exe);
                File.WriteAllText(Path.Combine(folder, "config.ini"), "websocket_url=ws://127.0.0.1:" + server.Port + "/\n");
                var bridge = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                // Draining the redirected standard output keeps the child from blocking on a full
                // pipe.
                bridge.BeginOutputReadLine();
                try
                {
                    var log = Path.Combine(folder, "bridge.log");
                    WaitFor(() => Read(log).Contains("Connected to TikFinity"));
                    File.WriteAllText(Path.Combine(folder, "session.txt"), "game-1\n");
                    // Lion is not the default mapped gift, so it is only logged; a count of 1
                    // confirms the bridge is the single connected client.
                    Assert.Equal(1, server.Send("{\"event\":\"gift\",\"data\":{\"giftName\":\"Lion\",\"repeatEnd\":true,\"diamondCount\":7}}"));
                    // This Rose carries over 1 MiB of padding and must be dropped as oversized, so
                    // the 5 coins of the next message, not 9, must reach action.ready.
                    server.Send("{\"event\":\"gift\",\"data\":{\"giftName\":\"Rose\",\"diamondCount\":9,\"pad\":\"" + new string('x', 1048576) + "\"}}");
                    server.Send("{\"event\":\"gift\",\"data\":{\"giftName\":\"Rose\",\"repeatEnd\":true,\"diamondCount\":5}}");
                    var ready = Path.Combine(folder, "action.ready");
                    WaitFor(() => File.Exists(ready));
                    // action.ready holds the session token, a 32-digit lowercase hex action id and
                    // the unit coins, one per line.
                    var lines = Read(ready).Split('\n');
                    Assert.Equal("game-1", lines[0]);
                    Assert.Matches("^[0-9a-f]{32}$", lines[1]);
                    Assert.Equal("5", lines[2]);
                    var logged = Read(log);
                    Assert.Contains("Gift Lion from unknown x1 unitCoins=7 ignored (unmapped)", logged);
                    Assert.Contains("Ignored oversized message", logged);
                }
                finally { bridge.Kill(); bridge.WaitForExit(); }
            }
        }
    }
}
