/*
 * These facts check argument handling, errors, and the Install and NoCount flags from outside the
 * program, and each one starts its own run. Output is the program's captured standard output, and
 * Result is the text of its Result file, or null when none is found. Facts that need altered data
 * copy Server1's .db files to a new temp folder and change one database there with the sqlite3
 * tool, so the shared sample server is never modified.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MetadataCompare.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void OutputPathThatCannotBeResolvedIsRefused()
        {
            // The ninth argument, the output path, is empty. With a null result folder, Result
            // stays null.
            var run = new Run(null, Run.Root, "s", "db", "u", "p", "s", "db", "u", "p", "");
            Assert.Contains("Incorrect outputPath:  (", run.Output);
            Assert.DoesNotContain("Connecting", run.Output);
        }

        [Fact]
        public void UnknownDatabaseStopsAtTheSourceConnection()
        {
            var run = Run.Compare(Run.Server1, "Nowhere", Run.Server1, "SalesQA");
            Assert.Contains("Error connection to source: Cannot open database \"Nowhere\"", run.Output);
            Assert.DoesNotContain("Connecting to target", run.Output);
            Assert.Null(run.Result);
        }

        [Fact]
        public void WithoutArgumentsTheConfiguredDatabasesAreComparedIntoTheCurrentFolder()
        {
            string folder = Run.NewFolder();
            // The server is copied to stubs/SampleServer/Server1 under the new folder, which is
            // also the working directory, and the run is given no arguments.
            CopyServer(Run.Server1, Path.Combine(folder, "stubs", "SampleServer", "Server1"));
            var run = new Run(folder, folder);
            Assert.Equal("Missing In Target", run.Outcome("Tables", "[dbo].[AuditLog]"));
            Assert.True(File.Exists(Path.Combine(folder, "Source", "Sales.Tables.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "Target", "SalesQA.Tables.txt")));
        }

        [Fact]
        public void InstallLeavesOutIndexesConstraintsRowsAndNonClusteredPrimaryKeys()
        {
            // The flag is passed as the last argument, after the output folder.
            var run = Run.Compare(Run.Server1, "Sales", Run.Server1, "SalesQA", "Install");
            Assert.Null(run.Section("Indexes"));
            Assert.Null(run.Section("ConstraintsTriggersFK"));
            Assert.Null(run.Section("Rows"));
            Assert.Null(run.Outcome("PrimaryKey", "[dbo].[Customers]"));
            Assert.Equal("OK", run.Outcome("PrimaryKey", "[dbo].[Orders]"));
            Assert.Null(run.Outcome("Code", "[dbo].[TR_Orders_Audit] TR"));
        }

        [Fact]
        public void AQueryThatFailsEndsTheRunWithItsErrorInTheResult()
        {
            // Without the grantor column the Privileges query cannot run, so the error must appear
            // both in the output and in the Result file.
            string server = ChangedServer("Sales", "alter table sysprotects drop column grantor");

            var run = Run.Compare(server, "Sales", server, "SalesQA");

            Assert.Contains("Error in Privileges: SQLite Error 1: 'no such column: p.grantor'", run.Output);
            Assert.Contains("SqliteException (0x80004005): SQLite Error 1: 'no such column: p.grantor'", run.Result);
        }

        [Fact]
        public void NoCountTrustsTheMetadataRowCounts()
        {
            var run = Run.Compare(Run.Server1, "Sales", Run.Server1, "SalesQA", "NoCount");
            Assert.Equal("Rows don't match (Source Metadata)", run.Outcome("Rows", "[dbo].[Products]"));
            Assert.False(File.Exists(Path.Combine(run.ResultFolder, "Source", "Sales.Rows_Count.txt")));
        }

        [Fact]
        public void ServerAtCompatibility70UsesItsOwnQueries()
        {
            // Setting the compatibility level in master.sysdatabases changes which queries the
            // program picks for this server.
            string server = ChangedServer("master", "update sysdatabases set cmptlevel = 70");

            var run = Run.Compare(server, "Sales", server, "master");

            Assert.Contains("Done", run.Output);
            Assert.Equal("Missing In Target", run.Outcome("Tables", "[dbo].[Customers]"));
            Assert.Equal("OK", run.Outcome("LinkedServers", "ARCHIVE"));
            // sqlLinkedServers7 knows no rpc flag: ARCHIVE, without rpc on this server, reads as 1
            Assert.Matches(@"ARCHIVE +\| +1\| +1\|", File.ReadAllText(Path.Combine(run.ResultFolder, "Source", "Sales.LinkedServers.txt")));
        }

        // A copy of Server1 in which sql has been run on the database db.
        private static string ChangedServer(string db, string sql)
        {
            string server = Run.NewFolder();
            CopyServer(Run.Server1, server);
            // WaitForExit makes sure the change is written before the caller starts its run;
            // sqlite3 must be on the path.
            Process.Start("sqlite3", "\"" + Path.Combine(server, db + ".db") + "\" \"" + sql + "\"").WaitForExit();
            return server;
        }

        private static void CopyServer(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*.db"))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
        }
    }
}
