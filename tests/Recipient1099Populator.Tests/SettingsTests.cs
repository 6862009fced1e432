/*
 * Checks the connection string built from the settings file in the working folder. Stored
 * credentials give a SQL login, and Trusted True gives integrated security. A Trusted value that
 * does not parse as a boolean throws FormatException, and with no file the result is an empty
 * string.
 */
using System;
using Xunit;

namespace Recipient1099Populator.Tests
{
    public class SettingsTests : WorkingFolder
    {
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
