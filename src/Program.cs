/*
 * Adds Wisconsin state rows to the recipient tables of a SQL Server database whose connection
 * details come from an XML options file. Main gets a connection string from
 * GetConnectionStringFromOptsOrg, which finds the XML file, reads its Database settings, decodes
 * stored credentials with Decrypt and formats them with GetConnectionString. On one open
 * connection, Main then runs one update and six inserts. Each statement runs on its own, so a
 * failure in one does not stop the rest. All outcomes are shown to the user in a single message
 * box.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Recipient1099Populator
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string connectionString;
                // Any command-line argument, whatever its value, makes the lookup search the
                // current working directory instead of the executable's folder.
                if(args.Any())
                {
                    connectionString = GetConnectionStringFromOptsOrg(true);
                }
                else
                {
                    connectionString = GetConnectionStringFromOptsOrg();
                }

                // An empty string is how the lookup signals that no matching XML file was found.
                if(string.IsNullOrEmpty(connectionString))
                {
                    MessageBox.Show("Could not read opts.org file, make sure you've placed this file in your startup directory");
                    return;
                }

                using(SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Each statement has its own catch, so a failure in one step does not stop the
                    // later steps; the failures are reported together at the end.
                    var errors = new StringBuilder();
                    try
                    {
                        // Sets the number on every recipient from the IdentificationNumber of the
                        // WI state row. If more than one WI row exists, SQL Server rejects the
                        // subquery, and the message is collected below.
                        SqlCommand cmdPopWIWithholding = new SqlCommand(@"UPDATE tblRecipient SET WIWithholdingTaxNumber = (select CAST(IdentificationNumber AS BigInt) from tblState WHERE State ='WI')
                    ", conn);

                        cmdPopWIWithholding.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }

                    try
                    {
                        // The left join with the rms.ID IS NULL filter selects only recipients
                        // that have no row in this table yet. Running the tool again therefore
                        // adds nothing for recipients already covered. New rows start with
                        // sequence 1 and zero amounts.
                        SqlCommand cmdMISC = new SqlCommand(@"insert into tblRecipientMiscellaneousState (SequenceNumber, Income, TaxWithheld, tblRecipientID, tblStateID, NHVersion) 
                    select 1
                        , 0
                        , 0
                        , r.ID
                        , (select ID from tblState WHERE State ='WI')
                        ,2
                    from tblRecipient r
                    left join tblRecipientMiscellaneousState rms ON r.ID = rms.tblRecipientID
                    WHERE rms.ID IS NULL
                    ", conn);

                        cmdMISC.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }

                    try
                    {
                        // Uses the same insert-if-missing pattern as the statement above, here for
                        // the nonemployee table.
                        SqlCommand cmdNEC = new SqlCommand(@"insert into tblRecipientNonemployeeState (SequenceNumber, Income, TaxWithheld, tblRecipientID, tblStateID, NHVersion) 
                    select 1
                        , 0
                        , 0
                        , r.ID
                        , (select ID from tblState WHERE State ='WI')
                        ,2
                    from tblRecipient r
                    left join tblRecipientNonemployeeState rms ON r.ID = rms.tblRecipientID
                    WHERE rms.ID IS NULL
                    ", conn);

                        cmdNEC.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }

                    try
                    {
                        // This table and the following ones have no Income column, so only
                        // TaxWithheld is zeroed.
                        SqlCommand cmdDIV = new SqlCommand(@"insert into tblRecipientDividendState (SequenceNumber, TaxWithheld, tblRecipientID, tblStateID, NHVersion) 
                    select 1
                        , 0
                        , r.ID
                        , (select ID from tblState WHERE State ='WI')
                        ,2
                    from tblRecipient r
                    left join tblRecipientDividendState rms ON r.ID = rms.tblRecipientID
                    WHERE rms.ID IS NULL
                    ", conn);

                        cmdDIV.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }

                    try
                    {
                        SqlCommand cmdG = new SqlCommand(@"insert into tblRecipientGovernmentState (SequenceNumber, TaxWithheld, tblRecipientID, tblStateID, NHVersion) 
                    select 1
                        , 0
                        , r.ID
                        , (select ID from tblState WHERE State ='WI')
                        ,2
                    from tblRecipient r
                    left join tblRecipientGovernmentState rms ON r.ID = rms.tblRecipientID
                    WHERE rms.ID IS NULL
                    ", conn);

                        cmdG.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }

                    try
                    {
                        SqlCommand cmdINT = new SqlCommand(@"insert into tblRecipientInterestState (SequenceNumber, TaxWithheld, tblRecipientID, tblStateID, NHVersion) 
                    select 1
                        , 0
                        , r.ID
                        , (select ID from tblState WHERE State ='WI')
                        ,2
                    from tblRecipient r
                    left join tblRecipientInterestState rms ON r.ID = rms.tblRecipientID
                    WHERE rms.ID IS NULL
                    ", conn);

                        cmdINT.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }

                    try
                    {
                        SqlCommand cmdR = new SqlCommand(@"insert into tblRecipientRetirementState (SequenceNumber, TaxWithheld, tblRecipientID, tblStateID, NHVersion) 
                    select 1
                        , 0
                        , r.ID
                        , (select ID from tblState WHERE State ='WI')
                        ,2
                    from tblRecipient r
                    left join tblRecipientRetirementState rms ON r.ID = rms.tblRecipientID
                    WHERE rms.ID IS NULL
                    ", conn);

                        cmdR.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }

                    // Shows only exception messages, one per line, for the statements that failed.
                    MessageBox.Show(errors.Length == 0 ? "Done!" : $"Failed! = {errors}");
                }
            }
            catch(Exception ex)
            {
                // Catches failures outside the per-statement handlers, such as opening the
                // connection or reading the XML file, and shows the full exception text.
                MessageBox.Show($"Failed! = {ex}");
            }
        }

        /// <summary>
        /// Returns an empty string when no matching file exists. Otherwise it returns a connection
        /// string that uses Windows authentication or the decoded user and password.
        /// </summary>
        public static string GetConnectionStringFromOptsOrg(bool useWorkingDirectory = false)
        {
            // Only the top directory is searched. If several files match, the one the enumeration
            // yields first is used, and the others are ignored.
            var files = Directory.EnumerateFiles(useWorkingDirectory ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Belletec.Opts.Org.*.xml");
            if(files.Any())
            {
                var orgFile = files.FirstOrDefault();
                var database = "";
                var server = "";
                var user = "";
                var password = "";
                var windowsAuth = false;
                var doc = XDocument.Load(orgFile);
                // Collects the child elements of every Database element in the document, so the
                // settings below are looked up among all of them.
                var dbElements = doc.Descendants("Database").Elements();

                var nameElement = dbElements.FirstOrDefault(t => t.Name == "Name")?.Value;
                // The stored name gets a fixed prefix, for example Name "Main" gives the catalog
                // "GR0_Main".
                if(nameElement != null)
                    database = $"GR0_{nameElement}";

                var serverElement = dbElements.FirstOrDefault(t => t.Name == "DataSource")?.Value;
                if(serverElement != null)
                    server = serverElement;

                var trustedElement = dbElements.FirstOrDefault(t => t.Name == "Trusted")?.Value;
                // Convert.ToBoolean accepts only true or false text in any letter case. Any other
                // text throws, and Main's outer handler reports it.
                if(trustedElement != null && Convert.ToBoolean(trustedElement))
                {
                    windowsAuth = true;
                }
                else
                {
                    // Username and Password are read only when Trusted is absent or false. Under
                    // Windows authentication they stay empty.
                    var usernameElement = dbElements.FirstOrDefault(t => t.Name == "Username")?.Value;
                    if(!string.IsNullOrEmpty(usernameElement))
                    {
                        user = Decrypt(usernameElement);
                    }

                    var passwordElement = dbElements.FirstOrDefault(t => t.Name == "Password")?.Value;
                    if(!string.IsNullOrEmpty(passwordElement))
                    {
                        password = Decrypt(passwordElement);
                    }
                }

                return GetConnectionString(server, user, password, database, windowsAuth);
            }

            return "";
        }

        public static string GetConnectionString(string server, string user, string password, string db, bool windowsAuth)
        {
            if(windowsAuth)
            {
                // For example, server "SQL01", db "GR0_Main" and windowsAuth true give "Data
                // Source=SQL01;Integrated Security=True;Connection Timeout=60;Initial
                // Catalog=GR0_Main;". The timeout covers only opening the connection and is given
                // in seconds.
                return $"Data Source={server};Integrated Security=True;Connection Timeout=60;Initial Catalog={db};";
            }
            else
            {
                // Values are inserted as they are, with no quoting, so each must already be valid
                // connection-string text.
                return $"Data Source={server};Integrated Security=False;Uid={user};Password={password};Connection Timeout=60;Initial Catalog={db};";
            }
        }

        /// <summary>
        /// Decoding takes two passes. The first lowers every character code by 100. The second
        /// reorders the result so that text starting at one third of its length comes first, with
        /// characters from the start slotted in at fixed positions.
        /// </summary>
        public static string Decrypt(string value)
        {
            if(string.IsNullOrEmpty(value))
                return String.Empty;

            StringBuilder oEncrypted = new StringBuilder();
            // For example, a character with code 197 becomes code 97.
            for(int x = 0; x < value.Length; x++)
                oEncrypted.Append(Microsoft.VisualBasic.Strings.Chr(Microsoft.VisualBasic.Strings.Asc(value[x]) - 100));

            var decodedString = oEncrypted.ToString();
            StringBuilder decrypted = new StringBuilder();
            int y = 0;
            // t is a third of the length, rounded down; for a length of 6, t is 2.
            int t = decodedString.Length / 3;

            for(int x = t; x < decodedString.Length; x++)
            {
                // Before every third output character, the next character from the front section
                // is inserted. Tracing "abcdef" with t = 2 gives "c", "cd", then "cda" and "cdae",
                // then "cdaef".
                if((decrypted.Length + 1) % 3 == 0)
                {
                    decrypted.Append(decodedString[y]);
                    y++;
                }

                decrypted.Append(decodedString[x]);
            }

            // At most one remaining front character is appended. In the "abcdef" trace, y is 1, so
            // "b" is added, giving "cdaefb".
            if(y < t)
                decrypted.Append(decodedString[y]);

            return decrypted.ToString();
        }
    }
}
