/*
 * Builds source and target database connection strings from eight or more command-line arguments
 * or, with no arguments, from the configured "Source" and "Target" entries. It then passes them,
 * with an output folder and two flags, to MetadataComparer.Compare and prints "Done". Any other
 * argument count, or missing configuration, shows the help box instead.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Threading;
using LogConsole;
using MetadataCompare.BusinessLogic;
using MetadataCompare.BusinessLogic.SqlComparer;

namespace MetadataCompare
{
	class Program
	{

		static void Main(string[] args)
		{
			string sourceConn;
			string targetConn;
			string path = "";
			bool install = false;
			bool nocount = false;

			if (args.Length >= 8)
			{
				// A "-" in the user slot selects integrated security and ignores the password
				// argument; otherwise args[2] and args[3] become UID and password.
				if (args[2] == "-")
				{
					sourceConn = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Application Name=MetadataComparer;Connect Timeout=60;Packet Size=32767;", args[0], args[1]);
				}
				else
				{
					sourceConn = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};UID={2};password={3};Application Name=MetadataComparer;Connect Timeout=60;Packet Size=32767;", args[0], args[1], args[2], args[3]);
				}
				if (args[6] == "-")
				{
					targetConn = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Application Name=MetadataComparer;Connect Timeout=60;Packet Size=32767;", args[4], args[5]);
				}
				else
				{
					targetConn = string.Format("Provider=sqloledb;Data Source={0};Initial Catalog={1};UID={2};password={3};Application Name=MetadataComparer;Connect Timeout=60;Packet Size=32767;", args[4], args[5], args[6], args[7]);
				}

				if (args.Length >= 9)
				{
					path = args[8];
				}
				else
				{
					path = ".";
				}

				try
				{
					// Resolves a relative path such as "." against the working directory and
					// appends a backslash; an invalid path ends the run before any database work.
					path = Path.GetFullPath(path) + @"\";
				}
				catch (Exception ex)
				{
					FastConsole.WriteLine("Incorrect outputPath: " + path + " (" + ex.Message + ")");
					return;
				}

				// Both flags read the same tenth argument, so at most one can be true: "NoCount"
				// lower-cases to "nocount", setting nocount and leaving install false.
				if (args.Length >= 10)
				{
					install = args[9].Trim().ToLowerInvariant() == "install";
				}
				if (args.Length >= 10)
				{
					nocount = args[9].Trim().ToLowerInvariant() == "nocount";
				}
			}
			else if (args.Length == 0)
			{
				try
				{
					// A missing entry makes the indexer return null, and the resulting exception
					// falls through to the help text.
					sourceConn = System.Configuration.ConfigurationManager.ConnectionStrings["Source"].ConnectionString;
					targetConn = System.Configuration.ConfigurationManager.ConnectionStrings["Target"].ConnectionString;
					path = Path.GetFullPath(".") + @"\";
				}
				catch (Exception)
				{
					ShowHelp();
					return;
				}
			}
			else
			{
				// Reached with one to seven arguments.
				ShowHelp();
				return;
			}

			MetadataCompare.BusinessLogic.MetadataComparer p = new MetadataCompare.BusinessLogic.MetadataComparer();
			p.Compare(sourceConn, targetConn, path, install, nocount);

			FastConsole.WriteLine("Done");
		}

        private static void ShowHelp()
        {
            System.Windows.Forms.MessageBox.Show(
                "Syntax:\n" +
                "   MetadataComparer Server1 Db1 User1 Pass1 Server2 Db2 User2 Pass2 [outputpath [Install|NoCount]]\n" +
                "\n" +
                "Notes:\n" +
                "   If Db1 = 'Master', 2 additional checks are performed: Logins and LinkedServers\n" +
                "\n" +
                " FLags:\n" +
                "   Install: Use this flag to disable comparison on Indexes, Constraint, Triggers and Row Counts\n" +
                "   NoCount: Use this flag to disable the execution of 'Select Count(*)' if rows metadata don't match");
        }
    }
}
