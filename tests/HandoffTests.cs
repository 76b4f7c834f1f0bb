/*
 * Drives Handoff directly in a temp folder: session.txt supplies the current session token, and
 * action.ready receives one action at a time as token, id and coins on separate lines. Enqueue
 * writes at once when the file is free; otherwise Pump moves the next queued action out after the
 * game deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TTInteractive.Tests
{
    public class HandoffTests : TempFolder
    {
        readonly List<string> log = new List<string>();
        readonly Handoff handoff;

        public HandoffTests() { handoff = new Handoff(folder, log.Add); }

        string Ready { get { return Path.Combine(folder, "action.ready"); } }

        /// <summary>
        /// The CRLF ending shows that the token is trimmed, since action.ready later holds "s1\n".
        /// </summary>
        void Session(string token) { File.WriteAllText(Path.Combine(folder, "session.txt"), token + "\r\n"); }

        // a1 goes out to action.ready at once, so a2 waits in the queue behind it.
        void DeliverOneAndQueueAnother()
        {
            Session("s1");
            handoff.Enqueue("a1", 1);
            handoff.Enqueue("a2", 2);
        }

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
            // With no session.txt at all, the action is skipped rather than queued.
            handoff.Enqueue("a1", 1);
            Session("s1");
            // A session file last written 20 seconds ago counts as stale, so a2 is skipped as
            // well.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "session.txt"), DateTime.UtcNow.AddSeconds(-20));
            handoff.Enqueue("a2", 1);
            Assert.False(File.Exists(Ready));
            Assert.Equal(new[] { "Action a1 skipped: no active game session", "Action a2 skipped: no active game session" }, log);
        }

        [Fact]
        public void SecondActionWaitsUntilTheGameRemovesActionReady()
        {
            DeliverOneAndQueueAnother();
            // Pump must not overwrite an action.ready that the game has not yet taken.
            handoff.Pump();
            Assert.Equal("s1\na1\n1\n", File.ReadAllText(Ready));
            File.Delete(Ready);
            handoff.Pump();
            Assert.Equal("s1\na2\n2\n", File.ReadAllText(Ready));
        }

        [Fact]
        public void QueuedActionIsDroppedWhenTheSessionChanges()
        {
            DeliverOneAndQueueAnother();
            // a2 was queued under s1, so switching to s2 drops it on the next Pump instead of
            // delivering it under the new session.
            Session("s2");
            File.Delete(Ready);
            handoff.Pump();
            Assert.False(File.Exists(Ready));
            Assert.Equal("Action a2 skipped: session expired or cancelled", log[1]);
        }

        [Fact]
        public void StopCancelsWhatIsQueued()
        {
            DeliverOneAndQueueAnother();
            handoff.Stop();
            File.Delete(Ready);
            handoff.Pump();
            Assert.False(File.Exists(Ready));
            Assert.Equal("Action a2 cancelled: bridge stopped", log[1]);
        }
    }
}
