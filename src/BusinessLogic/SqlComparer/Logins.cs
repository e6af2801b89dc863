/*
 * Reads server logins from the source and target in parallel and checks that each source login
 * exists on the target with the same default database and enabled state. GetLogins keeps one
 * descriptor per login name in DatabaseState.Logins and sets its Ready event. Compare waits on
 * both sides' events before comparing.
 */
using System.IO;
using System.Data.OleDb;

namespace MetadataCompare.BusinessLogic.SqlComparer
{
    public class Logins : BaseSqlComparer
    {
        #region SQL Code

        /// <summary>
        /// The LIKE filters leave out built-in Windows accounts and logins whose names start with
        /// ##.
        /// </summary>
        private const string sqlLogins = @"
select name, dbname, hasaccess 
from master..syslogins WITH (NOLOCK)
where name not like 'NT AUTHORITY\%'
and name not like 'NT SERVICE\%'
and name not like 'BUILTIN\%'
and name not like '##%'
order by name, dbname";

        #endregion

        public override void QueryData(GlobalState state, StreamWriter sourceLogWriter, StreamWriter targetLogWriter)
        {
            RunInParallel(
                () => GetLogins(state.Source, sourceLogWriter),
                () => GetLogins(state.Target, targetLogWriter));
        }

        public override bool Compare(GlobalState state)
        {
            state.Source.Logins.Ready.WaitOne();
            state.Target.Logins.Ready.WaitOne();

            bool Ret = true;
            // The loop runs over the source map, so logins found only on the target are never
            // reported.
            foreach (var item in state.Source.Logins)
            {
                if (state.Target.Logins.TryGetValue(item.Key, out string desc))
                {
                    if (desc != item.Value)
                    {
                        // The descriptor holds both properties, so a different default database
                        // and a disabled flag both show up as a Property Mismatch, with the two
                        // full strings logged.
                        Ret &= Logger.CompareResult(state, item.Key, "Property Mismatch", item.Value, desc);
                    }
                    else
                    {
                        Ret &= Logger.CompareResult(state, item.Key, true);
                    }
                }
                else
                {
                    Ret &= Logger.CompareResult(state, item.Key, false);
                }
            }
            return Ret;
        }

        private void GetLogins(DatabaseState dbState, StreamWriter logWriter)
        {
            using (OleDbConnection conn = new OleDbConnection(dbState.Conn))
            {
                conn.Open();

                using (var comm = new OleDbCommand(sqlLogins, conn))
                {
                    Config.ConfigureCommand(comm);
                    using (OleDbDataReader rdr = comm.ExecuteReader())
                    {
                        int[] lengths = WriteHeaders(logWriter, rdr);
                        while (rdr.Read())
                        {
                            WriteRecords(logWriter, lengths, rdr, dbState);

                            string loginName = GetString(rdr, "name");
                            string dbName = GetString(rdr, "dbname");
                            bool hasAccess = GetBool(rdr, "hasaccess");
                            // For a login with default database master and no access, the value is
                            // "Default Database: master - (DISABLED)". A later row with the same
                            // name overwrites the earlier one.
                            dbState.Logins[loginName] = "Default Database: " + dbName + (hasAccess ? "" : " - (DISABLED)");
                        }
                    }
                }
            }

            dbState.Logins.Ready.Set();
        }
    }
}
