using System;
using System.IO;
using Xunit;

namespace Tests
{
    // A temporary folder made the working folder for the test's length; tests using it share one
    // collection, since the working folder is process-wide.
    public sealed class TempFolder : IDisposable
    {
        readonly string previous = Environment.CurrentDirectory;
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "suite-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("WorkingFolder", DisableParallelization = true)]
    public class WorkingFolderCollection { }
}
