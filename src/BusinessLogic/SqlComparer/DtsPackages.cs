/*
 * Compares the DTS packages stored in msdb on source and target by name and owner. QueryData loads
 * both sides through RunInParallel. Each load first checks that msdb.dbo.sysdtspackages exists,
 * then maps each package name to its owner in DtsPackages and sets its Ready handle. Compare waits
 * on that handle before reporting owner mismatches and packages missing from the target.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class DtsPackages : BaseSqlComparer
    {
        /// <summary>
        /// The derived table keeps, for each name and id, only the row with the latest createdate,
        /// so older stored versions of a package are ignored.
        /// </summary>
        private const string sqlDtsPackages =
            @"
SELECT T1.name, T1.owner
FROM msdb.dbo.sysdtspackages AS T1
INNER JOIN (SELECT [name], [id], MAX([createdate]) AS [createdate] FROM msdb.dbo.sysdtspackages GROUP BY [name], [id]) AS T2
ON T1.[id] = T2.[id] AND T1.[createdate] = T2.[createdate]
ORDER BY T1.name";
        private const String sqlCheckIfExistsDtsPackages =
            "select object_id('msdb.dbo.sysdtspackages')";

        public override void QueryData(GlobalState state, System.IO.StreamWriter sourceLogWriter, System.IO.StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => GetDtsPackages(state.Source, sourceLogWriter),
                () => GetDtsPackages(state.Target, targetLogWriter));
        }

        /// <summary>
        /// The loop runs over source names, so packages found only in the target are not reported.
        /// </summary>
        public override bool Compare(GlobalState state)
        {
            state.Source.DtsPackages.Ready.WaitOne();
            state.Target.DtsPackages.Ready.WaitOne();
            bool ok = true;
            foreach (var kvp in state.Source.DtsPackages)
            {
                if (state.Target.DtsPackages.TryGetValue(kvp.Key, out string value))
                {
                    if (kvp.Value != value)
                        ok &= Logger.CompareResult(state, kvp.Key, "Owner Mismatch", kvp.Value, value); // Owner doesn't match
                    else
                        ok &= Logger.CompareResult(state, kvp.Key, true);
                }
                else
                    ok &= Logger.CompareResult(state, kvp.Key, false); // Not existing
            }
            return ok;
        }


        void GetDtsPackages(DatabaseState dbState, System.IO.StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();
                using (OleDbCommand command = new OleDbCommand(sqlCheckIfExistsDtsPackages, conn))
                {
                    Config.ConfigureCommand(command);
                    // object_id returns NULL when the table is absent, and Convert.ToString turns
                    // that into an empty string. Ready is set before this early return, because
                    // Compare waits on it.
                    if (Convert.ToString(command.ExecuteScalar()) == string.Empty)
                    {
                        dbState.DtsPackages.Ready.Set(); 
                        return; 
                    }
                }
                using (OleDbCommand command = new OleDbCommand(sqlDtsPackages, conn))
                {
                    Config.ConfigureCommand(command);
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, reader);
                        while (reader.Read())
                        {
                            WriteRecords(logWriter, lengths, reader, dbState);
                            string name = GetString(reader, "name");
                            string owner = GetString(reader, "owner");
                            // When several ids share a name, only the owner from the last row read
                            // remains.
                            dbState.DtsPackages[name] = owner;
                        }
                    }
                }
            }
            dbState.DtsPackages.Ready.Set();
        }
    }
}
