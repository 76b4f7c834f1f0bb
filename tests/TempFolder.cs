using System;
using System.IO;

namespace TTInteractive.Tests
{
    // A fresh folder for each test, deleted after it.
    public abstract class TempFolder : IDisposable
    {
        protected readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(folder, true); }
    }
}
