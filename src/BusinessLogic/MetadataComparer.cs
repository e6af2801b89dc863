/*
 * Runs one comparison between a source and a target database. It connects to each in turn to read
 * the server name, level, database name and collations, and stops on an OleDb connection error. It
 * then creates the output folders and the result file and builds the comparer list, narrowed by
 * installStage and extended when the target is master. Every comparer's QueryData is queued on the
 * thread pool, then each Compare runs in list order on the calling thread with ProtectAccess on.
 * Once all queries finish, it writes the summary and closes the result log.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Threading;
using LogConsole;
using MetadataCompare.BusinessLogic.SqlComparer;

namespace MetadataCompare.BusinessLogic
{
    public class MetadataComparer
    {
        /// <summary>
        /// Read by DictionaryAsync.Check; once true, a Compare method reading a DictionaryAsync
        /// whose Ready is unset throws.
        /// </summary>
        public static bool ProtectAccess = false;
        /// <summary>
        /// dbid 1 is master, and its compatibility level (e.g. 70 or 80) serves as the server
        /// version that picks the database query below.
        /// </summary>
        private const string sqlServerInfo = @"SELECT @@SERVERNAME AS ServerName, db.cmptlevel
FROM master..sysdatabases db WITH (NOLOCK)
WHERE dbid = 1";

        /// <summary>
        /// Query for level 70 and below: the database collation comes back empty and is rebuilt
        /// later from the server attribute read here.
        /// </summary>
        private const string sqlDbInfo70 =
            @"SELECT db.name, db.cmptlevel,  ''  AS [DatabaseCollation], srv.attribute_value AS [ServerCollation]
FROM master..sysdatabases db WITH (NOLOCK), master.dbo.spt_server_info srv WITH (NOLOCK) 
WHERE db.dbid = DB_ID() AND srv.attribute_id = 18";
        /// <summary>
        /// Query for levels above 70: the database collation via DatabasePropertyEx (empty when
        /// null) plus the server collation.
        /// </summary>
        private const string sqlDbInfo80 =
             @"SELECT db.name, db.cmptlevel, isnull(DatabasePropertyEx(db.name,'Collation'),'') AS [DatabaseCollation], convert(sysname, serverproperty(N'collation')) AS [ServerCollation]
FROM master..sysdatabases db WITH (NOLOCK)
WHERE db.dbid = DB_ID()";
       
        /// <summary>
        /// Both connections are checked before any file is created, so a failed connection leaves
        /// the output folder untouched. installStage drops Indexes, ConstraintsTriggersFK and Rows
        /// and is passed to PrimaryKey and Code; noCount reaches only Rows.
        /// </summary>
        public void Compare(string sourceConn, string targetConn, string outputPath, bool installStage, bool noCount)
        {
            GlobalState state = new GlobalState();
            state.Source.Conn = sourceConn;
            state.Target.Conn = targetConn;
            try
            {
                FastConsole.WriteLine("Connecting to source ...");
                GetServerInfo(state.Source);
                FastConsole.WriteLine("Connected to " + state.Source.ServerName);
                FastConsole.WriteLine("Connected to database " + state.Source.DbName);
            }
            catch (OleDbException ex)
            {
                FastConsole.WriteLine("Error connection to source: " + ex.Message);
                return;
            }
            FastConsole.WriteLine("");

            try
            {
                FastConsole.WriteLine("Connecting to target ...");
                GetServerInfo(state.Target);
                FastConsole.WriteLine("Connected to " + state.Target.ServerName);
                FastConsole.WriteLine("Connected to database " + state.Target.DbName);
            }
            catch (OleDbException exception)
            {
                FastConsole.WriteLine("Error connection to target: " + exception.Message);
                return;
            }

            FastConsole.WriteLine("");

            string compare;
            // The file tag is the database name, or source.target when they differ, e.g.
            // "db1.db2".
            if (state.Source.DbName == state.Target.DbName)
            {
                compare = state.Source.DbName;
            }
            else
            {
                compare = state.Source.DbName + "." + state.Target.DbName;
            }

            FastConsole.WriteLine("");
            EnsureDirectoryExists(outputPath);
            EnsureDirectoryExists(outputPath + @"\Source");
            EnsureDirectoryExists(outputPath + @"\Target");

            // outputPath is joined here without a separator, unlike the Source and Target folders,
            // so it must end with one for the file to land inside it. The result log is written in
            // UTF-16, the comparer logs in UTF-8.
            FileStream fs = new FileStream(outputPath+ "MetadataCompare." + compare + ".Result.txt", FileMode.Create);
            state.ResultLogWriter = new StreamWriter(fs, Encoding.Unicode);
            try
            {
                if (state.Source.DbName == state.Target.DbName)
                    Logger.WriteLine(state, "-Comparing " + state.Source.DbName + " ...");
                else
                    Logger.WriteLine(state, "-Comparing " + state.Source.DbName + " and " + state.Target.DbName + " ...");

                List<BaseSqlComparer> comparers = new List<BaseSqlComparer>()
                                                      {
                                                          new Users(),
                                                          new Roles(),
                                                          new Tables(),
                                                          new Views(),
                                                          new Columns(),
                                                          new PrimaryKey(installStage),
                                                          new Privileges(),
                                                          new Code(installStage),
                                                      };

                if (!installStage)
                {
                    comparers.Add(new Indexes());
                    comparers.Add(new ConstraintsTriggersFK());
                    comparers.Add(new Rows(noCount));
                }
                // Server-level comparers are added only when the target database is named master,
                // ignoring case and surrounding whitespace.
                if (state.Target.DbName.ToLowerInvariant().Trim() == "master")
                {
                    comparers.Add(new Logins());
                    comparers.Add(new LinkedServers());
                    comparers.Add(new DtsPackages());
                }
                // Signalled by each work item after its QueryData returns; a failed query ends the
                // process instead.
                var queriesDone = new CountdownEvent(comparers.Count);
                foreach (var comparer in comparers)
                {
                    // foreach gives each iteration its own comparer variable, so each work item
                    // uses the comparer it was queued for.
                    ThreadPool.QueueUserWorkItem(obj =>
                                                     {
                                                         try
                                                         {
                                                             comparer.OutputPath = outputPath;
                                                             // Both writers are disposed when QueryData returns,
                                                             // so all writing to them must finish inside
                                                             // QueryData.
                                                             using (StreamWriter sourceLogWriter = comparer.GetSourceStreamWriter(state.Source))
                                                             using (StreamWriter targetLogWriter = comparer.GetTargetStreamWriter(state.Target))
                                                             {
                                                                 comparer.QueryData(state, sourceLogWriter, targetLogWriter);
                                                             }
                                                         }
                                                         catch (Exception e)
                                                         {
                                                             // The comparison waits for this comparer's data, which will not come:
                                                             // write the error into the Result file, as an error of the comparison is, and end the run
                                                             lock (state.ResultLogWriter)
                                                             {
                                                                 FastConsole.WriteLine("Error in " + comparer.GetType().Name + ": " + e.Message);
                                                                 state.ResultLogWriter.Write(e.ToString());
                                                                 state.ResultLogWriter.Flush();
                                                             }
                                                             Environment.Exit(1);
                                                         }
                                                         queriesDone.Signal();
                                                     }
                        );
                }
                // Now comparer.Compare() can access datas built by comparer.QueryData()
                // Protect them
                ProtectAccess = true;

                foreach (BaseSqlComparer comparer in comparers)
                {
                    FastConsole.ForegroundColor = ConsoleColor.White;
                    Logger.WriteLine(state, "-" + comparer.GetType().Name);
                    FastConsole.ForegroundColor = ConsoleColor.Gray;
                    // Compare may start while this comparer's QueryData is still running; its
                    // returned flag is ignored.
                    comparer.Compare(state);
                    Logger.WriteLine(state, "");
                }
                // Let the comparers finish their logs: Rows may still be counting after its comparison ends
                queriesDone.Wait();
                Logger.WriteSummary(state);

            }
            catch (Exception e)
            {
                // An error from a Compare lands in the result file as text, and no summary is
                // written.
                lock (state.ResultLogWriter)
                {
                    state.ResultLogWriter.Write(e.ToString());
                }
            }
            finally
            {
                // Closed under the same lock that Logger and the worker error handler use.
                lock (state.ResultLogWriter)
                {
                    state.ResultLogWriter.Flush();
                    state.ResultLogWriter.Close();
                }
            }
        }

        private static void EnsureDirectoryExists(string outputPath)
        {
            var di = new DirectoryInfo(outputPath);
            if (!di.Exists)
            {
                di.Create();
            }
        }

        /// <summary>
        /// Opens a short-lived connection, reads the server name and level, picks the level-70 or
        /// level-80 query, and fills in the database name, compatibility and collations.
        /// </summary>
        private void GetServerInfo(DatabaseState dbState)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();
                using (var command = new OleDbCommand(sqlServerInfo, conn))
                {
                    Config.ConfigureCommand(command);
                    using (var reader = command.ExecuteReader())
                    {
                        reader.Read();
                        dbState.ServerName = reader.GetString(0);
                        // GetByte matches cmptlevel's tinyint column type.
                        dbState.ServerVersion = reader.GetByte(1);
                    }
                }
                string sql;

                // For example, 80 selects sqlDbInfo80 and 70 selects sqlDbInfo70.
                if (dbState.ServerVersion > 70)
                {
                    sql = sqlDbInfo80;
                }
                else
                {
                    sql = sqlDbInfo70;
                }
                using (OleDbCommand command = new OleDbCommand(sql, conn))
                {
                    Config.ConfigureCommand(command);
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        reader.Read();
                        dbState.DbName = reader.GetString(0);
                        dbState.Compatibility = reader.GetByte(1);
                        dbState.DatabaseCollation = reader.GetString(2);
                        dbState.ServerCollation = reader.GetString(3);
                        // An empty database collation, which the level-70 query always returns, is
                        // rebuilt from the server attribute text.
                        if (dbState.DatabaseCollation == String.Empty)
                        {
                            dbState.DatabaseCollation = GenerateCollationNameFromServerProperty(dbState.ServerCollation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a collation name by looking for fixed substrings in the server text: text
        /// containing "charset=iso_1", "charset_num=1" and "sort_order_num=52" yields
        /// "SQL_Latin1_General_CP1_CI_AS". Unmatched parts give placeholder pieces such as "_CP?".
        /// </summary>
        private string GenerateCollationNameFromServerProperty(string serverCollation)
        {
            var sb = new StringBuilder();
            if (serverCollation.Contains("charset=iso_1"))
            {
                sb.Append("SQL_Latin1_General");
            }
            else
            {
                sb.Append("UnknownCollation??");
            }
            if (serverCollation.Contains("charset_num=1"))
            {
                sb.Append("_CP1");
            }
            else
            {
                sb.Append("_CP?");
            }
            if (serverCollation.Contains("=nocase"))
            {
                sb.Append("_CI");
            }
            else
            {
                sb.Append("_CI");
            }
            if (serverCollation.Contains("sort_order_num=52"))
            {
                sb.Append("_AS");
            }
            else
            {
                sb.Append("_AI");
            }
            return sb.ToString();
        }

        #region Nested type: DatabaseObject

        /// <summary>
        /// Pairs an object type with a name; ToString gives "Type Name".
        /// </summary>
        private class DatabaseObject
        {
            public string Type { get; set; }
            public string Name { get; set; }

            public override string ToString()
            {
                return Type + " " + Name;
            }
        }

        #endregion

        #region Nested type: Result

        /// <summary>
        /// Holds an object name with its comparison result text.
        /// </summary>
        private class Result
        {
            public Result(string name, string result)
            {
                Name = name;
                ComparisonResult = result;
            }

            public string Name { get; set; }
            public string ComparisonResult { get; set; }
        }

        #endregion
    }
}
