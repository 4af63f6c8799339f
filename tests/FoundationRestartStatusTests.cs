/*
 * Runs the restart-status program against a PF_SYS_PROCTRACK table built for each case, then
 * checks the lines it prints and its exit status. A test first calls MakeDatabase to write
 * track.db into the case's temporary directory. It then calls AssertRun, which starts the program
 * with dotnet in that directory and passes the database path as the data source. Dispose deletes
 * the directory once the case ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace QuavoVel.Tests
{
    /// <summary>
    /// Runs the built program as a scheduler does: a separate process, started from another
    /// working directory, on a SQLite file made for the case.
    /// </summary>
    public class FoundationRestartStatusTests : IDisposable
    {
        // Above Linux's largest process id (2^22), so no process can have it.
        const string DeadProcId = "99999999";

        /// <summary>
        /// xUnit builds a new instance for each case, so each case gets its own directory and its
        /// own track.db.
        /// </summary>
        readonly string workDirectory = Directory.CreateTempSubdirectory("restart-status").FullName;

        // Rows are "PROCNAME|PROCID|INFOID|INFOTEXT" separated by ';', with LIVE and DEAD standing
        // for a running process id and one that cannot be alive.
        [Theory]
        [InlineData("", "PKBFDATUPD 1_DG", 9000, "Restart not pending for command")]
        [InlineData("PKBFDATRM|host:DEAD|FACTTABLE 0|1_DG;PKBFDATRM|host:DEAD|TYPE|FULL", "PKBFDATRM 1_DG FULL", 9001, "Restart pending for command")]
        [InlineData("PKBFDATUPD|LIVE|FACTTABLE 0|1_DG", "PKBFDATUPD 1_DG", 9002, "Command is currently running")]
        [InlineData("PKBFDATRM|DEAD|FACTTABLE 0|1_DG;PKBFDATRM|DEAD|TYPE|FULL", "PKBFDATRM 1_DG PART", 9003, "Restart pending for different type")]
        [InlineData("PKBFSTRUPD|DEAD||", "PKBFDATUPD 1_DG", 9004, "Restart pending for blocking command")]
        [InlineData("PKBFDATUPD|DEAD|FACTTABLE 0|2_DG", "PKBFDATUPD 1_DG", 9005, "Restart pending for different fact table")]
        [InlineData("PKBFSTRUPD|LIVE||", "PKBFDATUPD 1_DG", 9006, "Blocking command is currently running")]
        [InlineData("PKBFDATUPD|DEAD|PROCINFO|FTF=1_DG", "PKBFDATUPD 1_DG", 9001, "Restart pending for command")]
        [InlineData("PKBFDATUPD|host:abc|FACTTABLE 0|1_DG", "PKBFDATUPD 1_DG", 9000, "Encountered non numeric ProcId: host:abc")]
        public void StatusFollowsTrackedProcesses(string rows, string commandArgs, int code, string line)
        {
            // The replacement also works inside a prefixed id, so "host:DEAD" becomes
            // "host:99999999". LIVE becomes this test process's id, which is still running while
            // the program checks it.
            string database = MakeDatabase(rows.Replace("LIVE", Environment.ProcessId.ToString()).Replace("DEAD", DeadProcId));

            AssertRun("batch " + database + " " + commandArgs, code, line);
        }

        [Theory]
        [InlineData("batch track.db")]
        [InlineData("batch track.db PKBFDATRM 1_DG")]
        public void WrongArgumentsPrintUsage(string args)
        {
            // Both argument lists leave out fields the program needs. The second relative track.db
            // resolves in the working directory, which AssertRun sets to the work directory.
            AssertRun(args, -9002, "Usage: [user] [data source] [command name] [FTF] [type]");
        }

        [Theory]
        [InlineData("nobody", "", "No password for key 'nobody' in section 'nobody'")]
        [InlineData("batch", null, "no such table: PF_SYS_PROCTRACK")]
        public void UnknownLoginOrMissingTableCannotDetermine(string login, string rows, string reason)
        {
            // An empty rows string creates the table with no rows, while null leaves no table, so
            // SQLite's own error is expected. In both cases the specific reason and the general
            // line must both be printed.
            AssertRun(login + " " + MakeDatabase(rows) + " PKBFDATUPD 1_DG", -9001, reason, "Cannot determine if restart is pending");
        }

        public void Dispose()
        {
            Directory.Delete(workDirectory, true);
        }

        string MakeDatabase(string rows)
        {
            string path = Path.Combine(workDirectory, "track.db");

            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                // A null rows string leaves the file without the table.
                if (rows != null)
                {
                    SqliteCommand create = connection.CreateCommand();
                    // The table's column order differs from the row string's, so the insert names
                    // its columns.
                    create.CommandText = "CREATE TABLE PF_SYS_PROCTRACK (PROCNAME TEXT, PROCID TEXT, INFOTEXT TEXT, INFOID TEXT)";
                    create.ExecuteNonQuery();

                    // RemoveEmptyEntries makes an empty rows string give no inserts. A row with
                    // fewer than four '|' fields would throw at columns[3], so "PKBFSTRUPD|DEAD||"
                    // spells out its empty INFOID and INFOTEXT.
                    foreach (string row in rows.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] columns = row.Split('|');
                        SqliteCommand insert = connection.CreateCommand();
                        insert.CommandText = "INSERT INTO PF_SYS_PROCTRACK (PROCNAME, PROCID, INFOID, INFOTEXT) VALUES ($name, $id, $infoId, $infoText)";
                        insert.Parameters.AddWithValue("$name", columns[0]);
                        insert.Parameters.AddWithValue("$id", columns[1]);
                        insert.Parameters.AddWithValue("$infoId", columns[2]);
                        insert.Parameters.AddWithValue("$infoText", columns[3]);
                        insert.ExecuteNonQuery();
                    }
                }
            }

            return path;
        }

        void AssertRun(string args, int code, params string[] lines)
        {
            // The test's output folder mirrors the program's: tests/bin/<configuration>/net10.0
            // beside src/bin/<configuration>/net10.0.
            DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory);
            // The four Parent steps climb from net10.0 through the configuration folder, bin and
            // tests to the repository root.
            string program = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "src", "bin", output.Parent.Name, output.Name, "FoundationRestartStatus.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", program + " " + args);
            start.WorkingDirectory = workDirectory;
            start.RedirectStandardOutput = true;

            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so the program cannot stall on a full
                // pipe.
                string printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Worked example of the status check below: -9002 & 0xFF is 214, -9001 gives 215
                // and 9000 gives 40.
                foreach (string line in lines)
                {
                    // This is a substring check, so other output and the order of the lines do not
                    // matter.
                    Assert.Contains(line, printed);
                }

                // A Linux exit status is the low byte of the code.
                Assert.Equal(code & 0xFF, process.ExitCode);
            }
        }
    }
}
