using System;
using System.IO;
using Xunit;

// The tests change the process's working directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recipient1099Populator.Tests
{
    public class SettingsTests : IDisposable
    {
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SettingsTests()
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
        void WriteSettings(string trusted)
        {
            File.WriteAllText(Path.Combine(folder, "Belletec.Opts.Org.Test.xml"),
                "<Org><Database><Name>Demo</Name><DataSource>localhost</DataSource>" +
                $"<Trusted>{trusted}</Trusted><Username>\u00D7\u00C5</Username>" +
                "<Password>\u00C7\u00D8\u00B7\u00C9\u00D6\u00C9</Password></Database></Org>");
        }

        [Fact]
        public void SqlLoginReadsTheStoredUserAndPassword()
        {
            WriteSettings("False");

            Assert.Equal("Data Source=localhost;Integrated Security=False;Uid=sa;Password=Secret;Connection Timeout=60;Initial Catalog=GR0_Demo;",
                Program.GetConnectionStringFromOptsOrg(true));
        }

        [Fact]
        public void TrustedTrueUsesIntegratedSecurityAndOtherValuesThrow()
        {
            WriteSettings("True");
            Assert.Equal("Data Source=localhost;Integrated Security=True;Connection Timeout=60;Initial Catalog=GR0_Demo;",
                Program.GetConnectionStringFromOptsOrg(true));

            WriteSettings("Yes");
            Assert.Throws<FormatException>(() => Program.GetConnectionStringFromOptsOrg(true));
        }

        [Fact]
        public void FolderWithoutSettingsFileGivesEmptyString()
        {
            Assert.Equal("", Program.GetConnectionStringFromOptsOrg(true));
        }
    }
}
