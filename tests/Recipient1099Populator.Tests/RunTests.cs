using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Xunit;

namespace Recipient1099Populator.Tests
{
    public class RunTests : WorkingFolder
    {
        /// <summary>
        /// The six state tables the run fills; each name sits between tblRecipient and State.
        /// </summary>
        static readonly string[] StateTables = { "Miscellaneous", "Nonemployee", "Dividend", "Government", "Interest", "Retirement" };

        [Theory]
        [InlineData("")]
        [InlineData("Dividend")]
        public void RunFillsTheWIRowsOfRecipientsThatHaveNone(string missingTable)
        {
            using(var db = new SqliteConnection($"Data Source={Path.Combine(folder, "GR0_Demo.db")}"))
            {
                db.Open();
                Execute(db, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
                // With one table dropped, its batch fails in SQLite, yet the test still expects
                // every other table to be filled.
                if(missingTable != "")
                    Execute(db, $"DROP TABLE tblRecipient{missingTable}State");
                // Recipient 1 has no state rows; recipient 2 has a miscellaneous row for MN.
                Execute(db, "INSERT INTO tblState (State, IdentificationNumber) VALUES ('WI', '123456789'), ('MN', '555');" +
                    "INSERT INTO tblRecipient DEFAULT VALUES; INSERT INTO tblRecipient DEFAULT VALUES;" +
                    "INSERT INTO tblRecipientMiscellaneousState (SequenceNumber, Income, TaxWithheld, tblRecipientID, tblStateID, NHVersion) VALUES (1, 10, 5, 2, 2, 2)");

                var shown = RunMainAgainstStandIn();
                if(missingTable == "")
                    Assert.Equal("Done!", shown);
                else
                {
                    Assert.StartsWith("Failed! = ", shown);
                    Assert.Contains($"no such table: tblRecipient{missingTable}State", shown);
                }

                // Both recipients get the WI number, even when a table is missing.
                Assert.Equal("123456789|123456789", Rows(db, "SELECT WIWithholdingTaxNumber FROM tblRecipient ORDER BY ID"));
                foreach(var table in StateTables.Where(t => t != missingTable))
                {
                    // Each expected row, from its second column on, holds the amounts, the
                    // recipient, state 1 (WI) and version 2, for example "1,0,1,1,2".
                    // Miscellaneous expects only recipient 1, because recipient 2 already has a
                    // row there for MN.
                    var amounts = table == "Miscellaneous" || table == "Nonemployee" ? "1,0,0" : "1,0";
                    var wanted = (table == "Miscellaneous" ? new[] { 1 } : new[] { 1, 2 }).Select(r => $"{amounts},{r},1,2");
                    Assert.Equal(string.Join("|", wanted),
                        Rows(db, $"SELECT * FROM tblRecipient{table}State WHERE tblStateID = 1 ORDER BY tblRecipientID", 1));
                }
            }
        }

        // Starts the stand-in on a free port, runs Main with an argument so that it reads the
        // settings file in the working directory, and closes the message box it shows, giving its text
        // (Mono's message box form keeps it in msgbox_text).
        string RunMainAgainstStandIn()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new Thread(() => SqlServer.Program.Main(new[] { folder, "sa", "Secret", port.ToString() })) { IsBackground = true }.Start();
            WriteSettings("False", $"localhost,{port}");

            var main = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "run" } }));
            main.Start();
            // Polls every 100 ms, for at most a minute, until the program shows its message box.
            for(int waited = 0; Application.OpenForms.Count == 0; waited += 100)
            {
                Assert.True(waited < 60000, "Main showed no message box");
                Thread.Sleep(100);
            }
            var box = Application.OpenForms[0];
            var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Invoke closes the box on its own thread, and only after that does the program's
            // thread return, so Join waits for the whole run.
            box.Invoke(new Action(box.Close));
            main.Join();
            return text;
        }

        static void Execute(SqliteConnection db, string sql)
        {
            using(var command = new SqliteCommand(sql, db))
                command.ExecuteNonQuery();
        }

        // The rows a query gives, from column first on, as "a,b|c,d".
        static string Rows(SqliteConnection db, string sql, int first = 0)
        {
            using(var reader = new SqliteCommand(sql, db).ExecuteReader())
            {
                var rows = new System.Collections.Generic.List<string>();
                while(reader.Read())
                    rows.Add(string.Join(",", Enumerable.Range(first, reader.FieldCount - first).Select(reader.GetValue)));
                return string.Join("|", rows);
            }
        }
    }
}
