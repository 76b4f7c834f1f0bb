/*
 * Checks Settings.Parse on in-memory config lines, with every warning collected in a list.
 */
using System.Collections.Generic;
using Xunit;

namespace TTInteractive.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void KeysAreCaseInsensitiveLaterLinesWinAndCommentsAreSkipped()
        {
            var warnings = new List<string>();
            // Spaces around "=" are trimmed, the later gift_name wins, values such as DEBUG and
            // False are matched in any case, and an unknown key is ignored without a warning.
            var settings = Settings.Parse(new[]
            {
                "# comment", "; comment", "", "GIFT_NAME = Lion", "Gift_Name=Galaxy",
                "WebSocket_URL=wss://example.test:9000/live", "Log_Level=DEBUG", "unknown=1", "ENABLED=False",
            }, warnings.Add);
            Assert.Empty(warnings);
            Assert.Equal("Galaxy", settings.GiftName);
            Assert.Equal("wss://example.test:9000/live", settings.WebSocketUrl.ToString());
            Assert.True(settings.Debug);
            Assert.False(settings.Enabled);
        }

        [Fact]
        public void EachInvalidLineIsWarnedWithItsNumberAndKeepsTheDefault()
        {
            var warnings = new List<string>();
            // These lines cover a non-ws scheme, a URL fragment, an empty value, a non-boolean, an
            // unknown level, an empty key and a line without "="; warnings count lines from 1.
            var settings = Settings.Parse(new[]
            {
                "websocket_url=http://localhost:21213/", "websocket_url=ws://localhost:21213/#x", "gift_name=",
                "enabled=maybe", "log_level=trace", "=x", "no key here",
            }, warnings.Add);
            Assert.Equal(new[]
            {
                "Ignored invalid websocket_url on config line 1", "Ignored invalid websocket_url on config line 2",
                "Ignored invalid gift_name on config line 3", "Ignored invalid enabled on config line 4",
                "Ignored invalid log_level on config line 5", "Ignored config line 6", "Ignored config line 7",
            }, warnings);
            // After rejecting every line, each setting keeps its default.
            Assert.Equal("ws://localhost:21213/", settings.WebSocketUrl.ToString());
            Assert.Equal("Rose", settings.GiftName);
            Assert.True(settings.Enabled);
            Assert.False(settings.Debug);
        }
    }
}
