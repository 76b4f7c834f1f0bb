/*
 * Calls Bridge.Main in-process from the test output folder and captures standard error. It checks
 * that enabled=false makes Main log and return 0, and that Main returns 1 while another thread
 * holds the folder's named mutex.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TTInteractive.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Main is run from this folder, so the test relies on it reading config.ini and writing
        /// bridge.log here.
        /// </summary>
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        static int RunMain(out string error)
        {
            var saved = Console.Error;
            var captured = new StringWriter();
            Console.SetError(captured);
            try { return Bridge.Main(); }
            finally { Console.SetError(saved); error = captured.ToString(); }
        }

        [Fact]
        public void MainHonoursDisabledConfigAndTheFolderGuard()
        {
            // enabled=false makes Main return at once, so a broken guard fails instead of hanging.
            File.WriteAllText(Path.Combine(Folder, "config.ini"), "enabled=false\n");
            // Deleting the old log first means the check below sees only this run's lines.
            File.Delete(Path.Combine(Folder, "bridge.log"));
            try
            {
                string error;
                Assert.Equal(0, RunMain(out error));
                Assert.Contains("Disabled in config.ini", File.ReadAllText(Path.Combine(Folder, "bridge.log")));

                // The private MutexName is reached by reflection so that the holder uses exactly
                // the name Main derives from the folder.
                var name = (string)typeof(Bridge).GetMethod("MutexName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Folder });
                using (var held = new ManualResetEventSlim())
                using (var release = new ManualResetEventSlim())
                {
                    var holder = new Thread(() =>
                    {
                        // A Mutex must be released by the thread that owns it, so one dedicated
                        // thread takes it, signals held and releases it only after release is set.
                        using (var mutex = new Mutex(true, name)) { held.Set(); release.Wait(); mutex.ReleaseMutex(); }
                    });
                    holder.Start();
                    Assert.True(held.Wait(5000));
                    try
                    {
                        Assert.Equal(1, RunMain(out error));
                        Assert.Contains("already running", error);
                    }
                    finally { release.Set(); holder.Join(); }
                }
            }
            finally { File.Delete(Path.Combine(Folder, "config.ini")); }
        }
    }
}
