using System;
using System.IO;
using Xunit;

// The tests change the process's working directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recipient1099Populator.Tests
{
    // A new temporary folder, made the working directory for the length of one test.
    public abstract class WorkingFolder : IDisposable
    {
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected WorkingFolder()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(folder, true);
        }

        // Writes a settings file as the program stores it; Username and Password hold "sa" and
        // "Secret" in the stored encoding.
        protected void WriteSettings(string trusted, string dataSource = "localhost")
        {
            File.WriteAllText(Path.Combine(folder, "Belletec.Opts.Org.Test.xml"),
                $"<Org><Database><Name>Demo</Name><DataSource>{dataSource}</DataSource>" +
                $"<Trusted>{trusted}</Trusted><Username>\u00D7\u00C5</Username>" +
                "<Password>\u00C7\u00D8\u00B7\u00C9\u00D6\u00C9</Password></Database></Org>");
        }
    }
}
