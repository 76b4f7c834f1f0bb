using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TTInteractive.Tests
{
    public class HandoffTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        readonly List<string> log = new List<string>();
        readonly Handoff handoff;

        public HandoffTests() { handoff = new Handoff(folder, log.Add); }

        public void Dispose() { Directory.Delete(folder, true); }

        string Ready { get { return Path.Combine(folder, "action.ready"); } }

        void Session(string token) { File.WriteAllText(Path.Combine(folder, "session.txt"), token + "\r\n"); }

        [Fact]
        public void ActionGoesToActionReadyUnderTheFreshSession()
        {
            Session("s1");
            handoff.Enqueue("a1", 7);
            Assert.Equal("s1\na1\n7\n", File.ReadAllText(Ready));
            Assert.Equal(new[] { "Action a1 delivered to game queue" }, log);
        }

        [Fact]
        public void ActionIsSkippedWithoutAFreshSession()
        {
            handoff.Enqueue("a1", 1);
            Session("s1");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "session.txt"), DateTime.UtcNow.AddSeconds(-20));
            handoff.Enqueue("a2", 1);
            Assert.False(File.Exists(Ready));
            Assert.Equal(new[] { "Action a1 skipped: no active game session", "Action a2 skipped: no active game session" }, log);
        }

        [Fact]
        public void SecondActionWaitsUntilTheGameRemovesActionReady()
        {
            Session("s1");
            handoff.Enqueue("a1", 1);
            handoff.Enqueue("a2", 2);
            handoff.Pump();
            Assert.Equal("s1\na1\n1\n", File.ReadAllText(Ready));
            File.Delete(Ready);
            handoff.Pump();
            Assert.Equal("s1\na2\n2\n", File.ReadAllText(Ready));
        }

        [Fact]
        public void QueuedActionIsDroppedWhenTheSessionChanges()
        {
            Session("s1");
            handoff.Enqueue("a1", 1);
            handoff.Enqueue("a2", 2);
            Session("s2");
            File.Delete(Ready);
            handoff.Pump();
            Assert.False(File.Exists(Ready));
            Assert.Equal("Action a2 skipped: session expired or cancelled", log[1]);
        }

        [Fact]
        public void StopCancelsWhatIsQueued()
        {
            Session("s1");
            handoff.Enqueue("a1", 1);
            handoff.Enqueue("a2", 2);
            handoff.Stop();
            File.Delete(Ready);
            handoff.Pump();
            Assert.False(File.Exists(Ready));
            Assert.Equal("Action a2 cancelled: bridge stopped", log[1]);
        }
    }
}
